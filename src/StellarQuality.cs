/*
 * Keeps the effects' quality preset, stores it in a settings file under the game root, and turns
 * it into tuning numbers. The preset is read once, when the class is first used, and is written
 * back whenever the setter changes it.
 */
using System.IO;
using UnityEngine;

namespace StellarEffects
{
    internal static class StellarQuality
    {
        private const string NodeName = "STELLAREFFECTS_SETTINGS";
        private const string ConfigPath = "GameData/StellarEffects/settings.cfg";
        private const int MinSteps = 35;

        private static QualityPreset current = Load();

        public static QualityPreset Current
        {
            get { return current; }
            set
            {
                // Assigning the same preset again skips the disk write.
                if (current != value)
                {
                    current = value;
                    Save();
                }
            }
        }

        public static float NoiseDetail
        {
            get
            {
                switch (current)
                {
                    case QualityPreset.Medium: return 1f;
                    case QualityPreset.Low: return 0f;
                    // Any preset other than Medium or Low, High included, gets the full values.
                    default: return 2f;
                }
            }
        }

        public static float MarchScale
        {
            get
            {
                switch (current)
                {
                    case QualityPreset.Medium: return 1.35f;
                    case QualityPreset.Low: return 1.9f;
                    default: return 1f;
                }
            }
        }

        /// <summary>
        /// Within closeRange the configured count is kept; beyond it, the count shrinks with the
        /// square root of the distance ratio. Example: configured 100, bounds 10, distance 8000
        /// gives closeRange 2000, 100*sqrt(0.25)=50, which stays 50 inside [35,100].
        /// </summary>
        public static float Steps(int configured, float surfaceDistance, float effectBounds)
        {
            // If configured is below 35, the floor equals configured, so the count is never
            // reduced.
            float low = Mathf.Min(configured, MinSteps);
            float closeRange = Mathf.Max(effectBounds * 100f, 2000f);

            if (surfaceDistance <= closeRange)
                return configured;

            return Mathf.Clamp(Mathf.Round(configured * Mathf.Sqrt(closeRange / surfaceDistance)), low, configured);
        }

        private static QualityPreset Load()
        {
            try
            {
                string path = Path.Combine(KSPUtil.ApplicationRootPath, ConfigPath);

                if (!File.Exists(path))
                    return QualityPreset.High;

                // A missing file, node or value, an unparsable name, or any thrown error falls
                // back to High. Name matching ignores case.
                ConfigNode node = ConfigNode.Load(path)?.GetNode(NodeName);
                string quality = node?.GetValue("quality");

                if (quality != null && System.Enum.TryParse(quality, true, out QualityPreset saved))
                    return saved;
            }
            catch (System.Exception e)
            {
                Debug.LogError("[StellarEffects] Could not read quality setting: " + e);
            }

            return QualityPreset.High;
        }

        private static void Save()
        {
            try
            {
                string path = Path.Combine(KSPUtil.ApplicationRootPath, ConfigPath);
                Directory.CreateDirectory(Path.GetDirectoryName(path));

                ConfigNode saved = new ConfigNode();
                saved.AddNode(NodeName).AddValue("quality", current.ToString());
                saved.Save(path);
            }
            catch (System.Exception e)
            {
                // Errors are only logged, so the in-memory preset still changes.
                Debug.LogError("[StellarEffects] Could not save quality setting: " + e);
            }
        }
    }
}
