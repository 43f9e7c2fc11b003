/*
 * Holds one neutron star's settings as public fields with defaults and reads them from a config
 * node, where an absent key keeps its default. It clamps them to fixed ranges and writes them back
 * as invariant-culture text under the same keys, so a written node reads back. A baseline copy
 * taken by Commit lets Revert undo edits. FromNode clamps, sets the source path and commits in
 * that order, so the baseline holds the clamped loaded values.
 */
using System.Globalization;
using UnityEngine;

namespace StellarEffects.NeutronStars
{
    internal class NeutronStarDefinition
    {
        public const string NodeName = "STELLAREFFECTS_NEUTRONSTAR";

        public string Body = "Sun";
        /// <summary>
        /// Defaults to 0; Clamp keeps it non-negative with no upper bound.
        /// </summary>
        public float Radius;
        public float CoreBrightness = 6.0f;
        /// <summary>
        /// Each channel lies in 0 to 1 after Clamp.
        /// </summary>
        public Vector3 CoreColor = new Vector3(0.7f, 0.85f, 1.0f);
        public float PolarCap = 2.0f;
        public float Glare = 1.2f;
        public float GlareSize = 25.0f;
        public float SpinRate = 0.5f;
        /// <summary>
        /// Read and written but never clamped, so any value from a file is kept.
        /// </summary>
        public float Spin = 1.0f;
        public float Tilt = 40.0f;
        /// <summary>
        /// Clamp replaces a near-zero vector with up but does not normalize it.
        /// </summary>
        public Vector3 Normal = Vector3.up;
        public int Steps = 300;
        public bool HideBody = true;
        public float BeamBrightness = 3.0f;
        public float BeamLength = 120.0f;
        public float BeamWidth = 0.35f;
        public float BeamSpread = 0.04f;
        public Vector3 BeamColor = new Vector3(0.6f, 0.78f, 1.0f);
        public float Beaming = 3.0f;
        public float BeamTurbulence = 0.5f;
        public float FieldBrightness = 1.0f;
        public float FieldExtent = 12.0f;
        public int FieldShells = 6;
        public float FieldWidth = 0.12f;
        public int FieldAzimuth = 10;
        public Vector3 FieldColor = new Vector3(0.55f, 0.72f, 1.0f);
        /// <summary>
        /// Draw, Target, Missing and SourcePath are not read or written by the config methods and
        /// not copied by CopyFrom, so Commit and Revert leave them untouched.
        /// </summary>
        public bool Draw = true;
        public CelestialBody Target;
        public bool Missing;
        public string SourcePath;

        /// <summary>
        /// Null until Commit runs; Revert does nothing while it is null. Both factory methods
        /// commit, so instances they create always have one.
        /// </summary>
        private NeutronStarDefinition baseline;

        public static NeutronStarDefinition CreateNew(string body)
        {
            // Every other field keeps its default; committing makes those defaults the baseline.
            NeutronStarDefinition star = new NeutronStarDefinition { Body = body };
            star.Commit();
            return star;
        }

