// Stand-in of the engine's loop and of the game's scenes, for running the plug-in without the game.
// The host (the example, the tests) starts a game, changes scene and runs frames through this class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace StandIn
{
    public static class Game
    {
        private const float FrameTime = 0.02f;

        // The addon types with once = true already created since Start.
        private static readonly HashSet<Type> createdOnce = new HashSet<Type>();
        private static Assembly plugin;
        private static Camera scaledCamera;

        public static KSPAddon.Startup Scene { get; private set; }

        // A fresh game on gameFolder, which holds GameData/.
        public static void Start(string gameFolder, Assembly plugin)
        {
            foreach (var gameObject in GameObject.Live.ToArray())
            {
                gameObject.DestroyNow();
            }

            GameObject.Live.Clear();
            MonoBehaviour.Live.Clear();
            ClearFlight();
            Time.unscaledTime = 0f;
            Time.timeScale = 1f;
            Gui.Reset();
            AssetBundle.Loaded.Clear();
            UnityEngine.Shader.Loaded.Clear();
            UnityEngine.Debug.Lines.Clear();
            createdOnce.Clear();
            Game.plugin = plugin;
            Scene = KSPAddon.Startup.Instantly;

            string root = Path.GetFullPath(gameFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            KSPUtil.ApplicationRootPath = root;
            GameDatabase.Load();

            CreateAddons(KSPAddon.Startup.Instantly);
        }

        // MainMenu or Flight, entered with its first frame.
        public static void LoadScene(KSPAddon.Startup scene)
        {
            foreach (var gameObject in GameObject.Live.ToArray())
            {
                if (gameObject != null && gameObject.transform.parent == null && !gameObject.keptOnLoad)
                {
                    gameObject.DestroyNow();
                }
            }

            if (Scene == KSPAddon.Startup.Flight)
            {
                ClearFlight();
            }

            Scene = scene;
            if (scene == KSPAddon.Startup.Flight)
            {
                BuildFlight();
            }

            CreateAddons(scene);
            // A scene is entered with its first frame, so its addons have started before anything
            // can leave it again.
            Frame();
        }

        public static void Frame(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                Time.unscaledTime += FrameTime;
                Input.NextFrame();

                foreach (var behaviour in MonoBehaviour.Live.ToArray())
                {
                    if (behaviour != null && behaviour.enabled && !behaviour.started)
                    {
                        behaviour.started = true;
                        behaviour.Send("Start");
                    }
                }

                foreach (var behaviour in MonoBehaviour.Live.ToArray())
                {
                    if (behaviour != null && behaviour.enabled && behaviour.started)
                    {
                        behaviour.Send("Update");
                    }
                }

                foreach (var camera in Camera.allCameras)
                {
                    foreach (var component in camera.gameObject.components.ToArray())
                    {
                        var behaviour = component as MonoBehaviour;
                        if (behaviour != null && behaviour.enabled)
                        {
                            behaviour.Send("OnPreRender");
                        }
                    }
                }

                Gui.BeginFrame();
                foreach (var behaviour in MonoBehaviour.Live.ToArray())
                {
                    if (behaviour != null && behaviour.enabled)
                    {
                        behaviour.Send("OnGUI");
                    }
                }
                Gui.EndFrame();
            }
        }

        // Moves `Camera ScaledSpace` and turns it to face the Sun's scaled body.
        public static void MoveCamera(Vector3 position)
        {
            scaledCamera.transform.position = position;
            scaledCamera.transform.rotation = Facing(Planetarium.fetch.Sun.scaledBody.transform.position - position);
        }

        // Creates the plug-in's [KSPAddon] classes of a scene, each on a new GameObject named after it.
        private static void CreateAddons(KSPAddon.Startup scene)
        {
            foreach (var type in plugin.GetTypes())
            {
                var addon = type.GetCustomAttribute<KSPAddon>();
                if (addon == null || addon.startup != scene || !typeof(MonoBehaviour).IsAssignableFrom(type))
                {
                    continue;
                }

                if (addon.once && !createdOnce.Add(type))
                {
                    continue;
                }

                new GameObject(type.Name).AddComponent(type);
            }
        }

        private static void ClearFlight()
        {
            FlightGlobals.fetch = null;
            FlightGlobals.Bodies = null;
            FlightGlobals.currentMainBody = null;
            Planetarium.fetch = null;
            Planetarium.Rotation = QuaternionD.identity;
            scaledCamera = null;
        }

        // Scaled-space layout (units; scaled radius = Radius / 6000):
        //   Sun    (0, 0, 0)                 radius 43600
        //   Kerbin (10000, 0, -100000)       radius 100
        //   Mun    (10000, 0, -102000)       radius 33.3
        //   Duna   (-15000, 5000, -200000)   radius 53.3
        //   Jool   (20000, -10000, -300000)  radius 1000
        //   Camera ScaledSpace (0, 0, -400000), facing the Sun (+Z, identity rotation).
        // The planets lie along -Z away from the Sun, so every body is ahead of the camera, within
        // about 12 degrees of its axis, and at least 100000 units (> 2 scaled radii) from it.
        // MoveCamera to a point between a planet and the Sun, e.g. (10000, 0, -90000), puts that
        // planet (here Kerbin and Mun) behind the camera.
        private static void BuildFlight()
        {
            CelestialBody sun = Body("Sun", 261600000.0, new Vector3(0f, 0f, 0f), null, null);
            sun.referenceBody = sun;
            CelestialBody kerbin = Body("Kerbin", 600000.0, new Vector3(10000f, 0f, -100000f), sun,
                new Vector3d(9285.0, 0.0, 0.0));
            CelestialBody mun = Body("Mun", 200000.0, new Vector3(10000f, 0f, -102000f), kerbin,
                new Vector3d(0.0, 543.0, 0.0));
            CelestialBody duna = Body("Duna", 320000.0, new Vector3(-15000f, 5000f, -200000f), sun,
                new Vector3d(7147.0, 0.0, 0.0));
            CelestialBody jool = Body("Jool", 6000000.0, new Vector3(20000f, -10000f, -300000f), sun,
                new Vector3d(4100.0, 0.0, 0.0));

            FlightGlobals.fetch = new FlightGlobals();
            FlightGlobals.Bodies = new List<CelestialBody> { sun, kerbin, mun, duna, jool };
            FlightGlobals.currentMainBody = kerbin;
            Planetarium.fetch = new Planetarium { Sun = sun };
            Planetarium.Rotation = QuaternionD.identity;

            scaledCamera = new GameObject("Camera ScaledSpace").AddComponent<Camera>();
            scaledCamera.fieldOfView = 60f;
            scaledCamera.pixelWidth = 1280;
            scaledCamera.pixelHeight = 720;
            MoveCamera(new Vector3(0f, 0f, -400000f));
        }

        private static CelestialBody Body(string name, double radius, Vector3 scaledPosition,
            CelestialBody reference, Vector3d? velocity)
        {
            var body = new GameObject(name).AddComponent<CelestialBody>();
            body.bodyName = name;
            body.Radius = radius;
            body.referenceBody = reference;
            body.orbit = velocity.HasValue ? new Orbit(velocity.Value) : null;
            body.scaledBody = new GameObject(name);
            body.scaledBody.transform.position = scaledPosition;
            body.scaledBody.AddComponent<Renderer>();
            return body;
        }

        // The rotation whose forward is direction and whose up is as near world up as it can be.
        private static Quaternion Facing(Vector3 direction)
        {
            Vector3 f = direction.normalized;
            Vector3 r = Vector3.Cross(new Vector3(0f, 1f, 0f), f).normalized;
            Vector3 u = Vector3.Cross(f, r);

            // The matrix has r, u, f as its columns.
            float trace = r.x + u.y + f.z;
            if (trace > 0f)
            {
                float s = Mathf.Sqrt(trace + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = Mathf.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = Mathf.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            float t = Mathf.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / t, (f.y + u.z) / t, 0.25f * t, (r.y - u.x) / t);
        }
    }
}
