using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace StellarEffects.Nebulae
{
	// Loads every NEBULA config once from the main menu, resolves each one's body by name once the flight scene
	// exists, and drives a NebulaRenderer on the scaled-space camera so the clouds render in the right place
	// relative to planets and the sun.
	[KSPAddon(KSPAddon.Startup.MainMenu, true)]
	class NebulaManager : MonoBehaviour
	{
		const string BundlePath = "GameData/StellarEffects/Shaders/stellareffects.bundle";
		const string ShaderName = "Hidden/StellarEffects/Nebula";
		const string CameraName = "Camera ScaledSpace";

		public static NebulaManager Instance { get; private set; }

		public bool ShaderReady { get { return shader != null; } }
		public List<NebulaDefinition> Definitions { get { return definitions; } }

		readonly List<NebulaDefinition> definitions = new List<NebulaDefinition>();
		Shader shader;
		Camera scaledCamera;

		// Adds a blank nebula over a body. Its index is the lowest free number, so removing one does not leave
		// the others colliding with it when it is saved.
		public NebulaDefinition Add(string body)
		{
			int index = 0;
			// Takes the lowest unused index for this body. For example, with 0, 1 and 3 taken, the
			// new one gets 2.
			while (definitions.Exists(n => n.Body == body && n.Index == index))
				index++;
			var added = NebulaDefinition.CreateNew(body, index);
			definitions.Add(added);
			return added;
		}

		public void Remove(NebulaDefinition nebula)
		{
			definitions.Remove(nebula);
			// With no camera there is no renderer yet, so nothing holds the nebula.
			if (scaledCamera == null) return;
			var renderer = scaledCamera.GetComponent<NebulaRenderer>();
			if (renderer != null) renderer.Release(nebula);
		}

		void Awake()
		{
			Instance = this;
		}

		void Start()
		{
			// The addon is created once, from the main menu. It has to outlive scene changes, or
			// the loaded definitions and shader would be lost.
			DontDestroyOnLoad(gameObject);

			foreach (var url in GameDatabase.Instance.GetConfigs(NebulaDefinition.NodeName))
			{
				// A config with no parent file gets a null SourcePath.
				var loaded = NebulaDefinition.FromNode(url.config, url.parent != null ? url.parent.fullPath : null);
				// Only definitions already in the list are counted, so repeats in one file get
				// ranks 0, 1, 2 in load order.
				loaded.SourceRank = definitions.FindAll(
					n => n.SourcePath == loaded.SourcePath && n.Body == loaded.Body && n.Index == loaded.Index).Count;
				definitions.Add(loaded);
			}
			Debug.Log("[StellarEffects] Loaded " + definitions.Count + " nebula definition(s).");

			shader = LoadShader();
			// Without the shader, Update never runs, so no renderer is attached. The definitions
			// stay loaded.
			if (shader == null)
			{
				enabled = false;
				return;
			}
			Debug.Log("[StellarEffects] Nebula shader loaded, supported=" + shader.isSupported);
		}

		void Update()
		{
			// Outside a scene with bodies there is nothing to match names against.
			if (FlightGlobals.fetch == null || FlightGlobals.Bodies == null || FlightGlobals.Bodies.Count == 0)
				return;

			ResolveTargets();

			// The search repeats each frame until a camera is found. A destroyed camera compares
			// equal to null, which starts the search again.
			if (scaledCamera == null) FindScaledSpaceCamera();
			if (scaledCamera == null) return;

			EnsureRenderer();
		}

		void ResolveTargets()
		{
			foreach (var nebula in definitions)
			{
				// Each nebula is looked up once. Missing stops a failed name from being searched
				// and logged again every frame.
				if (nebula.Target != null || nebula.Missing) continue;
				nebula.Target = FlightGlobals.Bodies.Find(b => b.bodyName == nebula.Body);
				if (nebula.Target == null)
				{
					Debug.LogWarning("[StellarEffects] No body named '" + nebula.Body + "', skipping nebula.");
					nebula.Missing = true;
				}
			}
		}

		// Finds the scaled-space camera by its name.
		void FindScaledSpaceCamera()
		{
			var cameras = Camera.allCameras;
			for (int c = 0; c < cameras.Length; c++)
			{
				if (cameras[c].name == CameraName) { scaledCamera = cameras[c]; return; }
			}
		}

		void EnsureRenderer()
		{
			var renderer = scaledCamera.GetComponent<NebulaRenderer>();
			// One renderer per camera. A new camera after a scene change gets its own.
			if (renderer != null) return;

			renderer = scaledCamera.gameObject.AddComponent<NebulaRenderer>();
			renderer.Shader = shader;
			renderer.Definitions = definitions; // the live list, so edits show up straight away
		}

		// Looks the shader up by name, else loads it from the mod's bundle. If the bundle can't be loaded,
		// every already loaded asset bundle is searched for it instead.
		static Shader LoadShader()
		{
			var shader = Shader.Find(ShaderName);
			if (shader != null) return shader;

			string path = Path.Combine(KSPUtil.ApplicationRootPath, BundlePath);
			if (!File.Exists(path))
			{
				Debug.LogError("[StellarEffects] Shader bundle not found at " + path);
				return null;
			}

			var bundle = AssetBundle.LoadFromFile(path);
			if (bundle == null)
			{
				var bundles = AssetBundle.GetAllLoadedAssetBundles();
				foreach (var candidate in bundles)
				{
					var shaders = candidate.LoadAllAssets<Shader>();
					foreach (var found in shaders)
						if (found.name == ShaderName) return found;
				}
				Debug.LogError("[StellarEffects] Could not load " + path);
				return null;
			}

			var loaded = bundle.LoadAllAssets<Shader>();
			foreach (var found in loaded)
				if (found.name == ShaderName) shader = found;
			// Unload(false) frees the bundle but keeps the loaded shader usable.
			bundle.Unload(false);

			if (shader == null)
				Debug.LogError("[StellarEffects] " + ShaderName + " is missing from the bundle.");
			return shader;
		}
	}
}
