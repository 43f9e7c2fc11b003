/*
 * Holds one body's evaporation settings, turns them into ConfigNode values and back, and keeps a
 * snapshot so edits can be undone. FromNode starts from the field defaults, overrides each key
 * present in the node, clamps the values, and then commits. CreateNew commits the defaults as they
 * are. Commit copies the settings into a private baseline, and Revert copies them back. Target,
 * Missing, Draw and SourcePath are never copied, written or read by these methods, so Commit and
 * Revert leave them as they are.
 */
using System.Globalization;
using UnityEngine;

namespace StellarEffects.Evaporation
{
    // Mutable settings plus a baseline copy for reverting.
    internal class EvaporationDefinition
    {
        /// <summary>
        /// Both the GameDatabase key the manager loads and the header of blocks the writer creates.
        /// </summary>
        public const string NodeName = "STELLAREFFECTS_EVAPORATION";

        // Settings
        public string Body = "Sun";
        public float Radius;
        public float Brightness = 1.2f;
        public float ComaSize = 1.6f;
        public Vector3 ComaColor = new Vector3(1.0f, 0.85f, 0.6f);
        public float Glow = 1.5f;
        public float FlowSpeed = 35.0f;
        /// <summary>
        /// Clamp keeps this in 32..8192.
        /// </summary>
        public int Steps = 300;
        public bool HideBody;

        public float TailBrightness = 2.5f;
        public float TailLength = 250.0f;
        public float TailWidth = 1.2f;
        public float TailSpread = 0.25f;
        public float TailCurve = 1.0f;
        public Vector3 TailColor = new Vector3(1.0f, 0.72f, 0.45f);
        public float TailDensity = 1.4f;
        public float TailStriation = 0.6f;
        public float TailTurbulence = 0.7f;
        public float TailDecay = 0.4f;
        public float TailSeed = 17.3f;
        public float TailYaw;
        public float TailPitch;

        // Resolved
        public CelestialBody Target;
        public bool Missing;
        public bool Draw = true;

        // Persistence
        public string SourcePath;
        /// <summary>
        /// Stays null until Commit; both factory methods commit, so only directly constructed
        /// instances have no baseline.
        /// </summary>
        private EvaporationDefinition baseline;

        public static EvaporationDefinition CreateNew(string body)
        {
            // No Clamp is needed here: every field default already lies within Clamp's ranges.
            EvaporationDefinition planet = new EvaporationDefinition { Body = body };

            planet.Commit();

            return planet;
        }

        public static EvaporationDefinition FromNode(ConfigNode node, string sourcePath)
        {
            EvaporationDefinition planet = new EvaporationDefinition();

            // A key that is absent leaves the field at its default; the key names match the ones
            // WriteTo uses.
            node.TryGetValue("body", ref planet.Body);
            node.TryGetValue("radius", ref planet.Radius);
            node.TryGetValue("brightness", ref planet.Brightness);
            node.TryGetValue("comaSize", ref planet.ComaSize);
            // Colors are read in the "x, y, z" form that FormatColor writes.
            node.TryGetValue("comaColor", ref planet.ComaColor);
            node.TryGetValue("glow", ref planet.Glow);
            node.TryGetValue("flowSpeed", ref planet.FlowSpeed);
            node.TryGetValue("steps", ref planet.Steps);
            node.TryGetValue("hideBody", ref planet.HideBody);
            node.TryGetValue("tailBrightness", ref planet.TailBrightness);
            node.TryGetValue("tailLength", ref planet.TailLength);
            node.TryGetValue("tailWidth", ref planet.TailWidth);
            node.TryGetValue("tailSpread", ref planet.TailSpread);
            node.TryGetValue("tailCurve", ref planet.TailCurve);
            node.TryGetValue("tailColor", ref planet.TailColor);
            node.TryGetValue("tailDensity", ref planet.TailDensity);
            node.TryGetValue("tailStriation", ref planet.TailStriation);
            node.TryGetValue("tailTurbulence", ref planet.TailTurbulence);
            node.TryGetValue("tailDecay", ref planet.TailDecay);
            node.TryGetValue("tailSeed", ref planet.TailSeed);
            node.TryGetValue("tailYaw", ref planet.TailYaw);
            node.TryGetValue("tailPitch", ref planet.TailPitch);

            // Clamping before Commit means the baseline also holds clamped values.
            planet.Clamp();

            planet.SourcePath = sourcePath;
            planet.Commit();

            return planet;
        }