        public static NeutronStarDefinition FromNode(ConfigNode node, string sourcePath)
        {
            NeutronStarDefinition star = new NeutronStarDefinition();
            // TryGetValue takes the field by ref, so a key absent from the node leaves the default
            // set by the constructor.
            node.TryGetValue("body", ref star.Body);
            node.TryGetValue("radius", ref star.Radius);
            node.TryGetValue("coreBrightness", ref star.CoreBrightness);
            node.TryGetValue("coreColor", ref star.CoreColor);
            node.TryGetValue("polarCap", ref star.PolarCap);
            node.TryGetValue("glare", ref star.Glare);
            node.TryGetValue("glareSize", ref star.GlareSize);
            node.TryGetValue("spinRate", ref star.SpinRate);
            node.TryGetValue("spin", ref star.Spin);
            node.TryGetValue("tilt", ref star.Tilt);
            node.TryGetValue("normal", ref star.Normal);
            node.TryGetValue("steps", ref star.Steps);
            node.TryGetValue("hideBody", ref star.HideBody);
            node.TryGetValue("beamBrightness", ref star.BeamBrightness);
            node.TryGetValue("beamLength", ref star.BeamLength);
            node.TryGetValue("beamWidth", ref star.BeamWidth);
            node.TryGetValue("beamSpread", ref star.BeamSpread);
            node.TryGetValue("beamColor", ref star.BeamColor);
            node.TryGetValue("beaming", ref star.Beaming);
            node.TryGetValue("beamTurbulence", ref star.BeamTurbulence);
            node.TryGetValue("fieldBrightness", ref star.FieldBrightness);
            node.TryGetValue("fieldExtent", ref star.FieldExtent);
            node.TryGetValue("fieldShells", ref star.FieldShells);
            node.TryGetValue("fieldWidth", ref star.FieldWidth);
            node.TryGetValue("fieldAzimuth", ref star.FieldAzimuth);
            node.TryGetValue("fieldColor", ref star.FieldColor);
            // Clamping before Commit keeps out-of-range file values out of the baseline as well.
            star.Clamp();
            star.SourcePath = sourcePath;
            star.Commit();
            return star;
        }

        /// <summary>
        /// Example traces: Tilt 120 becomes 90, Steps 10 becomes 32, GlareSize 1 becomes 2,
        /// BeamTurbulence 1.5 becomes 1. Spin, HideBody and Body have no limits here.
        /// </summary>
        public void Clamp()
        {
            Radius = Mathf.Max(Radius, 0.0f);
            CoreBrightness = Mathf.Clamp(CoreBrightness, 0.0f, 1000.0f);
            CoreColor = ClampColor(CoreColor);
            PolarCap = Mathf.Clamp(PolarCap, 0.0f, 100.0f);
            Glare = Mathf.Clamp(Glare, 0.0f, 1000.0f);
            GlareSize = Mathf.Clamp(GlareSize, 2.0f, 50000.0f);
            SpinRate = Mathf.Clamp(SpinRate, 0.0f, 1000.0f);
            Tilt = Mathf.Clamp(Tilt, 0.0f, 90.0f);
            Steps = Mathf.Clamp(Steps, 32, 4000);
            BeamBrightness = Mathf.Clamp(BeamBrightness, 0.0f, 5000.0f);
            BeamLength = Mathf.Clamp(BeamLength, 2.0f, 1000000.0f);
            BeamWidth = Mathf.Clamp(BeamWidth, 0.05f, 10000.0f);
            BeamSpread = Mathf.Clamp(BeamSpread, 0.0f, 10.0f);
            BeamColor = ClampColor(BeamColor);
            Beaming = Mathf.Clamp(Beaming, 0.0f, 100.0f);
            BeamTurbulence = Mathf.Clamp01(BeamTurbulence);
            FieldBrightness = Mathf.Clamp(FieldBrightness, 0.0f, 1000.0f);
            FieldExtent = Mathf.Clamp(FieldExtent, 2.0f, 100000.0f);
            FieldShells = Mathf.Clamp(FieldShells, 1, 64);
            FieldWidth = Mathf.Clamp(FieldWidth, 0.01f, 1.0f);
            FieldAzimuth = Mathf.Clamp(FieldAzimuth, 0, 128);
            FieldColor = ClampColor(FieldColor);

            // A squared length below 0.0001 means a length under 0.01, treated as no direction.
            if (Normal.sqrMagnitude < 0.0001f)
                Normal = Vector3.up;
        }

        /// <summary>
        /// A new instance each time keeps the baseline separate from later edits to this one; the
        /// baseline's own baseline stays null.
        /// </summary>
        public void Commit()
        {
            baseline = new NeutronStarDefinition();
            baseline.CopyFrom(this);
        }

        public void Revert()
        {
            if (baseline != null)
                CopyFrom(baseline);
        }

