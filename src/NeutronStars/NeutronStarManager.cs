/*
 * Loads neutron star definitions from the game database once at the main menu, keeps them across
 * scenes and loads the shader that draws them. Once bodies exist, Update links each definition to
 * a celestial body by name, looks up the scaled-space camera and adds a NeutronStarRenderer to it.
 * The renderer gets the same list object as Stars, so Add and Remove change what it draws without
 * rewiring; Remove also has the renderer restore that star's hidden body. If the shader cannot be
 * loaded the component is disabled, so no renderer is ever attached.
 */
using System.Collections.Generic;
using UnityEngine;

namespace StellarEffects.NeutronStars
{
    // Scans body configs for STELLAREFFECTS_NEUTRONSTAR nodes, waits for the
    // celestial bodies and the scaled-space camera to exist, and then attaches
    // a renderer to that camera.
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    class NeutronStarManager : MonoBehaviour
    {
        public static NeutronStarManager Instance { get; private set; }

        private const string BundlePath = "GameData/StellarEffects/Shaders/stellareffects.bundle";
        private const string ShaderName = "Hidden/StellarEffects/NeutronStar";
        private const string CameraName = "Camera ScaledSpace";

        private readonly List<NeutronStarDefinition> stars = new List<NeutronStarDefinition>();

        private Shader shader;
        private Camera scaledCamera;

        /// <summary>
        /// Exposes the live list, not a copy; the renderer holds this same instance.
        /// </summary>
        public List<NeutronStarDefinition> Stars => stars;

        public bool ShaderReady => shader != null;

        public NeutronStarDefinition Add(string body)
        {
            // One definition per body through this method: adding a body that already has one
            // returns the existing definition unchanged.
            NeutronStarDefinition existing = stars.Find(p => p.Body == body);
            if (existing != null)
            {
                return existing;
            }

            NeutronStarDefinition star = NeutronStarDefinition.CreateNew(body);
            stars.Add(star);
            return star;
        }

        public void Remove(NeutronStarDefinition star)
        {
            stars.Remove(star);

            // Before the camera is found there is no renderer, so there is no hidden-body state to
            // undo.
            if (scaledCamera == null)
            {
                return;
            }

            NeutronStarRenderer renderer = scaledCamera.GetComponent<NeutronStarRenderer>();
            if (renderer != null)
            {
                renderer.Release(star);
            }
        }

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            // Keeps the manager and its star list alive across scene changes, since the addon
            // starts only once.
            DontDestroyOnLoad(gameObject);

            // Each matching config node becomes one definition, in database order; unlike Add,
            // this does not merge definitions for the same body.
            foreach (UrlDir.UrlConfig config in GameDatabase.Instance.GetConfigs(NeutronStarDefinition.NodeName))
            {
                // A config with no parent file gets a null source path.
                string sourcePath = config.parent != null ? config.parent.fullPath : null;
                stars.Add(NeutronStarDefinition.FromNode(config.config, sourcePath));
            }

            Debug.Log("[StellarEffects] Loaded " + stars.Count + " neutron star definition(s).");

            shader = LoadShader();
            if (shader == null)
            {
                // Disabling stops Update, so no renderer is attached without a shader.
                enabled = false;
                return;
            }

            Debug.Log("[StellarEffects] Neutron star shader loaded, supported=" +
                shader.isSupported);
        }

        private void Update()
        {
            // Nothing is resolved until FlightGlobals exists and lists at least one body.
            if (FlightGlobals.fetch == null || FlightGlobals.Bodies == null ||
                FlightGlobals.Bodies.Count == 0)
            {
                return;
            }

            // Runs every frame, so stars added later still get a target; resolved or missing stars
            // are skipped.
            ResolveTargets();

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
            foreach (NeutronStarDefinition star in stars)
            {
                if (star.Target != null || star.Missing)
                {
                    continue;
                }

                star.Target = FlightGlobals.Bodies.Find(
                    b => b.bodyName == star.Body);

                if (star.Target == null)
                {
                    Debug.LogWarning("[StellarEffects] No body named '" +
                        star.Body + "', skipping neutron star.");
                    // Marking the star Missing stops the lookup and the warning from repeating
                    // every frame.
                    star.Missing = true;
                }
            }
        }

        private void FindScaledSpaceCamera()
        {
            // Matched by object name; Unity's null check treats a destroyed camera as null, so
            // Update searches again and picks up a new camera.
            Camera[] cameras = Camera.allCameras;
            foreach (Camera camera in cameras)
            {
                if (camera.name == CameraName)
                {
                    scaledCamera = camera;
                    return;
                }
            }
        }

        private void EnsureRenderer()
        {
            // Checked every frame, so a newly found camera gets a renderer; an existing renderer
            // is left as it is.
            if (scaledCamera.GetComponent<NeutronStarRenderer>() != null)
            {
                return;
            }

            NeutronStarRenderer renderer =
                scaledCamera.gameObject.AddComponent<NeutronStarRenderer>();
            renderer.Shader = shader;
            renderer.Stars = stars;
        }

        private static Shader LoadShader()
        {
            // A shader already loaded under this name is used directly, without opening the
            // bundle.
            Shader found = Shader.Find(ShaderName);
            if (found != null)
            {
                return found;
            }

            string path = System.IO.Path.Combine(
                KSPUtil.ApplicationRootPath, BundlePath);

            if (!System.IO.File.Exists(path))
            {
                Debug.LogError("[StellarEffects] Shader bundle not found at " + path);
                return null;
            }

            AssetBundle bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null)
            {
                // Another effect mod may already hold this bundle.
                foreach (AssetBundle loaded in AssetBundle.GetAllLoadedAssetBundles())
                {
                    foreach (Shader candidate in loaded.LoadAllAssets<Shader>())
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

            // The loop does not stop at the first match, so if several shaders share the name the
            // last one wins.
            foreach (Shader candidate in bundle.LoadAllAssets<Shader>())
            {
                if (candidate.name == ShaderName)
                {
                    found = candidate;
                }
            }

            // Unload the container, keep the shader object.
            bundle.Unload(false);

            // The missing shader is logged and null returned, which makes Start disable the
            // manager.
            if (found == null)
            {
                Debug.LogError("[StellarEffects] " + ShaderName + " is missing from the bundle.");
            }

            return found;
        }
    }
}