        /// <summary>
        /// Out-of-range values are pinned to the nearest bound rather than wrapped: Steps 10
        /// becomes 32, TailYaw 270 becomes 180, and each color channel is limited to 0..1.
        /// </summary>
        public void Clamp()
        {
            Radius = Mathf.Max(Radius, 0.0f);
            Brightness = Mathf.Clamp(Brightness, 0.0f, 1e5f);
            ComaSize = Mathf.Clamp(ComaSize, 0.05f, 1e6f);
            ComaColor = ClampColor(ComaColor);
            Glow = Mathf.Clamp(Glow, 0.0f, 1e5f);
            FlowSpeed = Mathf.Clamp(FlowSpeed, 0.0f, 1e5f);
            Steps = Mathf.Clamp(Steps, 32, 8192);

            TailBrightness = Mathf.Clamp(TailBrightness, 0.0f, 5e5f);
            TailLength = Mathf.Clamp(TailLength, 1.0f, 1e8f);
            TailWidth = Mathf.Clamp(TailWidth, 0.01f, 1e6f);
            TailSpread = Mathf.Clamp(TailSpread, 0.0f, 1e3f);
            TailCurve = Mathf.Clamp(TailCurve, 0.0f, 1e3f);
            TailColor = ClampColor(TailColor);
            TailDensity = Mathf.Clamp(TailDensity, 0.0f, 1e4f);
            TailStriation = Mathf.Clamp(TailStriation, 0.0f, 5e2f);
            TailTurbulence = Mathf.Clamp(TailTurbulence, 0.0f, 5e3f);
            TailDecay = Mathf.Clamp(TailDecay, 0.001f, 1e3f);
            TailSeed = Mathf.Clamp(TailSeed, -1e5f, 1e5f);
            TailYaw = Mathf.Clamp(TailYaw, -180.0f, 180.0f);
            TailPitch = Mathf.Clamp(TailPitch, -180.0f, 180.0f);
        }

        // baseline is the definition as it was loaded or last saved, for Revert.
        public void Commit()
        {
            // A fresh instance each time, so later edits to this object never reach the snapshot;
            // the snapshot's own baseline stays null.
            baseline = new EvaporationDefinition();
            baseline.CopyFrom(this);
        }

        public void Revert()
        {
            if (baseline != null)
            {
                // SourcePath and the resolved fields survive a revert, because CopyFrom does not
                // touch them.
                CopyFrom(baseline);
            }
        }

        /// <summary>
        /// Vector3 is a struct, so the colors are copied by value and do not share state with
        /// other.
        /// </summary>
        public void CopyFrom(EvaporationDefinition other)
        {
            Body = other.Body;
            Radius = other.Radius;
            Brightness = other.Brightness;
            ComaSize = other.ComaSize;
            ComaColor = other.ComaColor;
            Glow = other.Glow;
            FlowSpeed = other.FlowSpeed;
            Steps = other.Steps;
            HideBody = other.HideBody;
            TailBrightness = other.TailBrightness;
            TailLength = other.TailLength;
            TailWidth = other.TailWidth;
            TailSpread = other.TailSpread;
            TailCurve = other.TailCurve;
            TailColor = other.TailColor;
            TailDensity = other.TailDensity;
            TailStriation = other.TailStriation;
            TailTurbulence = other.TailTurbulence;
            TailDecay = other.TailDecay;
            TailSeed = other.TailSeed;
            TailYaw = other.TailYaw;
            TailPitch = other.TailPitch;
        }

        public void WriteTo(ConfigNode node)
        {
            // Passing true creates any key the node does not have yet; existing keys are
            // overwritten.
            node.SetValue("body", Body, true);
            node.SetValue("radius", Format(Radius), true);
            node.SetValue("brightness", Format(Brightness), true);
            node.SetValue("comaSize", Format(ComaSize), true);
            node.SetValue("comaColor", FormatColor(ComaColor), true);
            node.SetValue("glow", Format(Glow), true);
            node.SetValue("flowSpeed", Format(FlowSpeed), true);
            node.SetValue("steps", Steps.ToString(CultureInfo.InvariantCulture), true);
            // Written in lowercase.
            node.SetValue("hideBody", HideBody ? "true" : "false", true);
            node.SetValue("tailBrightness", Format(TailBrightness), true);
            node.SetValue("tailLength", Format(TailLength), true);
            node.SetValue("tailWidth", Format(TailWidth), true);
            node.SetValue("tailSpread", Format(TailSpread), true);
            node.SetValue("tailCurve", Format(TailCurve), true);
            node.SetValue("tailColor", FormatColor(TailColor), true);
            node.SetValue("tailDensity", Format(TailDensity), true);
            node.SetValue("tailStriation", Format(TailStriation), true);
            node.SetValue("tailTurbulence", Format(TailTurbulence), true);
            node.SetValue("tailDecay", Format(TailDecay), true);
            node.SetValue("tailSeed", Format(TailSeed), true);
            node.SetValue("tailYaw", Format(TailYaw), true);
            node.SetValue("tailPitch", Format(TailPitch), true);
        }

        private static Vector3 ClampColor(Vector3 color)
        {
            return new Vector3(
                Mathf.Clamp01(color.x),
                Mathf.Clamp01(color.y),
                Mathf.Clamp01(color.z));
        }

        private static string FormatColor(Vector3 color)
        {
            // Example: (1, 0.85, 0.6) gives "1, 0.85, 0.6".
            return Format(color.x) + ", " + Format(color.y) + ", " + Format(color.z);
        }

        private static string Format(float value)
        {
            // The invariant culture keeps '.' as the decimal mark; up to four decimals, trailing
            // zeros dropped: 35.0 gives "35", 0.123456 gives "0.1235".
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}
