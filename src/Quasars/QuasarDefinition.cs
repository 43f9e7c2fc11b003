/*
 * Holds one quasar's tunable settings as public fields, with defaults that stand for any key a
 * config leaves out. FromNode fills the fields from a STELLAREFFECTS_QUASAR node, runs Clamp,
 * records the source path and calls Commit, while WriteTo goes the other way and writes every
 * saved key with invariant-culture formatting. Commit snapshots the current values into a private
 * baseline instance and Revert copies them back, so edits can be undone up to the last commit.
 * Target and Missing are filled in at runtime by the body lookup and are not part of the saved
 * format.
 */
using System.Globalization;
using UnityEngine;

namespace StellarEffects.Quasars
{
    // One quasar: everything the shader needs, parsed from a config node and
    // clamped to the engine's limits.
    internal class QuasarDefinition
    {
        /// <summary>
        /// Used both as the key the game database is searched by and as the name given to new
        /// nodes, so changing it changes which existing cfgs are found.
        /// </summary>
        public const string NodeName = "STELLAREFFECTS_QUASAR";

        /// <summary>
        /// Matched exactly against a body's name in flight and used to find this quasar's node
        /// inside a shared cfg; the default only survives when the node has no body key.
        /// </summary>
        public string Body = "Sun";
        /// <summary>
        /// Never negative after Clamp; zero is what a node without a radius key yields.
        /// </summary>
        public float Radius;

        public float CoreBrightness = 4.0f;
        public float CoreSize = 4.0f;
        // Blackbody temperature the core radiates at, K.
        public float CoreTemperature = 14000.0f;
        public float ColorSaturation = 1.5f;
        public float Glare = 1.0f;
        public float GlareSize = 30.0f;

        public float TorusInner = 12.0f;
        public float TorusOuter = 48.0f;
        public float TorusThickness = 0.4f;
        public float TorusDensity = 1.0f;
        public float TorusTemperature = 3000.0f;
        public float TorusGlow = 1.5f;
        public float TorusClumpiness = 1.0f;
        public float TorusTurbulence = 1.0f;

        public float RotationSpeed = 1.0f;
        public float Spin = 1.0f;
        /// <summary>
        /// Clamped to 32..2000; as an int it is written without the float formatting.
        /// </summary>
        public int Steps = 300;
        // World-space torus axis.
        public Vector3 Normal = Vector3.up;
        public bool HideBody = true;

        public bool Jets = true;
        public float JetBrightness = 3.0f;
        public float JetLength = 200.0f;
        public float JetWidth = 1.2f;
        public float JetSpread = 0.02f;
        public float JetTwist = 0.004f;
        public float JetTemperature = 20000.0f;
        // Flow speed as a fraction of c.
        public float JetSpeed = 0.9f;
        public float JetPlumeStart = 0.625f;
        public float JetPlumeWidth = 0.045f;
        public float JetPlumeBoost = 3.0f;

        /// <summary>
        /// Not read by FromNode, written by WriteTo or copied by CopyFrom, so it lives only for the
        /// session and Revert leaves it alone.
        /// </summary>
        public bool Draw = true;

        // The body this quasar is attached to, once found in flight.
        public CelestialBody Target;

        // True when no body of the quasar's name was found. Derived, not
        // saved.
        public bool Missing;

        // Where this quasar came from on disk. When set, saving writes back
        // here rather than creating a new file. Null means the definition
        // should go to the StellarEffects Configs folder.
        public string SourcePath;

        /// <summary>
        /// Snapshot taken by Commit; null until the first Commit, and while null Revert does
        /// nothing.
        /// </summary>
        private QuasarDefinition baseline;

        /// <summary>
        /// The new definition keeps every default and is committed at once, so Revert returns to
        /// these defaults; SourcePath stays null, which sends the first save to a new file named
        /// after the body.
        /// </summary>
        public static QuasarDefinition CreateNew(string body)
        {
            QuasarDefinition quasar = new QuasarDefinition { Body = body };
            quasar.Commit();
            return quasar;
        }

