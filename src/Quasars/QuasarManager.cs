/*
 * Keeps the list of quasar definitions for the running game and connects them to the rendering
 * camera. Start reads every STELLAREFFECTS_QUASAR config from the game database and loads the
 * shader, disabling the component if that fails, which stops Update from running. Each Update then
 * waits for flight bodies, matches definitions to bodies by name, finds the Scaled Space camera
 * and adds a QuasarRenderer to it once. Add and Remove edit the same list at runtime, and Remove
 * also tells the renderer to release that quasar.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace StellarEffects.Quasars
{
    // Runtime host: loads quasar definitions from the game database and
    // attaches a QuasarRenderer to the Scaled Space camera, which is where
    // celestial bodies are rendered in flight.
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    internal class QuasarManager : MonoBehaviour
    {
        private const string BundlePath = "GameData/StellarEffects/Shaders/stellareffects.bundle";
        private const string ShaderName = "Hidden/StellarEffects/Quasar";
        private const string CameraName = "Camera ScaledSpace";

        /// <summary>
        /// Set in Awake; with the addon created once and kept alive by DontDestroyOnLoad, it refers
        /// to the same object for the rest of the session.
        /// </summary>
        public static QuasarManager Instance { get; private set; }

        public bool ShaderReady { get { return shader != null; } }
        public List<QuasarDefinition> Quasars { get { return quasars; } }

        private readonly List<QuasarDefinition> quasars = new List<QuasarDefinition>();
        private Shader shader;
        private Camera scaledCamera;

        /// <summary>
        /// Returns the existing definition when one already uses the body name, so this path never
        /// makes two for one body; a new one is not saved to disk and gets its Target on the next
        /// Update, since its Target is null and Missing is false.
        /// </summary>
        public QuasarDefinition Add(string body)
        {
            QuasarDefinition existing = quasars.Find(q => q.Body == body);
            if (existing != null)
            {
                return existing;
            }

            QuasarDefinition created = QuasarDefinition.CreateNew(body);
            quasars.Add(created);
            return created;
        }

        public void Remove(QuasarDefinition quasar)
        {
            // Only the in-memory list and the renderer are touched; the cfg on disk is left as it
            // is.
            quasars.Remove(quasar);

            // Before the camera is found no renderer exists, so there is nothing to release.
            if (scaledCamera == null)
            {
                return;
            }

            QuasarRenderer renderer = scaledCamera.GetComponent<QuasarRenderer>();
            if (renderer != null)
            {
                renderer.Release(quasar);
            }
        }

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            // Keeps the manager and its list alive across scene changes after the main menu.
            DontDestroyOnLoad(gameObject);

            foreach (UrlDir.UrlConfig config in GameDatabase.Instance.GetConfigs(QuasarDefinition.NodeName))
            {
                // The parent file's full path becomes SourcePath, so saves go back to the cfg the
                // node came from; a config without a parent gets null and is saved to a new file.
                quasars.Add(QuasarDefinition.FromNode(config.config, config.parent != null ? config.parent.fullPath : null));
            }

            Debug.Log("[StellarEffects] Loaded " + quasars.Count + " quasar definition(s).");

            shader = LoadShader();
            if (shader == null)
            {
                // Disabling the component stops Update, so no renderer is attached without a
                // shader; the loaded definitions stay in the list.
                enabled = false;
                return;
            }

            Debug.Log("[StellarEffects] Quasar shader loaded, supported=" + shader.isSupported);
        }

        private void Update()
        {
            // Bodies only exist once FlightGlobals is set up, so nothing happens until then.
            if (FlightGlobals.fetch == null || FlightGlobals.Bodies == null || FlightGlobals.Bodies.Count == 0)
            {
                return;
            }

            // Runs every frame, but ResolveTargets skips resolved or flagged quasars, so only new
            // ones, such as those made by Add, cost a lookup.
            ResolveTargets();

            // Unity's null check also covers a destroyed camera, so losing the camera in a scene
            // change leads to a new search.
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
            foreach (QuasarDefinition quasar in quasars)
            {
                if (quasar.Target != null || quasar.Missing)
                {
                    continue;
                }

                quasar.Target = FlightGlobals.Bodies.Find(b => b.bodyName == quasar.Body);
                if (quasar.Target == null)
                {
                    // Flag it so the lookup and the warning happen only once.
                    Debug.LogWarning("[StellarEffects] No body named '" + quasar.Body + "', skipping quasar.");
                    quasar.Missing = true;
                }
            }
        }

        private void FindScaledSpaceCamera()
        {
            foreach (Camera candidate in Camera.allCameras)
            {
                if (candidate.name == CameraName)
                {
                    scaledCamera = candidate;
                    return;
                }
            }
        }

        private void EnsureRenderer()
        {
            // Returns early when the camera already has a renderer, so one is added only once per
            // camera object.
            if (scaledCamera.GetComponent<QuasarRenderer>() != null)
            {
                return;
            }

            QuasarRenderer renderer = scaledCamera.gameObject.AddComponent<QuasarRenderer>();
            renderer.Shader = shader;
            renderer.Quasars = quasars;
        }

        private static Shader LoadShader()
        {
            // Shader.Find succeeds if the shader is already loaded, which skips the bundle
            // entirely.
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
            if (bundle == null)
            {
                // When the bundle cannot be loaded from the file, the shader is looked for in
                // every bundle already in memory instead.
                foreach (AssetBundle candidate in AssetBundle.GetAllLoadedAssetBundles())
                {
                    foreach (Shader asset in candidate.LoadAllAssets<Shader>())
                    {
                        if (asset.name == ShaderName)
                        {
                            return asset;
                        }
                    }
                }

                Debug.LogError("[StellarEffects] Could not load " + path);
                return null;
            }

            // The loop does not stop at a match, so if the bundle held several shaders of this
            // name the last one would be used.
            foreach (Shader candidate in bundle.LoadAllAssets<Shader>())
            {
                if (candidate.name == ShaderName)
                {
                    found = candidate;
                }
            }

            // Unload(false) frees the bundle itself but keeps the assets loaded from it, so the
            // returned shader stays usable.
            bundle.Unload(false);

            if (found == null)
            {
                Debug.LogError("[StellarEffects] " + ShaderName + " is missing from the bundle.");
            }

            return found;
        }
    }
}
