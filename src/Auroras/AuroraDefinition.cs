/*
 * Holds one aurora's settings and moves them between config nodes and memory. FromNode reads each
 * key into its field, clamps the result and commits it, and CreateNew commits the defaults for a
 * named body. Commit snapshots the settings into a private copy that Revert restores. CopyFrom and
 * WriteTo cover the same nineteen saved settings. Draw, Target, Missing and SourcePath are runtime
 * state that these methods neither copy nor write.
 */
using System.Globalization;
using UnityEngine;

namespace StellarEffects.Auroras
{
    /// <summary>
    /// Settings for one aurora. The field initialisers are the defaults. A baseline copy taken by
    /// Commit lets Revert undo edits.
    /// </summary>
    internal class AuroraDefinition
    {
        /// <summary>
        /// AuroraManager collects the config nodes with this name from GameDatabase.
        /// </summary>
        public const string NodeName = "STELLAREFFECTS_AURORA";

        public string Body = "Sun";
        /// <summary>
        /// The renderer uses this value in place of body.Radius only when it is above zero; Clamp
        /// keeps it at zero or more.
        /// </summary>
        public float Radius;
        public float Brightness = 1.5f;
        // The oval: its latitude, width and wobble are in degrees.
        public float Latitude = 67.0f;
        public float Width = 4.0f;
        public float Wobble = 3.0f;
        // The layer: its base above the surface and its height, in body radii.
        public float Altitude = 0.015f;
        public float Height = 0.04f;
        public float RayDrop = 0.02f;
        public float RayScale = 40.0f;
        public float RayContrast = 0.6f;
        public float FlowSpeed = 0.3f;
        public float Pulse = 1.0f;
        public float Seed = 7.0f;
        /// <summary>
        /// Colours are RGB channels in 0..1, as ClampColor enforces; the renderer sends them to the
        /// shader with alpha 0.
        /// </summary>
        public Vector3 LowColor = new Vector3(0.2f, 1.0f, 0.45f);
        public Vector3 HighColor = new Vector3(0.85f, 0.25f, 0.45f);
        public Vector3 BaseColor = new Vector3(0.55f, 0.3f, 0.9f);
        /// <summary>
        /// Clamped to 32..400. The renderer passes it to StellarQuality.Steps together with the
        /// camera distance.
        /// </summary>
        public int Steps = 200;
        /// <summary>
        /// The renderer rotates this axis by Planetarium.Rotation and then normalises it, so any
        /// length above the Clamp threshold works.
        /// </summary>
        public Vector3 Normal = Vector3.up;
        /// <summary>
        /// Runtime switch, neither copied nor written: false makes the renderer skip the aurora
        /// while it stays in the list.
        /// </summary>
        public bool Draw = true;
        /// <summary>
        /// Set by AuroraManager once a body with the name in Body is found; while it is null, the
        /// renderer skips the aurora.
        /// </summary>
        public CelestialBody Target;
        /// <summary>
        /// Set when no body matched, so the lookup is not tried again. Changing Body later does not
        /// clear it.
        /// </summary>
        public bool Missing;
        /// <summary>
        /// Null for auroras made with CreateNew and for configs without a parent file.
        /// </summary>
        public string SourcePath;

        /// <summary>
        /// Null on objects that never committed, such as the baseline itself, so Revert on those
        /// does nothing.
        /// </summary>
        private AuroraDefinition baseline;

        /// <summary>
        /// Every other field keeps its initialiser default. Committing at once makes Revert return
        /// to those defaults.
        /// </summary>
        public static AuroraDefinition CreateNew(string body)
        {
            AuroraDefinition aurora = new AuroraDefinition { Body = body };
            aurora.Commit();
            return aurora;
        }

        public static AuroraDefinition FromNode(ConfigNode node, string sourcePath)
        {
            AuroraDefinition aurora = new AuroraDefinition();
            // Each key is read into its field by reference, and the initialisers above are the
            // starting values.
            node.TryGetValue("body", ref aurora.Body);
            node.TryGetValue("radius", ref aurora.Radius);
            node.TryGetValue("brightness", ref aurora.Brightness);
            node.TryGetValue("latitude", ref aurora.Latitude);
            node.TryGetValue("width", ref aurora.Width);
            node.TryGetValue("wobble", ref aurora.Wobble);
            node.TryGetValue("altitude", ref aurora.Altitude);
            node.TryGetValue("height", ref aurora.Height);
            node.TryGetValue("rayDrop", ref aurora.RayDrop);
            node.TryGetValue("rayScale", ref aurora.RayScale);
            node.TryGetValue("rayContrast", ref aurora.RayContrast);
            node.TryGetValue("flowSpeed", ref aurora.FlowSpeed);
            node.TryGetValue("pulse", ref aurora.Pulse);
            node.TryGetValue("seed", ref aurora.Seed);
            node.TryGetValue("lowColor", ref aurora.LowColor);
            node.TryGetValue("highColor", ref aurora.HighColor);
            node.TryGetValue("baseColor", ref aurora.BaseColor);
            node.TryGetValue("steps", ref aurora.Steps);
            node.TryGetValue("normal", ref aurora.Normal);
            // Clamping happens before Commit, so out-of-range values from the file never reach the
            // baseline.
            aurora.Clamp();
            aurora.SourcePath = sourcePath;
            aurora.Commit();
            return aurora;
        }

