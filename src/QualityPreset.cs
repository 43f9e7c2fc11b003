namespace StellarEffects
{
    /// <summary>
    /// The quality levels of the settings window. StellarQuality saves and reads them by name.
    /// </summary>
    internal enum QualityPreset
    {
        High,
        Medium,
        Low
    }
}
