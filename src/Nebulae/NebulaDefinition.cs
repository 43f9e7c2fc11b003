using System;
using System.Globalization;
using UnityEngine;

namespace StellarEffects.Nebulae
{
	// One nebula: read from its NEBULA config node, and written back out for editing. Values are clamped into
	// ranges the shader can cope with, and there is always a full set of five gas layers
	// whether or not the config defines them, so the editor can tweak any of them.
	class NebulaDefinition
	{
		public const string NodeName = "STELLAREFFECTS_NEBULA";

		public string Body = "Sun";
		/// <summary>
		/// Body and Index together are what Add keeps distinct when it picks a number.
		/// </summary>
		public int Index;

		public float Radius;            // metres, above the surface
		public float Size = 3000f;      // physical size of the cloud volume, in metres
		public float Brightness = 1f;   // scales the final colour
		public float ColorSaturation = 1.3f; // blend between intensity-weighted mean colour (0) and per-channel emission (1)
		public float StarTemperature = 22000f; // K of the central source
		public float StarBrightness = 2f; // extra brightness of the source as a whole (block + glow)
		public float StarFalloff = 0.35f; // exponent of the falloff; higher = tighter core
		public float RotationSpeed = 0.1f; // degrees per second of the whole cloud about its pole; + or - reverses
		public float Spin = 1f;         // how much it follows the sun's own spin (1) or ignores it (0)
		public int Steps = 100;         // raymarch samples per fragment
		public Vector3 Normal = Vector3.up; // cloud rotation axis
		public bool HideBody = false;

		// Core: where the star is and how it falls away.
		public float Warp = 0.8f;              // per-ray jitter of the source position, in voxels; 0 = the exact true centre
		public float Extent = 0.9f;            // how far the cloud reaches, as a fraction of Size
		public float Flatten = 1f;             // 1 = round, then how much the cloud is pressed flat around its normal
		public float Hollow = 0.9f;            // how much of the centre is carved out, 0 = solid ball
		public float EdgeBlur = 0f;            // smear of the boundary, 0 = a hard surface
		public float Cutoff = 0f;              // hard clip, as a multiple of the density scale; 0 = off

		// Shape over the face.
		public int Shape = 4;
		public float ShapeRatio = 0.5f;
		public float ShapeArms = 3f;

		// Breakup.
		public float Irregularity = 0.6f;      // fraction of the density turned into noise at its strongest
		public float Variation = 0.6f;         // how much the clouds differ from each other: 0 identical, 1 everything uncorrelated
		public float Seed = 0f;                // turns the noise wholesale

		public int GasCount = 3;                          // how many of the below are in use
		public NebulaGas[] Gases = new NebulaGas[5];

		public bool Draw = true;             // whether to render it

		public CelestialBody Target;
		public bool Missing;
		public string SourcePath;
		/// <summary>
		/// The number of definitions loaded before this one with the same file, body and index, so
		/// duplicates can be told apart.
		/// </summary>
		public int SourceRank;

		// Last committed state, so Revert can put it back.
		NebulaDefinition baseline;

		public NebulaDefinition()
		{
			// All five slots are filled here, so Clamp, CopyFrom and WriteTo can index any layer
			// without a null check.
			for (int g = 0; g < Gases.Length; g++)
				Gases[g] = NebulaGas.CreateDefault(g);
		}

		public static NebulaDefinition CreateNew(string body, int index)
		{
			// Committing at once gives a fresh nebula a baseline, so Revert works before its first
			// save.
			var n = new NebulaDefinition { Body = body, Index = index };
			n.Commit();
			return n;
		}

