/*
 * Holds every tunable setting of one black hole and moves those settings between a config node,
 * the live object and a saved baseline. FromNode lays each key that is present over the field
 * defaults, clamps the result, records the source file and commits it. CreateNew commits the
 * defaults for a given body. Commit snapshots the values into a private copy that Revert copies
 * back, so edits can be undone to the last load or commit. WriteTo emits the same keys FromNode
 * reads, in invariant culture, so a written node reads back to the same values up to four
 * decimals.
 */
using System.Globalization;
using UnityEngine;

namespace StellarEffects.Blackholes
{
    // One black hole as configured in a config file.
    internal class BlackHoleDefinition
    {
        /// <summary>
        /// Compared exactly against CelestialBody.bodyName when the manager resolves Target.
        /// </summary>
        public string Body = "Sun";
        /// <summary>
        /// Zero means the renderer uses the body's own radius instead. Clamp raises negative values
        /// to zero.
        /// </summary>
        public float HorizonRadius;
        public float Temperature = 6500f;
        public float Brightness = 3.5f;
        public float ColorSaturation = 3f;
        public float DiskInner = 3f;
        public float DiskOuter = 12f;
        public float DiskThickness = 0.03f;
        public float Glow = 1f;
        public float PhotonRing = 1f;
        public float RotationSpeed = 1f;
        /// <summary>
        /// The renderer uses only the sign of this value: a negative value turns the disk the other
        /// way.
        /// </summary>
        public float Spin = 1f;
        public float Turbulence = 0.5f;
        public float Twirl = 1f;
        /// <summary>
        /// Requested march step count, kept within 32..600 by Clamp; the renderer passes it through
        /// StellarQuality.Steps before sending it to the shader.
        /// </summary>
        public int Steps = 200;
        /// <summary>
        /// The renderer rotates this by Planetarium.Rotation and normalizes it before use.
        /// </summary>
        public Vector3 Normal = Vector3.up;
        /// <summary>
        /// When set, the body's scaled-space renderers are switched off while the effect is
        /// visible.
        /// </summary>
        public bool HideBody = true;

        // Jets along the spin axis.
        public bool Jets = true;
        public float JetBrightness = 1f;
        public float JetLength = 45f;
        public float JetWidth = 3f;
        public float JetSpread = 0.1f;
        public float JetTwist = 0.01f;
        public float JetTemperature = 15000f;
        public float JetSpeed = 0.9f;

        public bool GlowShift;

        /// <summary>
        /// Sent to the shader as the fourth component of _SE_Look.
        /// </summary>
        public int Debug;

        /// <summary>
        /// Runtime toggle that is never read from or written to config. Setting it false makes the
        /// renderer skip the hole and show its body again.
        /// </summary>
        public bool Draw = true;

        public CelestialBody Target;
        public bool Missing; // named body isn't there, reported once
        /// <summary>
        /// File the definition was loaded from; FromNode takes it as given, and CreateNew leaves it
        /// unset.
        /// </summary>
        public string SourcePath;

        // The values Revert goes back to.
        private BlackHoleDefinition baseline;

        public static BlackHoleDefinition CreateNew(string body)
        {
            var hole = new BlackHoleDefinition { Body = body };
            // Committing immediately means Revert on a new definition returns to these defaults
            // instead of doing nothing.
            hole.Commit();
            return hole;
        }

        public static BlackHoleDefinition FromNode(ConfigNode node, string sourcePath)
        {
            var hole = new BlackHoleDefinition();
            // A key that is absent leaves the field's default from above in place.
            node.TryGetValue("body", ref hole.Body);
            node.TryGetValue("horizonRadius", ref hole.HorizonRadius);
            node.TryGetValue("temperature", ref hole.Temperature);
            node.TryGetValue("brightness", ref hole.Brightness);
            node.TryGetValue("colorSaturation", ref hole.ColorSaturation);
            node.TryGetValue("diskInner", ref hole.DiskInner);
            node.TryGetValue("diskOuter", ref hole.DiskOuter);
            node.TryGetValue("diskThickness", ref hole.DiskThickness);
            node.TryGetValue("glow", ref hole.Glow);
            node.TryGetValue("photonRing", ref hole.PhotonRing);
            node.TryGetValue("rotationSpeed", ref hole.RotationSpeed);
            node.TryGetValue("spin", ref hole.Spin);
            node.TryGetValue("turbulence", ref hole.Turbulence);
            node.TryGetValue("twirl", ref hole.Twirl);
            node.TryGetValue("steps", ref hole.Steps);
            node.TryGetValue("normal", ref hole.Normal);
            node.TryGetValue("hideBody", ref hole.HideBody);
            node.TryGetValue("glowShift", ref hole.GlowShift);
            node.TryGetValue("debug", ref hole.Debug);
            node.TryGetValue("jets", ref hole.Jets);
            node.TryGetValue("jetBrightness", ref hole.JetBrightness);
            node.TryGetValue("jetLength", ref hole.JetLength);
            node.TryGetValue("jetWidth", ref hole.JetWidth);
            node.TryGetValue("jetSpread", ref hole.JetSpread);
            node.TryGetValue("jetTwist", ref hole.JetTwist);
            node.TryGetValue("jetTemperature", ref hole.JetTemperature);
            node.TryGetValue("jetSpeed", ref hole.JetSpeed);

            // Clamping before Commit means the baseline, and anything later written from it, holds
            // only in-range values.
            hole.Clamp();
            hole.SourcePath = sourcePath;
            hole.Commit();
            return hole;
        }