        public static QuasarDefinition FromNode(ConfigNode node, string sourcePath)
        {
            QuasarDefinition quasar = new QuasarDefinition();
            // Each TryGetValue overwrites its field only when the key is present, leaving the
            // field's default otherwise; the key names are the same ones WriteTo writes.
            node.TryGetValue("body", ref quasar.Body);
            node.TryGetValue("radius", ref quasar.Radius);

            node.TryGetValue("coreBrightness", ref quasar.CoreBrightness);
            node.TryGetValue("coreSize", ref quasar.CoreSize);
            node.TryGetValue("coreTemperature", ref quasar.CoreTemperature);
            node.TryGetValue("colorSaturation", ref quasar.ColorSaturation);
            node.TryGetValue("glare", ref quasar.Glare);
            node.TryGetValue("glareSize", ref quasar.GlareSize);

            node.TryGetValue("torusInner", ref quasar.TorusInner);
            node.TryGetValue("torusOuter", ref quasar.TorusOuter);
            node.TryGetValue("torusThickness", ref quasar.TorusThickness);
            node.TryGetValue("torusDensity", ref quasar.TorusDensity);
            node.TryGetValue("torusTemperature", ref quasar.TorusTemperature);
            node.TryGetValue("torusGlow", ref quasar.TorusGlow);
            node.TryGetValue("torusClumpiness", ref quasar.TorusClumpiness);
            node.TryGetValue("torusTurbulence", ref quasar.TorusTurbulence);

            node.TryGetValue("rotationSpeed", ref quasar.RotationSpeed);
            node.TryGetValue("spin", ref quasar.Spin);
            node.TryGetValue("steps", ref quasar.Steps);
            // Read as a Vector3 from the "x, y, z" text that WriteTo produces.
            node.TryGetValue("normal", ref quasar.Normal);
            node.TryGetValue("hideBody", ref quasar.HideBody);

            node.TryGetValue("jets", ref quasar.Jets);
            node.TryGetValue("jetBrightness", ref quasar.JetBrightness);
            node.TryGetValue("jetLength", ref quasar.JetLength);
            node.TryGetValue("jetWidth", ref quasar.JetWidth);
            node.TryGetValue("jetSpread", ref quasar.JetSpread);
            node.TryGetValue("jetTwist", ref quasar.JetTwist);
            node.TryGetValue("jetTemperature", ref quasar.JetTemperature);
            node.TryGetValue("jetSpeed", ref quasar.JetSpeed);
            node.TryGetValue("jetPlumeStart", ref quasar.JetPlumeStart);
            node.TryGetValue("jetPlumeWidth", ref quasar.JetPlumeWidth);
            node.TryGetValue("jetPlumeBoost", ref quasar.JetPlumeBoost);

            // Clamp runs before Commit so the baseline holds the sanitised values rather than the
            // raw ones from the file.
            quasar.Clamp();
            quasar.SourcePath = sourcePath;
            quasar.Commit();
            return quasar;
        }

        // Sanitises every value against the ranges the shader expects.
        public void Clamp()
        {
            // Values with no natural maximum get only a lower bound; Spin is not clamped at all.
            Radius = Mathf.Max(Radius, 0f);
            CoreBrightness = Mathf.Clamp(CoreBrightness, 0f, 1000f);
            CoreSize = Mathf.Max(CoreSize, 0.1f);
            CoreTemperature = Mathf.Clamp(CoreTemperature, 1000f, 100000f);
            ColorSaturation = Mathf.Clamp(ColorSaturation, 0.0f, 100f);
            Glare = Mathf.Clamp(Glare, 0f, 1000f);
            GlareSize = Mathf.Max(GlareSize, 2f);

            // TorusInner is clamped first because the outer bound depends on it: inner 1 and outer
            // 2 become inner 2 and outer max(2, 4) = 4, so the torus always spans at least 2
            // units.
            TorusInner = Mathf.Max(TorusInner, 2f);
            TorusOuter = Mathf.Max(TorusOuter, TorusInner + 2f);
            TorusThickness = Mathf.Clamp(TorusThickness, 0.005f, 5f);
            TorusDensity = Mathf.Clamp(TorusDensity, 0f, 100f);
            TorusTemperature = Mathf.Clamp(TorusTemperature, 800f, 50000f);
            TorusGlow = Mathf.Clamp(TorusGlow, 0f, 1000f);
            // Clamp01 holds clumpiness to 0..1.
            TorusClumpiness = Mathf.Clamp01(TorusClumpiness);
            TorusTurbulence = Mathf.Clamp(TorusTurbulence, 0f, 50f);

            RotationSpeed = Mathf.Clamp(RotationSpeed, -1000f, 1000f);
            Steps = Mathf.Clamp(Steps, 32, 2000);

            JetBrightness = Mathf.Clamp(JetBrightness, 0f, 5000f);
            JetLength = Mathf.Max(JetLength, 5f);
            JetWidth = Mathf.Max(JetWidth, 0.2f);
            JetSpread = Mathf.Clamp(JetSpread, 0f, 10f);
            JetTwist = Mathf.Clamp(JetTwist, -1f, 1f);
            JetTemperature = Mathf.Clamp(JetTemperature, 3000f, 100000f);
            // The flow speed is a fraction of c and must stay below 1.
            JetSpeed = Mathf.Clamp(JetSpeed, 0f, 0.9999f);
            JetPlumeStart = Mathf.Clamp(JetPlumeStart, 0.05f, 5f);
            JetPlumeWidth = Mathf.Clamp(JetPlumeWidth, 0f, 2f);
            JetPlumeBoost = Mathf.Clamp(JetPlumeBoost, 0f, 100f);

            // A normal shorter than 0.01 (squared length under 1e-4) has no usable direction and
            // falls back to straight up; longer ones are kept as given, not normalised.
            if (Normal.sqrMagnitude < 1e-4f)
            {
                Normal = Vector3.up;
            }
        }