		// Reads a STELLAREFFECTS_NEBULA node, falling back to the defaults for anything missing.
		public static NebulaDefinition FromNode(ConfigNode node, string sourcePath)
		{
			var n = new NebulaDefinition();
			node.TryGetValue("body", ref n.Body);
			node.TryGetValue("index", ref n.Index);
			node.TryGetValue("radius", ref n.Radius);
			node.TryGetValue("size", ref n.Size);
			node.TryGetValue("brightness", ref n.Brightness);
			node.TryGetValue("colorSaturation", ref n.ColorSaturation);
			node.TryGetValue("starTemperature", ref n.StarTemperature);
			node.TryGetValue("starBrightness", ref n.StarBrightness);
			node.TryGetValue("starFalloff", ref n.StarFalloff);
			node.TryGetValue("rotationSpeed", ref n.RotationSpeed);
			node.TryGetValue("spin", ref n.Spin);
			node.TryGetValue("steps", ref n.Steps);
			node.TryGetValue("normal", ref n.Normal);
			node.TryGetValue("hideBody", ref n.HideBody);
			node.TryGetValue("warp", ref n.Warp);
			node.TryGetValue("extent", ref n.Extent);
			node.TryGetValue("flatten", ref n.Flatten);
			node.TryGetValue("hollow", ref n.Hollow);
			node.TryGetValue("edgeBlur", ref n.EdgeBlur);
			node.TryGetValue("cutoff", ref n.Cutoff);
			node.TryGetValue("shape", ref n.Shape);
			// TryGetValue only writes when the key exists. The old name is read first, so a node
			// that has both keys ends up with the "shapeRatio" value.
			node.TryGetValue("vertical", ref n.ShapeRatio); // the old name of the polar extent, still accepted
			node.TryGetValue("shapeRatio", ref n.ShapeRatio);
			node.TryGetValue("shapeArms", ref n.ShapeArms);
			node.TryGetValue("irregularity", ref n.Irregularity);
			node.TryGetValue("variation", ref n.Variation);
			node.TryGetValue("seed", ref n.Seed);
			node.TryGetValue("gasCount", ref n.GasCount);

			// Layers are read whatever gasCount says. A missing gas_N sub-node keeps the default
			// layer from the constructor, and anything past gas_5 is ignored.
			for (int g = 0; g < 5; g++)
			{
				var sub = node.GetNode("gas_" + (g + 1));
				if (sub != null)
					n.Gases[g] = NebulaGas.FromNode(sub, g);
			}

			// Clamp runs before Commit, so the snapshot Revert returns to already holds in-range
			// values.
			n.Clamp();
			n.SourcePath = sourcePath;
			n.Commit();
			return n;
		}

		// Clamp everything to what the shader can represent.
		public void Clamp()
		{
			Radius = Mathf.Max(Radius, 0f);
			Size = Mathf.Max(Size, 1f);
			Brightness = Mathf.Clamp(Brightness, 0f, 1000f);
			ColorSaturation = Mathf.Clamp(ColorSaturation, 0f, 50f);
			StarTemperature = Mathf.Clamp(StarTemperature, 1000f, 100000f);
			StarBrightness = Mathf.Clamp(StarBrightness, 0f, 1000f);
			StarFalloff = Mathf.Clamp(StarFalloff, 0.01f, 20f);
			RotationSpeed = Mathf.Clamp(RotationSpeed, -1000f, 1000f);
			Steps = Mathf.Clamp(Steps, 32, 2000);
			Warp = Mathf.Clamp(Warp, 0f, 5f);
			Extent = Mathf.Clamp(Extent, 0.02f, 1.5f);
			Flatten = Mathf.Clamp(Flatten, 0.02f, 1f);
			Hollow = Mathf.Clamp(Hollow, 0f, 0.9f);
			EdgeBlur = Mathf.Clamp01(EdgeBlur);
			Cutoff = Mathf.Clamp(Cutoff, 0f, 10f);
			Shape = Mathf.Clamp(Shape, 0, 4);
			ShapeRatio = Mathf.Clamp(ShapeRatio, 0.05f, 0.95f);
			ShapeArms = Mathf.Clamp(ShapeArms, 1f, 12f);
			Irregularity = Mathf.Clamp(Irregularity, 0f, 3f);
			Variation = Mathf.Clamp01(Variation);
			Seed = Mathf.Clamp(Seed, -1000f, 1000f);
			GasCount = Mathf.Clamp(GasCount, 1, 5);
			for (int g = 0; g < Gases.Length; g++)
				Gases[g].Clamp();

			// A normal shorter than 0.01 (squared length 0.0001) falls back to straight up. Longer
			// normals are kept as given, not normalised.
			if (Normal.sqrMagnitude < 0.0001f) Normal = Vector3.up;
		}

		// Snapshots the current values, so Revert can put them back.
		public void Commit()
		{
			// The snapshot is built through the constructor, so it has its own five NebulaGas
			// objects for CopyFrom to fill. Its own baseline stays null, so snapshots never chain.
			baseline = new NebulaDefinition();
			baseline.CopyFrom(this);
		}