        public void Clamp()
        {
            // Brightness, ColorSaturation, Glow, PhotonRing, RotationSpeed and Spin are not
            // bounded here.
            HorizonRadius = Mathf.Max(HorizonRadius, 0f);
            Temperature = Mathf.Clamp(Temperature, 1000f, 40000f);
            DiskInner = Mathf.Max(DiskInner, 1.5f);
            // DiskInner is clamped first because DiskOuter's floor depends on it: inner 0.5 with
            // outer 2 becomes inner 1.5 with outer 2.5.
            DiskOuter = Mathf.Max(DiskOuter, DiskInner + 1f);
            DiskThickness = Mathf.Clamp(DiskThickness, 0.005f, 0.5f);
            Turbulence = Mathf.Clamp01(Turbulence);
            Twirl = Mathf.Clamp(Twirl, 0f, 10f);
            Steps = Mathf.Clamp(Steps, 32, 600);

            JetBrightness = Mathf.Clamp(JetBrightness, 0f, 50f);
            JetLength = Mathf.Max(JetLength, 5f);
            JetWidth = Mathf.Max(JetWidth, 0.2f);
            JetSpread = Mathf.Clamp(JetSpread, 0f, 1.5f);
            JetTwist = Mathf.Clamp(JetTwist, -0.02f, 0.02f);
            JetTemperature = Mathf.Clamp(JetTemperature, 3000f, 40000f);
            // The cap of 0.999 keeps JetSpeed strictly below 1.
            JetSpeed = Mathf.Clamp(JetSpeed, 0f, 0.999f);

            // A zero-length normal has no direction to normalize, so it falls back to up.
            if (Normal.sqrMagnitude < 0.0001f)
            {
                Normal = Vector3.up;
            }
        }

        // Keeps the current values as the ones Revert goes back to.
        public void Commit()
        {
            // A separate object holds the snapshot, so later edits to this one don't reach it. The
            // snapshot's own baseline stays null.
            baseline = new BlackHoleDefinition();
            baseline.CopyFrom(this);
        }

        public void Revert()
        {
            // With no prior Commit there is nothing to go back to, and the call does nothing.
            if (baseline != null)
            {
                CopyFrom(baseline);
            }
        }

        /// <summary>
        /// Copies only the config-backed settings. Target, Missing, Draw, SourcePath and the
        /// baseline stay as they are, so Revert neither undoes a Draw toggle nor drops a resolved
        /// target.
        /// </summary>
        public void CopyFrom(BlackHoleDefinition other)
        {
            Body = other.Body;
            HorizonRadius = other.HorizonRadius;
            Temperature = other.Temperature;
            Brightness = other.Brightness;
            ColorSaturation = other.ColorSaturation;
            DiskInner = other.DiskInner;
            DiskOuter = other.DiskOuter;
            DiskThickness = other.DiskThickness;
            Glow = other.Glow;
            PhotonRing = other.PhotonRing;
            RotationSpeed = other.RotationSpeed;
            Spin = other.Spin;
            Turbulence = other.Turbulence;
            Twirl = other.Twirl;
            Steps = other.Steps;
            Normal = other.Normal;
            HideBody = other.HideBody;
            GlowShift = other.GlowShift;
            Debug = other.Debug;
            Jets = other.Jets;
            JetBrightness = other.JetBrightness;
            JetLength = other.JetLength;
            JetWidth = other.JetWidth;
            JetSpread = other.JetSpread;
            JetTwist = other.JetTwist;
            JetTemperature = other.JetTemperature;
            JetSpeed = other.JetSpeed;
        }

        public void WriteTo(ConfigNode node)
        {
            // Passing true to SetValue adds a key that is missing. The key names match FromNode's
            // exactly, so a node written here loads back to the same settings.
            node.SetValue("body", Body, true);
            node.SetValue("horizonRadius", Format(HorizonRadius), true);
            node.SetValue("temperature", Format(Temperature), true);
            node.SetValue("brightness", Format(Brightness), true);
            node.SetValue("colorSaturation", Format(ColorSaturation), true);
            node.SetValue("diskInner", Format(DiskInner), true);
            node.SetValue("diskOuter", Format(DiskOuter), true);
            node.SetValue("diskThickness", Format(DiskThickness), true);
            node.SetValue("glow", Format(Glow), true);
            node.SetValue("photonRing", Format(PhotonRing), true);
            node.SetValue("rotationSpeed", Format(RotationSpeed), true);
            node.SetValue("spin", Format(Spin), true);
            node.SetValue("turbulence", Format(Turbulence), true);
            node.SetValue("twirl", Format(Twirl), true);
            // Written as 'x, y, z', e.g. the default up vector gives '0, 1, 0'.
            node.SetValue("normal", Format(Normal.x) + ", " + Format(Normal.y) + ", " + Format(Normal.z), true);
            node.SetValue("steps", Steps.ToString(CultureInfo.InvariantCulture), true);
            // Booleans are written in lowercase as true or false.
            node.SetValue("hideBody", HideBody ? "true" : "false", true);
            node.SetValue("glowShift", GlowShift ? "true" : "false", true);
            node.SetValue("debug", Debug.ToString(CultureInfo.InvariantCulture), true);
            node.SetValue("jets", Jets ? "true" : "false", true);
            node.SetValue("jetBrightness", Format(JetBrightness), true);
            node.SetValue("jetLength", Format(JetLength), true);
            node.SetValue("jetWidth", Format(JetWidth), true);
            node.SetValue("jetSpread", Format(JetSpread), true);
            node.SetValue("jetTwist", Format(JetTwist), true);
            node.SetValue("jetTemperature", Format(JetTemperature), true);
            node.SetValue("jetSpeed", Format(JetSpeed), true);
        }

        private static string Format(float value)
        {
            // Up to four decimals, no trailing zeros and a '.' separator whatever the locale: 0.03
            // gives '0.03', 6500 gives '6500' and 1/3 gives '0.3333'.
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}