        public void Commit()
        {
            // A fresh instance plus CopyFrom gives the baseline its own copy of the values, so
            // later edits to this object leave it unchanged.
            baseline = new QuasarDefinition();
            baseline.CopyFrom(this);
        }

        public void Revert()
        {
            if (baseline != null)
            {
                // Restores Body too, so a renamed quasar goes back to its committed body name;
                // Target is left as it was.
                CopyFrom(baseline);
            }
        }

        /// <summary>
        /// Copies the fields the cfg format covers; Target, Missing, SourcePath, Draw and baseline
        /// stay with each instance.
        /// </summary>
        public void CopyFrom(QuasarDefinition other)
        {
            Body = other.Body;
            Radius = other.Radius;
            CoreBrightness = other.CoreBrightness;
            CoreSize = other.CoreSize;
            CoreTemperature = other.CoreTemperature;
            ColorSaturation = other.ColorSaturation;
            Glare = other.Glare;
            GlareSize = other.GlareSize;
            TorusInner = other.TorusInner;
            TorusOuter = other.TorusOuter;
            TorusThickness = other.TorusThickness;
            TorusDensity = other.TorusDensity;
            TorusTemperature = other.TorusTemperature;
            TorusGlow = other.TorusGlow;
            TorusClumpiness = other.TorusClumpiness;
            TorusTurbulence = other.TorusTurbulence;
            RotationSpeed = other.RotationSpeed;
            Spin = other.Spin;
            Steps = other.Steps;
            Normal = other.Normal;
            HideBody = other.HideBody;
            Jets = other.Jets;
            JetBrightness = other.JetBrightness;
            JetLength = other.JetLength;
            JetWidth = other.JetWidth;
            JetSpread = other.JetSpread;
            JetTwist = other.JetTwist;
            JetTemperature = other.JetTemperature;
            JetSpeed = other.JetSpeed;
            JetPlumeStart = other.JetPlumeStart;
            JetPlumeWidth = other.JetPlumeWidth;
            JetPlumeBoost = other.JetPlumeBoost;
        }

        public void WriteTo(ConfigNode node)
        {
            // Passing true lets SetValue add a key the node lacks, so this works both on an empty
            // node and on one already holding other values.
            node.SetValue("body", Body, true);
            node.SetValue("radius", Format(Radius), true);

            node.SetValue("coreBrightness", Format(CoreBrightness), true);
            node.SetValue("coreSize", Format(CoreSize), true);
            node.SetValue("coreTemperature", Format(CoreTemperature), true);
            node.SetValue("colorSaturation", Format(ColorSaturation), true);
            node.SetValue("glare", Format(Glare), true);
            node.SetValue("glareSize", Format(GlareSize), true);

            node.SetValue("torusInner", Format(TorusInner), true);
            node.SetValue("torusOuter", Format(TorusOuter), true);
            node.SetValue("torusThickness", Format(TorusThickness), true);
            node.SetValue("torusDensity", Format(TorusDensity), true);
            node.SetValue("torusTemperature", Format(TorusTemperature), true);
            node.SetValue("torusGlow", Format(TorusGlow), true);
            node.SetValue("torusClumpiness", Format(TorusClumpiness), true);
            node.SetValue("torusTurbulence", Format(TorusTurbulence), true);

            node.SetValue("rotationSpeed", Format(RotationSpeed), true);
            node.SetValue("spin", Format(Spin), true);
            // Written as comma-separated components, e.g. Vector3.up gives "0, 1, 0".
            node.SetValue("normal", Format(Normal.x) + ", " + Format(Normal.y) + ", " + Format(Normal.z), true);
            // Invariant culture keeps the digits free of locale-specific formatting.
            node.SetValue("steps", Steps.ToString(CultureInfo.InvariantCulture), true);
            // Booleans are written as lowercase literals.
            node.SetValue("hideBody", HideBody ? "true" : "false", true);

            node.SetValue("jets", Jets ? "true" : "false", true);
            node.SetValue("jetBrightness", Format(JetBrightness), true);
            node.SetValue("jetLength", Format(JetLength), true);
            node.SetValue("jetWidth", Format(JetWidth), true);
            node.SetValue("jetSpread", Format(JetSpread), true);
            node.SetValue("jetTwist", Format(JetTwist), true);
            node.SetValue("jetTemperature", Format(JetTemperature), true);
            node.SetValue("jetSpeed", Format(JetSpeed), true);
            node.SetValue("jetPlumeStart", Format(JetPlumeStart), true);
            node.SetValue("jetPlumeWidth", Format(JetPlumeWidth), true);
            node.SetValue("jetPlumeBoost", Format(JetPlumeBoost), true);
        }

        // At most four decimal places keeps the written cfg readable.
        private static string Format(float value)
        {
            // "0.####" drops trailing zeros and rounds: 14000 gives "14000", 0.625 gives "0.625"
            // and 0.00004 gives "0"; invariant culture keeps the decimal separator a dot on every
            // locale.
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}
