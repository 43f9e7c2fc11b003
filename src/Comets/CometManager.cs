/*
 * Loads comet definitions from the game database when flight starts, links each one to a celestial
 * body, and draws its coma and tails on the scaled-space camera with a procedural shader.
 * CometManager is a persistent singleton. Start loads definitions and the shader and disables the
 * manager if no shader is found. Update resolves targets, finds the scaled-space camera and
 * attaches one CometRenderer that shares the manager's comet list. Before each render,
 * CometRenderer rebuilds a command buffer with one draw per visible comet, and it can switch off
 * the body's own renderers while the effect covers it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace StellarEffects.Comets
{
    /// <summary>
    /// Owns comet definitions and their scaled-body renderers.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, true)]
    internal class CometManager : MonoBehaviour
    {
        /// <summary>
        /// Relative to the game root, and read only when the shader is not already known by name.
        /// </summary>
        private const string BundlePath = "GameData/StellarEffects/Shaders/stellareffects.bundle";

        private const string ShaderName = "Hidden/StellarEffects/Comet";

        private const string CameraName = "Camera ScaledSpace";

        /// <summary>
        /// Set in Awake, so it points at the most recently created manager.
        /// </summary>
        public static CometManager Instance { get; private set; }

        public bool ShaderReady => shader != null;

        /// <summary>
        /// Returns the live list, not a copy. The renderer holds the same list, so comets added or
        /// removed here show up in its next build.
        /// </summary>
        public List<CometDefinition> Comets => comets;

        private readonly List<CometDefinition> comets = new List<CometDefinition>();

        private Shader shader;

        private Camera scaledCamera;

        /// <summary>
        /// Keeps at most one definition per body name by returning the existing one. A new
        /// definition has no target yet, and the next Update resolves it.
        /// </summary>
        public CometDefinition Add(string body)
        {
            var existing = comets.Find(c => c.Body == body);
            if (existing != null)
                return existing;

            var comet = CometDefinition.CreateNew(body);
            comets.Add(comet);
            return comet;
        }

        public void Remove(CometDefinition comet)
        {
            comets.Remove(comet);

            // Without a camera no renderer exists, so no body can have been hidden for this comet.
            if (scaledCamera == null)
                return;

            var renderer = scaledCamera.GetComponent<CometRenderer>();
            if (renderer != null)
                renderer.Release(comet);
        }

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            // Together with the run-once addon attribute, this keeps a single manager alive across
            // scene changes.
            DontDestroyOnLoad(gameObject);

            foreach (UrlDir.UrlConfig config in GameDatabase.Instance.GetConfigs(CometDefinition.NodeName))
                comets.Add(CometDefinition.FromNode(config.config, config.parent != null ? config.parent.fullPath : null));

            Debug.Log("[StellarEffects] Loaded " + comets.Count + " comet definition(s).");

            shader = LoadShader();
            if (shader == null)
            {
                // Disabling stops Update, so no renderer is ever attached. The loaded definitions
                // remain available.
                enabled = false;
                return;
            }

            Debug.Log("[StellarEffects] Comet shader loaded, supported=" + shader.isSupported);
        }

        private void Update()
        {
            // Bodies are not available until flight globals are loaded, and nothing is resolved or
            // attached before then.
            if (FlightGlobals.fetch == null || FlightGlobals.Bodies == null || FlightGlobals.Bodies.Count == 0)
                return;

            ResolveTargets();

            // The camera is searched for on each frame until found, then cached. If it is
            // destroyed, Unity's null comparison makes the field null again and the search
            // resumes.
            if (scaledCamera == null)
                FindScaledSpaceCamera();

            if (scaledCamera == null)
                return;

            // This runs every frame but adds a renderer only when the camera has none.
            EnsureRenderer();
        }

        private void ResolveTargets()
        {
            foreach (CometDefinition comet in comets)
            {
                // Missing keeps a failed lookup from being retried, so the warning is logged once
                // per comet and the comet is never drawn.
                if (comet.Target != null || comet.Missing)
                    continue;

                comet.Target = FlightGlobals.Bodies.Find(b => b.bodyName == comet.Body);
                if (comet.Target == null)
                {
                    Debug.LogWarning("[StellarEffects] No body named '" + comet.Body + "', skipping comet.");
                    comet.Missing = true;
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
            if (scaledCamera.GetComponent<CometRenderer>() != null)
                return;

            CometRenderer renderer = scaledCamera.gameObject.AddComponent<CometRenderer>();
            renderer.Shader = shader;
            // The renderer gets the manager's list reference, so both see the same definitions.
            renderer.Comets = comets;
        }

        private static Shader LoadShader()
        {
            // A shader already loaded under this name is used without touching the bundle.
            Shader found = Shader.Find(ShaderName);
            if (found != null)
                return found;

            string path = Path.Combine(KSPUtil.ApplicationRootPath, BundlePath);
            if (!File.Exists(path))
            {
                Debug.LogError("[StellarEffects] Shader bundle not found at " + path);
                return null;
            }

            AssetBundle bundle = AssetBundle.LoadFromFile(path);
            // If the bundle cannot be loaded from the file, the shader is searched for in every
            // bundle already in memory.
            if (bundle == null)
            {
                foreach (AssetBundle loaded in AssetBundle.GetAllLoadedAssetBundles())
                {
                    foreach (Shader asset in loaded.LoadAllAssets<Shader>())
                    {
                        if (asset.name == ShaderName)
                            return asset;
                    }
                }

                Debug.LogError("[StellarEffects] Could not load " + path);
                return null;
            }

            Shader shader = null;

            foreach (Shader asset in bundle.LoadAllAssets<Shader>())
            {
                if (asset.name == ShaderName)
                    shader = asset;
            }

            // Unloading with false releases the bundle's own data but keeps assets already loaded
            // from it, including the shader.
            bundle.Unload(false);

            if (shader == null)
                Debug.LogError("[StellarEffects] " + ShaderName + " is missing from the bundle.");

            return shader;
        }
    }

    /// <summary>
    /// Attaches to the scaled-space camera and draws the procedural renders.
    /// </summary>
    internal class CometRenderer : MonoBehaviour
    {
        public Shader Shader;

        public List<CometDefinition> Comets;

        /// <summary>
        /// Fraction of the dust tail's length, scaled by its curve, added to the effect bounds to
        /// cover the bent tail.
        /// </summary>
        private const float BendReach = 0.25f;

        /// <summary>
        /// Shader property IDs are looked up once and shared by all instances.
        /// </summary>
        private static readonly int RectId = Shader.PropertyToID("_SE_Rect");
        private static readonly int CenterId = Shader.PropertyToID("_SE_Center");
        private static readonly int NormalId = Shader.PropertyToID("_SE_Normal");
        private static readonly int RayId = Shader.PropertyToID("_SE_Ray");
        private static readonly int RightId = Shader.PropertyToID("_SE_Right");
        private static readonly int UpId = Shader.PropertyToID("_SE_Up");
        private static readonly int ForwardId = Shader.PropertyToID("_SE_Forward");
        private static readonly int ComaId = Shader.PropertyToID("_SE_Coma");
        private static readonly int ComaBId = Shader.PropertyToID("_SE_ComaB");
        private static readonly int IonId = Shader.PropertyToID("_SE_Ion");
        private static readonly int IonBId = Shader.PropertyToID("_SE_IonB");
        private static readonly int IonCId = Shader.PropertyToID("_SE_IonC");
        private static readonly int DustId = Shader.PropertyToID("_SE_Dust");
        private static readonly int DustBId = Shader.PropertyToID("_SE_DustB");
        private static readonly int DustCId = Shader.PropertyToID("_SE_DustC");
        private static readonly int BendId = Shader.PropertyToID("_SE_Bend");
        private static readonly int LookId = Shader.PropertyToID("_SE_Look");

        /// <summary>
        /// One block for each draw slot in a frame, indexed by draw order. The list only grows, and
        /// blocks are reused on later frames.
        /// </summary>
        private readonly List<MaterialPropertyBlock> propertyBlocks = new List<MaterialPropertyBlock>();

        private Camera viewCamera;

        private Material material;

        private CommandBuffer commandBuffer;

        private bool isAttached;

        private bool hasFailed;

        /// <summary>
        /// Per comet, the renderers of its body that were switched off and their earlier enabled
        /// states.
        /// </summary>
        private readonly Dictionary<CometDefinition, HiddenBody> hiddenBodies = new Dictionary<CometDefinition, HiddenBody>();

        /// <summary>
        /// Time before which status logging is skipped. It is shared by all comets.
        /// </summary>
        private float nextStatusLog;

        private void Awake()
        {
            viewCamera = GetComponent<Camera>();
        }

        private void OnPreRender()
        {
            if (hasFailed || Comets == null || Shader == null)
                return;

            try
            {
                // The buffer is rebuilt on every frame just before the camera renders, so it
                // always uses the current positions.
                Build();
            }
            catch (Exception error)
            {
                // A failure sets hasFailed permanently, so rendering stays off until the component
                // is recreated, and the detach restores hidden bodies.
                hasFailed = true;
                Detach();
                Debug.LogError("[StellarEffects] Comet rendering failed: " + error);
            }
        }

        private void Build()
        {
            if (material == null)
                material = new Material(Shader);

            if (commandBuffer == null)
            {
                commandBuffer = new CommandBuffer
                {
                    name = "StellarEffects Comets"
                };
            }

            // The buffer object is kept and only its commands are recorded again.
            commandBuffer.Clear();

            Transform view = viewCamera.transform;
            // Half-extents of the view at unit depth. A 60° vertical field of view gives tanY ≈
            // 0.577, and with aspect 1.5, tanX ≈ 0.866.
            float tanY = Mathf.Tan(viewCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float tanX = tanY * viewCamera.aspect;
            float inverseScale = (float)ScaledSpace.InverseScaleFactor;
            double time = Time.unscaledTime;
            int drawn = 0;
            CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;

            foreach (CometDefinition comet in Comets)
            {
                CelestialBody body = comet.Target;
                if (body == null || body.scaledBody == null)
                    continue;

                if (!comet.Draw)
                {
                    SetHidden(comet, false);
                    continue;
                }

                // A tail only counts as drawable when its brightness is positive and its length is
                // greater than its width. Otherwise zero brightness goes to the shader.
                float ion = comet.Ion.Brightness > 0f
                    && comet.Ion.Length > comet.Ion.Width
                    ? comet.Ion.Brightness : 0f;
                float dust = comet.Dust.Brightness > 0f
                    && comet.Dust.Length > comet.Dust.Width
                    ? comet.Dust.Brightness : 0f;
                bool coma = comet.Brightness > 0f && comet.ComaSize > 0f;
                // With nothing to draw, the body is shown again.
                if (!coma && ion <= 0f && dust <= 0f)
                {
                    SetHidden(comet, false);
                    continue;
                }

                // A positive Radius overrides the body's radius. Either value is converted to
                // scaled-space units.
                float scaledRadius = (comet.Radius > 0f ? comet.Radius : (float)body.Radius) * inverseScale;
                Vector3 toCenter = body.scaledBody.transform.position - view.position;

                Vector3 sunDirection = Vector3.zero;
                if (sun != null && sun.scaledBody != null)
                {
                    sunDirection = (sun.scaledBody.transform.position - body.scaledBody.transform.position).normalized;
                }

                Vector3 normal;
                // With AutoDirection, the normal points from the comet's body toward the sun.
                // Otherwise the configured Normal is rotated into world space by the planetarium
                // rotation, and a zero result falls back to up.
                if (comet.AutoDirection && sunDirection.sqrMagnitude > 0.0001f)
                {
                    normal = sunDirection;
                }
                else
                {
                    normal = ((Vector3)(Planetarium.Rotation * (Vector3d)comet.Normal)).normalized;
                }
                if (normal.sqrMagnitude < 0.0001f)
                    normal = Vector3.up;

                // The bend direction is the reverse of the orbital velocity, flattened onto the
                // plane across the normal. If that is too short, it falls back to a vector across
                // the normal and the sun direction, and then to one across the normal and world
                // up.
                Vector3 bend = body.orbit != null
                    ? Vector3.ProjectOnPlane(-(Vector3)body.orbit.GetVel(), normal)
                    : Vector3.zero;
                if (bend.sqrMagnitude < 0.0001f)
                    bend = Vector3.ProjectOnPlane(Vector3.Cross(normal, sunDirection), normal);
                if (bend.sqrMagnitude < 0.0001f)
                    bend = Vector3.Cross(normal, Vector3.up);
                bend.Normalize();

                float bounds = EffectBounds(comet);

                Vector4 screenRect = Vector4.zero;
                // The effect is visible only when the camera is outside 0.99 of the radius and a
                // sphere of bounds × radius reaches into the view. For example, bounds 4 and
                // scaled radius 2 test a sphere of radius 8.
                bool visible = toCenter.magnitude > 0.99f * scaledRadius
                    && ScreenRect(toCenter, bounds * scaledRadius, view, tanX, tanY, out screenRect);

                // A body is hidden only while its effect is visible and HideBody is set. Any other
                // case restores its renderers.
                SetHidden(comet, visible && comet.HideBody);

                LogStatus(comet, toCenter, scaledRadius, visible, time);

                if (!visible)
                    continue;

                // Altitude is measured in body radii above the surface and clamped at zero. At 30
                // units away with radius 10, it is 2.
                float altitude = Mathf.Max(toCenter.magnitude / scaledRadius - 1f, 0f);

                float steps = StellarQuality.Steps(comet.Steps, altitude, bounds);

                if (propertyBlocks.Count <= drawn)
                    propertyBlocks.Add(new MaterialPropertyBlock());

                MaterialPropertyBlock block = propertyBlocks[drawn];

                // Each vector's component order is the layout the shader reads. For example,
                // _SE_Ray.z carries the bounds and _SE_ComaB.z the step count, so any change here
                // must match the shader.
                block.SetVector(RectId, screenRect);
                block.SetVector(CenterId, new Vector4(toCenter.x, toCenter.y, toCenter.z, scaledRadius));
                block.SetVector(NormalId, new Vector4(normal.x, normal.y, normal.z, 1f));
                block.SetVector(RayId, new Vector4(tanX, tanY, bounds, 1f));
                block.SetVector(RightId, view.right);
                block.SetVector(UpId, view.up);
                block.SetVector(ForwardId, view.forward);
                block.SetVector(ComaId, new Vector4(
                    coma ? 1f : 0f, comet.ComaSize, comet.ComaTemperature, 0f));
                block.SetVector(ComaBId, new Vector4(
                    comet.ColorSaturation, comet.Glow, steps, StellarQuality.NoiseDetail));
                block.SetVector(IonId, new Vector4(
                    ion, comet.Ion.Length, comet.Ion.Width, comet.Ion.Spread));
                block.SetVector(IonBId, new Vector4(
                    comet.Ion.Temperature, comet.Ion.ColorSaturation, comet.Ion.Density, comet.Ion.Decay));
                block.SetVector(IonCId, new Vector4(
                    comet.Ion.Striation, comet.Ion.Turbulence, comet.Ion.Seed, 0f));
                block.SetVector(DustId, new Vector4(
                    dust, comet.Dust.Length, comet.Dust.Width, comet.Dust.Spread));
                block.SetVector(DustBId, new Vector4(
                    comet.Dust.Temperature, comet.Dust.ColorSaturation, comet.Dust.Density, comet.Dust.Decay));
                block.SetVector(DustCId, new Vector4(
                    comet.Dust.Curve, comet.Dust.Striation, comet.Dust.Turbulence, comet.Dust.Seed));
                block.SetVector(BendId, bend);
                // Time is wrapped at 65536 seconds so the float sent to the shader keeps its
                // precision.
                block.SetVector(LookId, new Vector4(
                    comet.Brightness, comet.FlowSpeed, 0f, (float)(time % 65536.0)));

                // Six vertices with no mesh bound, so the positions must come from the shader,
                // which receives the screen rectangle in _SE_Rect.
                commandBuffer.DrawProcedural(Matrix4x4.identity, material, 0,
                    MeshTopology.Triangles, 6, 1, block);
                drawn++;
            }

            // The depth texture is requested only on frames where a comet was drawn.
            if (drawn > 0)
                viewCamera.depthTextureMode |= DepthTextureMode.Depth;

            // The buffer is removed before it is added again, so the camera never holds it twice.
            if (isAttached)
                viewCamera.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, commandBuffer);

            viewCamera.AddCommandBuffer(CameraEvent.AfterForwardAlpha, commandBuffer);
            isAttached = true;
        }

        private static float EffectBounds(CometDefinition comet)
        {
            // Bounds are in body radii. The coma takes four times its size, the ion tail takes
            // length + width + spread × length, and dust adds curve × length × BendReach. Dust
            // with length 20, width 2, spread 0.1 and curve 1 gives 20 + 2 + 2 + 5 = 29, and the
            // result is never below 4.
            float bounds = comet.ComaSize * 4f;

            if (comet.Ion.Brightness > 0f)
            {
                bounds = Mathf.Max(bounds, comet.Ion.Length
                    + comet.Ion.Width + comet.Ion.Spread * comet.Ion.Length);
            }

            if (comet.Dust.Brightness > 0f)
            {
                float dust = comet.Dust.Length + comet.Dust.Width + comet.Dust.Spread * comet.Dust.Length;
                dust += comet.Dust.Curve * comet.Dust.Length * BendReach;
                bounds = Mathf.Max(bounds, dust);
            }

            return Mathf.Max(bounds, 4f);
        }

        private void LogStatus(CometDefinition comet,
            Vector3 toCenter, float scaledRadius, bool visible, double time)
        {
            // Because the timer is shared, the first comet checked after each 5 second gap is
            // logged and the rest are skipped.
            if (time <= nextStatusLog)
                return;

            nextStatusLog = (float)time + 5f;
            Debug.Log("[StellarEffects] Comet " + comet.Body
                + ": " + (toCenter.magnitude / scaledRadius).ToString("0.0")
                + " radii away, visible=" + visible);
        }

        /// <summary>
        /// Restore the body's renderers before the comet is destroyed.
        /// </summary>
        public void Release(CometDefinition comet)
        {
            SetHidden(comet, false);
            hiddenBodies.Remove(comet);
        }
        /// <summary>
        /// On the first hide, all child renderers of the scaled body are collected, inactive ones
        /// included, and their enabled flags are saved when the body changes to hidden. They are
        /// switched off on every call, so one re-enabled elsewhere goes off again. Showing restores
        /// the saved flags and drops the array, so the next hide collects again.
        /// </summary>
        private void SetHidden(CometDefinition comet, bool hide)
        {
            if (!hiddenBodies.TryGetValue(comet, out HiddenBody state))
            {
                state = new HiddenBody();
                hiddenBodies[comet] = state;
            }

            if (hide)
            {
                if (state.Renderers == null)
                {
                    state.Renderers = comet.Target.scaledBody.GetComponentsInChildren<Renderer>(true);
                    state.WasEnabled = new bool[state.Renderers.Length];
                }

                if (!state.IsHidden)
                {
                    for (int i = 0; i < state.Renderers.Length; i++)
                    {
                        if (state.Renderers[i] != null)
                            state.WasEnabled[i] = state.Renderers[i].enabled;
                    }

                    state.IsHidden = true;
                }

                for (int i = 0; i < state.Renderers.Length; i++)
                {
                    if (state.Renderers[i] != null)
                        state.Renderers[i].enabled = false;
                }

                return;
            }

            if (!state.IsHidden)
                return;

            for (int i = 0; i < state.Renderers.Length; i++)
            {
                if (state.Renderers[i] != null)
                    state.Renderers[i].enabled = state.WasEnabled[i];
            }

            state.IsHidden = false;
            state.Renderers = null;
        }

        private static bool ScreenRect(Vector3 toCenter, float radius, Transform view,
            float tanX, float tanY, out Vector4 screenRect)
        {
            // The default is the whole screen in normalized coordinates from -1 to 1.
            screenRect = new Vector4(-1f, -1f, 1f, 1f);

            // Inside the sphere, with a 1% margin (1.0201 = 1.01²), the effect can cover any part
            // of the view, so the whole screen is used.
            if (toCenter.sqrMagnitude <= radius * radius * 1.0201f)
                return true;

            float depth = Vector3.Dot(toCenter, view.forward);

            if (!AxisRange(Vector3.Dot(toCenter, view.right), depth, radius, tanX,
                out float left, out float right))
            {
                return false;
            }

            if (!AxisRange(Vector3.Dot(toCenter, view.up), depth, radius, tanY,
                out float bottom, out float top))
            {
                return false;
            }

            // A 0.02 margin is added on each side, clamped to the screen.
            screenRect = new Vector4(
                Mathf.Max(-1f, left - 0.02f),
                Mathf.Max(-1f, bottom - 0.02f),
                Mathf.Min(1f, right + 0.02f),
                Mathf.Min(1f, top + 0.02f));
            return true;
        }

        /// <summary>
        /// Projects a sphere onto one screen axis. The center's angle from forward is widened by
        /// the tangent half-angle asin(radius / distance), and each edge is mapped to normalized
        /// coordinates by tan / tanHalfFov. At depth 10, offset 0 and radius 5, the half-angle is
        /// 30°, and tan 30° ≈ 0.577 against a 0.577 half-field gives the full range -1 to 1.
        /// </summary>
        private static bool AxisRange(float offset, float depth, float radius, float tanHalfFov,
            out float start, out float end)
        {
            start = -1f;
            end = 1f;

            float distance = Mathf.Sqrt(offset * offset + depth * depth);
            if (distance <= radius)
                return true;

            float centerAngle = Mathf.Atan2(offset, depth);
            float halfAngle = Mathf.Asin(radius / distance);
            float minAngle = centerAngle - halfAngle;
            float maxAngle = centerAngle + halfAngle;

            // The sphere lies fully behind the camera on this axis. An edge past ±90° keeps its
            // default of -1 or 1.
            if (minAngle >= Mathf.PI * 0.5f || maxAngle <= -Mathf.PI * 0.5f)
                return false;

            if (minAngle > -Mathf.PI * 0.5f)
                start = Mathf.Max(-1f, Mathf.Tan(minAngle) / tanHalfFov);

            if (maxAngle < Mathf.PI * 0.5f)
                end = Mathf.Min(1f, Mathf.Tan(maxAngle) / tanHalfFov);

            // Both edges clamped to the same side leave an empty range, meaning the sphere is off
            // screen on this axis.
            return start < end;
        }

        /// <summary>
        /// Restores every hidden body, but keeps the entries so later hides reuse them.
        /// </summary>
        private void RestoreBodies()
        {
            foreach (KeyValuePair<CometDefinition, HiddenBody> entry in hiddenBodies)
            {
                HiddenBody state = entry.Value;
                if (!state.IsHidden || state.Renderers == null)
                    continue;

                for (int i = 0; i < state.Renderers.Length; i++)
                {
                    if (state.Renderers[i] != null)
                        state.Renderers[i].enabled = state.WasEnabled[i];
                }

                state.IsHidden = false;
                state.Renderers = null;
            }
        }

        private void Detach()
        {
            if (isAttached && viewCamera != null && commandBuffer != null)
                viewCamera.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, commandBuffer);

            // The flag is cleared even when there was nothing to remove, so the next Build
            // attaches the buffer afresh.
            isAttached = false;

            RestoreBodies();
        }

        private void OnDisable()
        {
            // While the component is disabled, OnPreRender does not run, so the buffer is removed
            // and bodies are shown until Build attaches it again.
            Detach();
        }

        private void OnDestroy()
        {
            Detach();

            // The command buffer and material were created by this component and are released with
            // it.
            if (commandBuffer != null)
                commandBuffer.Release();

            if (material != null)
                Destroy(material);
        }

        private class HiddenBody
        {
            public Renderer[] Renderers;

            /// <summary>
            /// Parallel to Renderers, holding each renderer's enabled flag from before the body was
            /// hidden.
            /// </summary>
            public bool[] WasEnabled;

            public bool IsHidden;
        }
    }
}
