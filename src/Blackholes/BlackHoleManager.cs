/*
 * Loads black hole settings and the shader once at the main menu, then on each frame links
 * definitions to bodies and makes sure the scaled-space camera carries a renderer. Start reads the
 * shader from the asset bundle and disables the component if that fails; otherwise it builds one
 * definition per STELLAREFFECTS_BLACKHOLE config node. Update waits until FlightGlobals has
 * bodies, resolves each definition's Target, finds the camera named Camera ScaledSpace and adds a
 * BlackHoleRenderer to it. That renderer shares the manager's holes list, so entries added or
 * removed here change what it draws.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace StellarEffects.Blackholes
{
    /// <summary>
    /// Created once at the main menu; DontDestroyOnLoad in Start keeps it alive across scene
    /// changes.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    internal class BlackHoleManager : MonoBehaviour
    {
        private const string NodeName = "STELLAREFFECTS_BLACKHOLE";
        private const string BundlePath = "GameData/StellarEffects/Shaders/stellareffects.bundle";
        private const string ShaderName = "Hidden/StellarEffects/BlackHole";
        private const string CameraName = "Camera ScaledSpace";

        /// <summary>
        /// Set in Awake so that other code can reach the single manager.
        /// </summary>
        public static BlackHoleManager Instance { get; private set; }

        private readonly List<BlackHoleDefinition> holes = new List<BlackHoleDefinition>();
        private Shader shader;
        private Camera scaledCamera;

        /// <summary>
        /// Returns the live list itself, which the renderer also holds.
        /// </summary>
        public List<BlackHoleDefinition> Holes
        {
            get { return holes; }
        }

        /// <summary>
        /// Releasing through the camera's renderer shows the body again; without that step, a body
        /// hidden for this hole would stay hidden after the hole is gone.
        /// </summary>
        public void Remove(BlackHoleDefinition hole)
        {
            holes.Remove(hole);

            if (scaledCamera == null)
            {
                return;
            }

            var renderer = scaledCamera.GetComponent<BlackHoleRenderer>();
            if (renderer != null)
            {
                renderer.Release(hole);
            }
        }

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            DontDestroyOnLoad(gameObject);

            shader = LoadShader();
            if (shader == null)
            {
                // Disabling stops Update from running, so no renderer is ever attached when the
                // shader couldn't be loaded.
                enabled = false;
                return;
            }

            UnityEngine.Debug.Log("[StellarEffects] Shader loaded, supported=" + shader.isSupported);

            var configs = GameDatabase.Instance.GetConfigs(NodeName);
            foreach (var entry in configs)
            {
                // The path of the file the node came from becomes SourcePath, or null when the
                // entry has no parent file.
                holes.Add(BlackHoleDefinition.FromNode(entry.config, entry.parent != null ? entry.parent.fullPath : null));
            }

            UnityEngine.Debug.Log("[StellarEffects] Loaded " + holes.Count + " black hole definition(s).");
        }

        private void Update()
        {
            // Nothing happens until a scene with celestial bodies has loaded.
            if (FlightGlobals.fetch == null || FlightGlobals.Bodies == null || FlightGlobals.Bodies.Count == 0)
            {
                return;
            }

            // Runs on every frame, but each hole is looked up only until it either gets a Target
            // or is marked Missing.
            ResolveTargets();

            // Searched again whenever the stored camera is null, which includes after a scene
            // change destroys it; a renderer is then added to the new camera.
            if (scaledCamera == null)
            {
                FindScaledSpaceCamera();
            }

            if (scaledCamera == null)
            {
                return;
            }

            EnsureRenderer();
        }

        private void ResolveTargets()
        {
            foreach (var hole in holes)
            {
                if (hole.Target != null || hole.Missing)
                {
                    continue;
                }

                hole.Target = FlightGlobals.Bodies.Find(b => b.bodyName == hole.Body);
                if (hole.Target == null)
                {
                    UnityEngine.Debug.LogWarning("[StellarEffects] No body named '" + hole.Body + "', skipping.");
                    hole.Missing = true;
                }
            }
        }

        private void FindScaledSpaceCamera()
        {
            foreach (var camera in Camera.allCameras)
            {
                if (camera.name == CameraName)
                {
                    scaledCamera = camera;
                    break;
                }
            }
        }

        private void EnsureRenderer()
        {
            // Adds at most one renderer per camera.
            if (scaledCamera.GetComponent<BlackHoleRenderer>() != null)
            {
                return;
            }

            var renderer = scaledCamera.gameObject.AddComponent<BlackHoleRenderer>();
            renderer.Shader = shader;
            // Passed by reference, so the renderer sees later changes to the list.
            renderer.Holes = holes;
        }

        private static Shader LoadShader()
        {
            string path = Path.Combine(KSPUtil.ApplicationRootPath, BundlePath);
            if (!File.Exists(path))
            {
                UnityEngine.Debug.LogError("[StellarEffects] Shader bundle not found at " + path);
                return null;
            }

            var bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null)
            {
                UnityEngine.Debug.LogError("[StellarEffects] Could not load " + path);
                return null;
            }

            Shader found = null;
            // If the bundle holds several shaders with this name, the last one wins.
            foreach (var candidate in bundle.LoadAllAssets<Shader>())
            {
                if (candidate.name == ShaderName)
                {
                    found = candidate;
                }
            }

            // Unload(false) frees the bundle but keeps the loaded shader usable.
            bundle.Unload(false);

            if (found == null)
            {
                UnityEngine.Debug.LogError("[StellarEffects] " + ShaderName + " is missing from the bundle.");
            }

            return found;
        }
    }
}