        /// <summary>
        /// The limits are the typed limits of the settings window's rows. Normal is only guarded
        /// against zero length, not normalised.
        /// </summary>
        public void Clamp()
        {
            // Radius has only a lower bound; 0 is kept and means the body's own radius.
            Radius = Mathf.Max(Radius, 0.0f);
            Brightness = Mathf.Clamp(Brightness, 0.0f, 20.0f);
            Latitude = Mathf.Clamp(Latitude, 5.0f, 89.0f);
            Width = Mathf.Clamp(Width, 0.2f, 30.0f);
            Wobble = Mathf.Clamp(Wobble, 0.0f, 30.0f);
            // For example, an altitude of 2 in the config becomes 0.5, and a width of 0.1 above
            // becomes 0.2.
            Altitude = Mathf.Clamp(Altitude, 0.0005f, 0.5f);
            Height = Mathf.Clamp(Height, 0.002f, 1.0f);
            RayDrop = Mathf.Clamp(RayDrop, 0.0f, 0.5f);
            RayScale = Mathf.Clamp(RayScale, 1.0f, 400.0f);
            RayContrast = Mathf.Clamp01(RayContrast);
            FlowSpeed = Mathf.Clamp(FlowSpeed, -20.0f, 20.0f);
            Pulse = Mathf.Clamp(Pulse, 0.0f, 20.0f);
            Seed = Mathf.Clamp(Seed, -10000.0f, 10000.0f);
            LowColor = ClampColor(LowColor);
            HighColor = ClampColor(HighColor);
            BaseColor = ClampColor(BaseColor);
            Steps = Mathf.Clamp(Steps, 32, 400);

            // A vector shorter than 0.01 (squared length under 0.0001) is replaced by straight up.
            if (Normal.sqrMagnitude < 0.0001f)
                Normal = Vector3.up;
        }

        public void Commit()
        {
            // The snapshot is a separate object, so later edits to this one never reach it.
            baseline = new AuroraDefinition();
            baseline.CopyFrom(this);
        }

        public void Revert()
        {
            // Only the nineteen saved settings are restored; Draw, Target, Missing and SourcePath
            // keep their current values.
            if (baseline != null)
                CopyFrom(baseline);
        }

        /// <summary>
        /// Copies field by field. Vector3 is a struct, so the colours and Normal are copied by
        /// value.
        /// </summary>
        public void CopyFrom(AuroraDefinition other)
        {
            Body = other.Body;
            Radius = other.Radius;
            Brightness = other.Brightness;
            Latitude = other.Latitude;
            Width = other.Width;
            Wobble = other.Wobble;
            Altitude = other.Altitude;
            Height = other.Height;
            RayDrop = other.RayDrop;
            RayScale = other.RayScale;
            RayContrast = other.RayContrast;
            FlowSpeed = other.FlowSpeed;
            Pulse = other.Pulse;
            Seed = other.Seed;
            LowColor = other.LowColor;
            HighColor = other.HighColor;
            BaseColor = other.BaseColor;
            Steps = other.Steps;
            Normal = other.Normal;
        }

        public void WriteTo(ConfigNode node)
        {
            // The true argument lets SetValue add a key the node does not have yet.
            node.SetValue("body", Body, true);
            node.SetValue("radius", Format(Radius), true);
            node.SetValue("brightness", Format(Brightness), true);
            node.SetValue("latitude", Format(Latitude), true);
            node.SetValue("width", Format(Width), true);
            node.SetValue("wobble", Format(Wobble), true);
            node.SetValue("altitude", Format(Altitude), true);
            node.SetValue("height", Format(Height), true);
            node.SetValue("rayDrop", Format(RayDrop), true);
            node.SetValue("rayScale", Format(RayScale), true);
            node.SetValue("rayContrast", Format(RayContrast), true);
            node.SetValue("flowSpeed", Format(FlowSpeed), true);
            node.SetValue("pulse", Format(Pulse), true);
            node.SetValue("seed", Format(Seed), true);
            node.SetValue("lowColor", FormatColor(LowColor), true);
            node.SetValue("highColor", FormatColor(HighColor), true);
            node.SetValue("baseColor", FormatColor(BaseColor), true);
            node.SetValue("steps", Steps.ToString(CultureInfo.InvariantCulture), true);
            // Normal is written in the same comma-separated, four-decimal form as the colours.
            node.SetValue("normal", Format(Normal.x) + ", " + Format(Normal.y) + ", " + Format(Normal.z), true);
        }

        private static Vector3 ClampColor(Vector3 color)
        {
            // Limits each channel to 0..1; for example, (1.2, -0.1, 0.5) becomes (1, 0, 0.5).
            return new Vector3(Mathf.Clamp01(color.x), Mathf.Clamp01(color.y), Mathf.Clamp01(color.z));
        }

        private static string FormatColor(Vector3 color)
        {
            return Format(color.x) + ", " + Format(color.y) + ", " + Format(color.z);
        }

        private static string Format(float value)
        {
            // Uses the invariant culture and up to four decimals, so 0.015 writes as "0.015" and 1
            // as "1". Finer values round, e.g. 0.00051 becomes "0.0005".
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}