		public void Revert()
		{
			// Without a Commit this does nothing. The baseline itself is left alone, so Revert can
			// be repeated.
			if (baseline != null)
				CopyFrom(baseline);
		}

		/// <summary>
		/// Target, Missing, SourcePath, SourceRank and Draw are not copied, so Commit and Revert
		/// leave them as they are.
		/// </summary>
		public void CopyFrom(NebulaDefinition other)
		{
			Body = other.Body;
			Index = other.Index;
			Radius = other.Radius;
			Size = other.Size;
			Brightness = other.Brightness;
			ColorSaturation = other.ColorSaturation;
			StarTemperature = other.StarTemperature;
			StarBrightness = other.StarBrightness;
			StarFalloff = other.StarFalloff;
			RotationSpeed = other.RotationSpeed;
			Spin = other.Spin;
			Steps = other.Steps;
			Normal = other.Normal;
			HideBody = other.HideBody;
			Warp = other.Warp;
			Extent = other.Extent;
			Flatten = other.Flatten;
			Hollow = other.Hollow;
			EdgeBlur = other.EdgeBlur;
			Cutoff = other.Cutoff;
			Shape = other.Shape;
			ShapeRatio = other.ShapeRatio;
			ShapeArms = other.ShapeArms;
			Irregularity = other.Irregularity;
			Variation = other.Variation;
			Seed = other.Seed;
			GasCount = other.GasCount;
			for (int g = 0; g < Gases.Length; g++)
				Gases[g].CopyFrom(other.Gases[g]);
		}

		// Writes this nebula out to a node, including every gas layer in use; unused ones are removed.
		public void WriteTo(ConfigNode node)
		{
			node.SetValue("body", Body, true);
			node.SetValue("index", Index.ToString(CultureInfo.InvariantCulture), true);
			node.SetValue("radius", Format(Radius), true);
			node.SetValue("size", Format(Size), true);
			node.SetValue("brightness", Format(Brightness), true);
			node.SetValue("colorSaturation", Format(ColorSaturation), true);
			node.SetValue("starTemperature", Format(StarTemperature), true);
			node.SetValue("starBrightness", Format(StarBrightness), true);
			node.SetValue("starFalloff", Format(StarFalloff), true);
			node.SetValue("rotationSpeed", Format(RotationSpeed), true);
			node.SetValue("spin", Format(Spin), true);
			node.SetValue("normal", Format(Normal.x) + ", " + Format(Normal.y) + ", " + Format(Normal.z), true);
			node.SetValue("steps", Steps.ToString(CultureInfo.InvariantCulture), true);
			node.SetValue("hideBody", HideBody ? "true" : "false", true);
			node.SetValue("warp", Format(Warp), true);
			node.SetValue("extent", Format(Extent), true);
			node.SetValue("flatten", Format(Flatten), true);
			node.SetValue("hollow", Format(Hollow), true);
			node.SetValue("edgeBlur", Format(EdgeBlur), true);
			node.SetValue("cutoff", Format(Cutoff), true);
			node.SetValue("shape", Shape.ToString(CultureInfo.InvariantCulture), true);
			node.SetValue("shapeRatio", Format(ShapeRatio), true);
			node.SetValue("shapeArms", Format(ShapeArms), true);
			node.SetValue("irregularity", Format(Irregularity), true);
			node.SetValue("variation", Format(Variation), true);
			node.SetValue("seed", Format(Seed), true);
			node.SetValue("gasCount", GasCount.ToString(CultureInfo.InvariantCulture), true);

			// Layers past GasCount are dropped from the node but kept in memory. Raising the count
			// while editing brings their values back. After a reload from this node, they come
			// back as defaults.
			for (int g = 0; g < 5; g++)
			{
				string key = "gas_" + (g + 1);
				if (g < GasCount)
				{
					// An existing sub-node is reused rather than adding a second node with the
					// same name.
					var sub = node.HasNode(key) ? node.GetNode(key) : node.AddNode(key);
					Gases[g].WriteTo(sub);
				}
				else if (node.HasNode(key))
				{
					node.RemoveNode(key);
				}
			}
		}

		static string Format(float value)
		{
			// Gives at most four decimals with a '.' point in any locale. For example, 0.123456 is
			// written as "0.1235", 3000 as "3000", and anything under 0.00005 as "0".
			return value.ToString("0.####", CultureInfo.InvariantCulture);
		}
	}
}
