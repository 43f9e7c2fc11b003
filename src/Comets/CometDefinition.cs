/*
 * Holds one comet's settings, moves them between config nodes and memory, and keeps a snapshot for
 * undo. FromNode reads each key over the field defaults, builds the two tails from their presets,
 * clamps everything and then commits. WriteTo writes the same keys back in invariant culture.
 * Commit copies the current settings into a private baseline instance and Revert copies them back,
 * so edits can be discarded up to the last creation, load or save.
 */
using System.Globalization;
using UnityEngine;

namespace StellarEffects.Comets
{
    internal class CometDefinition
    {
        public const string NodeName = "STELLAREFFECTS_COMET";

        public string Body = "Sun";
        public float Radius;
        public float Brightness = 1.2f;
        public float ComaSize = 1.4f;
        public float ComaTemperature = 12000f;
        public float ColorSaturation = 1.6f;
        public float Glow = 3f;
        public float FlowSpeed = 35f;
        public int Steps = 300;
        public Vector3 Normal = Vector3.up;
        public bool AutoDirection = true;
        public bool HideBody;
        public CometTail Ion = CometTail.CreateIon();
        public CometTail Dust = CometTail.CreateDust();

        /// <summary>
        /// Target, Missing, SourcePath and Draw are neither written by WriteTo nor copied by
        /// CopyFrom, so Revert never changes them.
        /// </summary>
        public CelestialBody Target;
        public bool Missing;
        public string SourcePath;
        public bool Draw = true;
        /// <summary>
        /// The snapshot taken by Commit. It is null until the first Commit, and until then Revert
        /// does nothing.
        /// </summary>
        CometDefinition baseline;

        /// <summary>
        /// Commits straight away, so calling Revert on a new comet returns it to the defaults with
        /// the given body.
        /// </summary>
        public static CometDefinition CreateNew(string body)
        {
            var comet = new CometDefinition { Body = body };
            comet.Commit();
            return comet;
        }

        /// <summary>
        /// A key missing from the node leaves its field at the initializer value. Clamp runs before
        /// Commit, so the baseline already holds the clamped values.
        /// </summary>
        public static CometDefinition FromNode(ConfigNode node,
            string sourcePath)
        {
            var comet = new CometDefinition();
            node.TryGetValue("body", ref comet.Body);
            node.TryGetValue("radius", ref comet.Radius);
            node.TryGetValue("brightness", ref comet.Brightness);
            node.TryGetValue("comaSize", ref comet.ComaSize);
            node.TryGetValue("comaTemperature", ref comet.ComaTemperature);
            node.TryGetValue("colorSaturation", ref comet.ColorSaturation);
            node.TryGetValue("glow", ref comet.Glow);
            node.TryGetValue("flowSpeed", ref comet.FlowSpeed);
            node.TryGetValue("steps", ref comet.Steps);
            node.TryGetValue("normal", ref comet.Normal);
            node.TryGetValue("autoDirection", ref comet.AutoDirection);
            node.TryGetValue("hideBody", ref comet.HideBody);

            if (node.HasNode("ion"))
            {
                comet.Ion = CometTail.FromNode(node.GetNode("ion"),
                    CometTail.CreateIon());
            }
            if (node.HasNode("dust"))
            {
                comet.Dust = CometTail.FromNode(node.GetNode("dust"),
                    CometTail.CreateDust());
            }

            comet.Clamp();
            comet.SourcePath = sourcePath;
            comet.Commit();
            return comet;
        }

        /// <summary>
        /// Radius is bounded only from below. Steps ends up in 32..8192, so 10 becomes 32. Normal
        /// is reset to up when its length is under 0.01 (squared 0.0001), but otherwise it is not
        /// normalized.
        /// </summary>
        public void Clamp()
        {
            Radius = Mathf.Max(Radius, 0f);
            Brightness = Mathf.Clamp(Brightness, 0f, 100000f);
            ComaSize = Mathf.Clamp(ComaSize, 0.05f, 1e6f);
            ComaTemperature = Mathf.Clamp(ComaTemperature, 1000f, 1e6f);
            ColorSaturation = Mathf.Clamp(ColorSaturation, 0f, 500f);
            Glow = Mathf.Clamp(Glow, 0f, 100000f);
            FlowSpeed = Mathf.Clamp(FlowSpeed, 0f, 100000f);
            Steps = Mathf.Clamp(Steps, 32, 8192);
            Ion.Clamp();
            Dust.Clamp();
            if (Normal.sqrMagnitude < 0.0001f) Normal = Vector3.up;
        }

        public void Commit()
        {
            // A fresh instance brings its own tail objects and CopyFrom copies tail fields into
            // them, so the baseline shares no tail object with this comet.
            baseline = new CometDefinition();
            baseline.CopyFrom(this);
        }

        public void Revert()
        {
            if (baseline != null) CopyFrom(baseline);
        }

        /// <summary>
        /// Tails are copied field by field into the existing Ion and Dust objects, so references to
        /// them stay valid after a Revert.
        /// </summary>
        public void CopyFrom(CometDefinition other)
        {
            Body = other.Body;
            Radius = other.Radius;
            Brightness = other.Brightness;
            ComaSize = other.ComaSize;
            ComaTemperature = other.ComaTemperature;
            ColorSaturation = other.ColorSaturation;
            Glow = other.Glow;
            FlowSpeed = other.FlowSpeed;
            Steps = other.Steps;
            Normal = other.Normal;
            AutoDirection = other.AutoDirection;
            HideBody = other.HideBody;
            Ion.CopyFrom(other.Ion);
            Dust.CopyFrom(other.Dust);
        }

        /// <summary>
        /// Reuses any existing ion and dust child nodes, so writing into a node that already has
        /// them updates those nodes instead of adding duplicates. Normal becomes a single value "x,
        /// y, z", which is "0, 1, 0" for up.
        /// </summary>
        public void WriteTo(ConfigNode node)
        {
            node.SetValue("body", Body, true);
            node.SetValue("radius", Format(Radius), true);
            node.SetValue("brightness", Format(Brightness), true);
            node.SetValue("comaSize", Format(ComaSize), true);
            node.SetValue("comaTemperature", Format(ComaTemperature), true);
            node.SetValue("colorSaturation", Format(ColorSaturation), true);
            node.SetValue("glow", Format(Glow), true);
            node.SetValue("flowSpeed", Format(FlowSpeed), true);
            node.SetValue("normal", Format(Normal.x) + ", " + Format(Normal.y) +
                ", " + Format(Normal.z), true);
            node.SetValue("steps", Steps.ToString(CultureInfo.InvariantCulture),
                true);
            node.SetValue("autoDirection", AutoDirection ? "true" : "false",
                true);
            node.SetValue("hideBody", HideBody ? "true" : "false", true);

            var ionNode = node.HasNode("ion") ? node.GetNode("ion") :
                node.AddNode("ion");
            Ion.WriteTo(ionNode);
            var dustNode = node.HasNode("dust") ? node.GetNode("dust") :
                node.AddNode("dust");
            Dust.WriteTo(dustNode);
        }

        /// <summary>
        /// At most four decimals with no trailing zeros, and a '.' whatever the locale: 1.23456
        /// gives "1.2346" and 12000 gives "12000".
        /// </summary>
        private static string Format(float value)
        {
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}
