/*
 * A single persistent addon, started at the main menu, that loads every evaporation definition and
 * the shader and attaches the renderer to the scaled-space camera. Start reads every
 * STELLAREFFECTS_EVAPORATION config and loads the shader. If the shader is missing, the component
 * disables itself so Update never runs, while Instance and Planets stay available. Once flight
 * bodies exist, each Update resolves unresolved targets, finds the camera by name, and adds an
 * EvaporationRenderer if none is present. The renderer receives the same list instance, so Add and
 * Remove change what it holds, and Remove also asks it to release the definition.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace StellarEffects.Evaporation
{
    /// <summary>
    /// The true argument makes the game create this addon only once.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    internal class EvaporationManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; stays null until then.
        /// </summary>
        public static EvaporationManager Instance { get; private set; }

        private const string BundlePath = "GameData/StellarEffects/Shaders/stellareffects.bundle";
        private const string ShaderName = "Hidden/StellarEffects/Evaporation";
        private const string CameraName = "Camera ScaledSpace";

        private readonly List<EvaporationDefinition> planets = new List<EvaporationDefinition>();

        private Shader shader;
        private Camera scaledCamera;

        /// <summary>
        /// Lets callers check whether the shader was found.
        /// </summary>
        public bool ShaderReady => shader != null;

        public List<EvaporationDefinition> Planets => planets;

        public EvaporationDefinition Add(string body)
        {
            // Match on the exact body name: an existing definition is returned instead of adding a
            // second one.
            EvaporationDefinition existing = planets.Find(p => p.Body == body);

            if (existing != null)
            {
                return existing;
            }

            // The new definition lives only in memory until the config writer saves it; its Target
            // is resolved on the next Update.
            EvaporationDefinition created = EvaporationDefinition.CreateNew(body);

            planets.Add(created);

            return created;
        }

        public void Remove(EvaporationDefinition planet)
        {
            planets.Remove(planet);

            // Before the camera is found, no renderer exists and there is nothing to release.
            if (scaledCamera == null)
            {
                return;
            }

            EvaporationRenderer renderer = scaledCamera.GetComponent<EvaporationRenderer>();

            if (renderer != null)
            {
                renderer.Release(planet);
            }
        }

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            // Keeps the manager and its definitions alive across scene changes.
            DontDestroyOnLoad(gameObject);

            foreach (UrlDir.UrlConfig config in GameDatabase.Instance.GetConfigs(EvaporationDefinition.NodeName))
            {
                // The parent file's full path becomes SourcePath, so later saves and deletes go
                // back to the file the block came from.
                planets.Add(EvaporationDefinition.FromNode(config.config, config.parent != null ? config.parent.fullPath : null));
            }

            Debug.Log("[StellarEffects] Loaded " + planets.Count + " evaporating planet definition(s).");

            shader = LoadShader();

            if (shader == null)
            {
                // Nothing to render without the shader; stay alive so the UI can
                // say so.
                enabled = false;

                return;
            }

            Debug.Log("[StellarEffects] Evaporation shader loaded, supported=" + shader.isSupported);
        }

        private void Update()
        {
            // Bodies are not available in every scene, such as the main menu, so nothing is
            // resolved until they are.
            if (FlightGlobals.fetch == null || FlightGlobals.Bodies == null || FlightGlobals.Bodies.Count == 0)
            {
                return;
            }

            ResolveTargets();

            // The camera is cached; Unity's null check also catches a destroyed camera, which
            // triggers a new search.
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
            foreach (EvaporationDefinition planet in planets)
            {
                // Each definition is resolved at most once; Missing stops a repeated lookup and a
                // repeated warning every frame.
                if (planet.Target != null || planet.Missing)
                {
                    continue;
                }

                planet.Target = FlightGlobals.Bodies.Find(b => b.bodyName == planet.Body);

                if (planet.Target == null)
                {
                    Debug.LogWarning("[StellarEffects] No body named '" + planet.Body + "', skipping evaporating planet.");
                    planet.Missing = true;
                }
            }
        }

        private void FindScaledSpaceCamera()
        {
            foreach (Camera cam in Camera.allCameras)
            {
                if (cam.name == CameraName)
                {
                    scaledCamera = cam;

                    return;
                }
            }
        }

        private void EnsureRenderer()
        {
            // A renderer is added only when the camera has none, so each camera gets at most one.
            EvaporationRenderer existing = scaledCamera.GetComponent<EvaporationRenderer>();

            if (existing != null)
            {
                return;
            }

            EvaporationRenderer renderer = scaledCamera.gameObject.AddComponent<EvaporationRenderer>();

            renderer.Shader = shader;
            renderer.Planets = planets;
        }

        private static Shader LoadShader()
        {
            // Uses a shader that is already in memory before touching the bundle.
            Shader found = Shader.Find(ShaderName);

            if (found != null)
            {
                return found;
            }

            string path = Path.Combine(KSPUtil.ApplicationRootPath, BundlePath);

            if (!File.Exists(path))
            {
                Debug.LogError("[StellarEffects] Shader bundle not found at " + path);

                return null;
            }

            AssetBundle bundle = AssetBundle.LoadFromFile(path);
            Shader loaded = null;

            if (bundle == null)
            {
                // Already loaded somewhere else, so reuse it rather than failing.
                foreach (AssetBundle existingBundle in AssetBundle.GetAllLoadedAssetBundles())
                {
                    foreach (Shader candidate in existingBundle.LoadAllAssets<Shader>())
                    {
                        if (candidate.name == ShaderName)
                        {
                            return candidate;
                        }
                    }
                }

                Debug.LogError("[StellarEffects] Could not load " + path);

                return null;
            }

            // If several assets share the name, the last one wins.
            foreach (Shader candidate in bundle.LoadAllAssets<Shader>())
            {
                if (candidate.name == ShaderName)
                {
                    loaded = candidate;
                }
            }

            // Passing false frees the bundle but keeps the loaded shader asset usable.
            bundle.Unload(false);

            if (loaded == null)
            {
                Debug.LogError("[StellarEffects] " + ShaderName + " is missing from the bundle.");
            }

            return loaded;
        }
    }
}