        /// <summary>
        /// Copies Body and the settings only; the fields below FieldColor are left as they are.
        /// </summary>
        public void CopyFrom(NeutronStarDefinition other)
        {
            Body = other.Body;
            Radius = other.Radius;
            CoreBrightness = other.CoreBrightness;
            CoreColor = other.CoreColor;
            PolarCap = other.PolarCap;
            Glare = other.Glare;
            GlareSize = other.GlareSize;
            SpinRate = other.SpinRate;
            Spin = other.Spin;
            Tilt = other.Tilt;
            Normal = other.Normal;
            Steps = other.Steps;
            HideBody = other.HideBody;
            BeamBrightness = other.BeamBrightness;
            BeamLength = other.BeamLength;
            BeamWidth = other.BeamWidth;
            BeamSpread = other.BeamSpread;
            BeamColor = other.BeamColor;
            Beaming = other.Beaming;
            BeamTurbulence = other.BeamTurbulence;
            FieldBrightness = other.FieldBrightness;
            FieldExtent = other.FieldExtent;
            FieldShells = other.FieldShells;
            FieldWidth = other.FieldWidth;
            FieldAzimuth = other.FieldAzimuth;
            FieldColor = other.FieldColor;
        }

        /// <summary>
        /// The true argument adds keys the node lacks, so an empty node receives all 26 keys. The
        /// key names match those read in FromNode.
        /// </summary>
        public void WriteTo(ConfigNode node)
        {
            node.SetValue("body", Body, true);
            node.SetValue("radius", Format(Radius), true);
            node.SetValue("coreBrightness", Format(CoreBrightness), true);
            node.SetValue("coreColor", FormatColor(CoreColor), true);
            node.SetValue("polarCap", Format(PolarCap), true);
            node.SetValue("glare", Format(Glare), true);
            node.SetValue("glareSize", Format(GlareSize), true);
            node.SetValue("spinRate", Format(SpinRate), true);
            node.SetValue("spin", Format(Spin), true);
            node.SetValue("tilt", Format(Tilt), true);
            // Same comma-separated x, y, z layout as FormatColor.
            node.SetValue("normal", Format(Normal.x) + ", " + Format(Normal.y) + ", " + Format(Normal.z), true);
            node.SetValue("steps", Steps.ToString(CultureInfo.InvariantCulture), true);
            // Lowercase literals keep the text fixed regardless of the culture in use.
            node.SetValue("hideBody", HideBody ? "true" : "false", true);
            node.SetValue("beamBrightness", Format(BeamBrightness), true);
            node.SetValue("beamLength", Format(BeamLength), true);
            node.SetValue("beamWidth", Format(BeamWidth), true);
            node.SetValue("beamSpread", Format(BeamSpread), true);
            node.SetValue("beamColor", FormatColor(BeamColor), true);
            node.SetValue("beaming", Format(Beaming), true);
            node.SetValue("beamTurbulence", Format(BeamTurbulence), true);
            node.SetValue("fieldBrightness", Format(FieldBrightness), true);
            node.SetValue("fieldExtent", Format(FieldExtent), true);
            node.SetValue("fieldShells", FieldShells.ToString(CultureInfo.InvariantCulture), true);
            node.SetValue("fieldWidth", Format(FieldWidth), true);
            node.SetValue("fieldAzimuth", FieldAzimuth.ToString(CultureInfo.InvariantCulture), true);
            node.SetValue("fieldColor", FormatColor(FieldColor), true);
        }

        /// <summary>
        /// Each channel is clamped to 0 to 1 on its own, so (1.2, -0.1, 0.5) becomes (1, 0, 0.5).
        /// </summary>
        private static Vector3 ClampColor(Vector3 color)
        {
            return new Vector3(Mathf.Clamp01(color.x), Mathf.Clamp01(color.y), Mathf.Clamp01(color.z));
        }

        private static string FormatColor(Vector3 color)
        {
            return Format(color.x) + ", " + Format(color.y) + ", " + Format(color.z);
        }

        private static string Format(float value)
        {
            // At most four decimals with trailing zeros dropped: 0.35 gives "0.35", 1.0 gives "1",
            // 0.123456 gives "0.1235". The invariant culture keeps a '.' decimal point, which the
            // comma-separated vectors rely on.
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}
