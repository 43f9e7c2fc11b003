/*
 * Draws volumetric nebulae around celestial bodies for one camera by re-recording one command
 * buffer on every pre-render and attaching it to the camera once, after forward transparent
 * geometry. Each frame Build culls the definitions against the view, hides or restores the
 * scaled-body renderers of the target bodies, and for each visible nebula fills a property block.
 * It rebakes that nebula's pair of 3D volumes only when bake-relevant parameters change, renders
 * into shared low-resolution targets and then composites onto the camera target. The
 * low-resolution size follows screen coverage with hysteresis. An exception stops all further
 * drawing and restores hidden renderers, and OnDestroy frees the GPU resources.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace StellarEffects.Nebulae
{
    /// <summary>
    /// Must sit on the same GameObject as a Camera, because Awake takes the camera from there and
    /// the work runs from OnPreRender.
    /// </summary>
    internal class NebulaRenderer : MonoBehaviour
    {
        /// <summary>
        /// Nebulae whose center is within this many scaled radii of the camera are treated as not
        /// visible and are skipped.
        /// </summary>
        private const float MinDistance = 1.5f;
        private const int NoiseSize = 96;
        private const int BakeSize = 96;
        /// <summary>
        /// Screen-size divisors for the low-resolution targets: 2 normally and 3 when a nebula
        /// covers much of the screen.
        /// </summary>
        private const int DivisorNormal = 2;
        private const int DivisorLarge = 3;
        /// <summary>
        /// The hysteresis band for the divisor. Coverage above 0.6 switches to the large divisor
        /// and coverage below 0.4 switches back; values in between keep the current divisor, so the
        /// targets are not rebuilt every frame near one threshold.
        /// </summary>
        private const float LargeCoverageOn = 0.6f;
        private const float LargeCoverageOff = 0.4f;

        /// <summary>
        /// Both public fields must be set before anything draws; OnPreRender returns early while
        /// either is null.
        /// </summary>
        public Shader Shader;
        public List<NebulaDefinition> Definitions;

        private Camera viewCamera;
        private Material material;
        private CommandBuffer commandBuffer;
        private Texture3D noiseTexture;
        private RenderTexture lowColor;
        private RenderTexture lowInfo;
        private RenderTexture lowDepth;
        private int lowWidth;
        private int lowHeight;
        private int lowDivisor = DivisorNormal;
        private bool isAttached;
        /// <summary>
        /// Set after any exception in Build. Nothing here clears it, so drawing stays off for the
        /// rest of the component's life.
        /// </summary>
        private bool hasFailed;
        /// <summary>
        /// Compared against unscaled time, so the status line is written at most once every five
        /// seconds across all nebulae.
        /// </summary>
        private float nextStatusLog;
        /// <summary>
        /// Indexed by the position of a nebula in the visible list and reused across frames. Each
        /// draw in one frame gets its own block while the list only grows.
        /// </summary>
        private readonly List<MaterialPropertyBlock> propertyBlocks = new List<MaterialPropertyBlock>();
        /// <summary>
        /// Keeps each body's renderer list and their prior enabled flags, so hiding can be undone
        /// exactly.
        /// </summary>
        private readonly Dictionary<CelestialBody, HiddenBody> hiddenBodies = new Dictionary<CelestialBody, HiddenBody>();
        /// <summary>
        /// Filled with every body that has a usable target this frame, so bodies that drop out of
        /// hideBodies are restored.
        /// </summary>
        private readonly HashSet<CelestialBody> seenBodies = new HashSet<CelestialBody>();
        private readonly HashSet<CelestialBody> hideBodies = new HashSet<CelestialBody>();
        /// <summary>
        /// One pair of baked volumes per definition, kept until Release or OnDestroy.
        /// </summary>
        private readonly Dictionary<NebulaDefinition, BakeState> bakes = new Dictionary<NebulaDefinition, BakeState>();
        private readonly List<Visible> visibleList = new List<Visible>();
        /// <summary>
        /// The two color attachments for the low-resolution pass: color first, info second.
        /// </summary>
        private readonly RenderTargetIdentifier[] lowTargets = new RenderTargetIdentifier[2];
        /// <summary>
        /// Per-gas shader arrays with a fixed length of five, matching the five-gas loop in Build.
        /// BakeHash reads them, so they must hold the current nebula's values when it runs.
        /// </summary>
        private readonly Vector4[] gasA = new Vector4[5];
        private readonly Vector4[] gasB = new Vector4[5];
        private readonly Vector4[] gasC = new Vector4[5];
        private readonly Vector4[] gasD = new Vector4[5];

        private static readonly int RectId = Shader.PropertyToID("_SE_Rect");
        private static readonly int CenterId = Shader.PropertyToID("_SE_Center");
        private static readonly int NormalId = Shader.PropertyToID("_SE_Normal");
        private static readonly int RayId = Shader.PropertyToID("_SE_Ray");
        private static readonly int OccId = Shader.PropertyToID("_SE_Occ");
        private static readonly int RightId = Shader.PropertyToID("_SE_Right");
        private static readonly int UpId = Shader.PropertyToID("_SE_Up");
        private static readonly int ForwardId = Shader.PropertyToID("_SE_Forward");
        private static readonly int LookId = Shader.PropertyToID("_SE_Look");
        private static readonly int StarId = Shader.PropertyToID("_SE_Star");
        private static readonly int QualityId = Shader.PropertyToID("_SE_Quality");
        private static readonly int ShapeId = Shader.PropertyToID("_SE_Shape");
        private static readonly int EdgeId = Shader.PropertyToID("_SE_Edge");
        private static readonly int BakeId = Shader.PropertyToID("_SE_Bake");
        private static readonly int LowId = Shader.PropertyToID("_SE_Low");
        private static readonly int GasAId = Shader.PropertyToID("_SE_GasA");
        private static readonly int GasBId = Shader.PropertyToID("_SE_GasB");
        private static readonly int GasCId = Shader.PropertyToID("_SE_GasC");
        private static readonly int GasDId = Shader.PropertyToID("_SE_GasD");
        private static readonly int NoiseId = Shader.PropertyToID("_SE_NoiseTex");
        private static readonly int BakeAId = Shader.PropertyToID("_SE_BakeA");
        private static readonly int BakeBId = Shader.PropertyToID("_SE_BakeB");
        private static readonly int LowColId = Shader.PropertyToID("_SE_LowCol");
        private static readonly int LowInfoId = Shader.PropertyToID("_SE_LowInfo");

        /// <summary>
        /// Renderers is non-null only while a body is hidden or about to be hidden. It is cleared
        /// on restore, so the next hide fetches the children again.
        /// </summary>
        private class HiddenBody
        {
            public Renderer[] Renderers;
            public bool[] WasEnabled;
            public bool IsHidden;
        }

        private class BakeState
        {
            public RenderTexture A;
            public RenderTexture B;
            public int Hash;
            public bool HasHash;

            /// <summary>
            /// A released render texture reports IsCreated false. In that case, or when either
            /// volume is missing, Build makes a new pair.
            /// </summary>
            public bool IsReady { get { return A != null && B != null && A.IsCreated() && B.IsCreated(); } }

            /// <summary>
            /// Clearing HasHash forces the next Build that uses this state to re-record the bake.
            /// </summary>
            public void Free()
            {
                if (A != null)
                {
                    A.Release();
                    Destroy(A);
                    A = null;
                }
                if (B != null)
                {
                    B.Release();
                    Destroy(B);
                    B = null;
                }
                HasHash = false;
            }
        }

        private struct Visible
        {
            public NebulaDefinition Nebula;
            public Vector3 ToCenter;
            public Vector4 Rect;
            public float ScaledRadius;
            public float Bound;
            public float Brightness;
        }

        private void Awake()
        {
            viewCamera = GetComponent<Camera>();
        }

        private void OnPreRender()
        {
            // Skips the frame quietly when setup is incomplete or an earlier frame failed.
            if (hasFailed || Definitions == null || Shader == null) return;

            try
            {
                Build();
            }
            catch (Exception ex)
            {
                // Detach removes the buffer and re-enables hidden renderers, so a failure leaves
                // the scene as it was without nebulae.
                hasFailed = true;
                Detach();

                Debug.LogError("[StellarEffects] Nebula rendering failed: " + ex);
            }
        }

        private void Build()
        {
            // The material and noise texture are created lazily on the first frame and reused
            // afterwards. The noise is bound to the material once, not per block.
            if (material == null)
            {
                material = new Material(Shader);
                if (noiseTexture == null) noiseTexture = CreateNoiseTexture();
                material.SetTexture(NoiseId, noiseTexture);
            }
            if (commandBuffer == null) commandBuffer = new CommandBuffer { name = "StellarEffects Nebulae" };
            // The same buffer object stays attached to the camera, so clearing and re-recording it
            // here is enough to change what draws this frame.
            commandBuffer.Clear();

            Transform view = viewCamera.transform;
            // Half-angle tangents of the vertical and horizontal field of view, which map view
            // directions to the -1..1 screen range in ScreenRect.
            float tanY = Mathf.Tan(viewCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float tanX = tanY * viewCamera.aspect;
            // Converts body radii into scaled-space units so they match the scaled-body positions
            // used for distances.
            float inv = (float)ScaledSpace.InverseScaleFactor;

            double now = Time.unscaledTime;
            float coverage = 0f;
            CelestialBody currentBody = FlightGlobals.currentMainBody;
            Vector4 occ = Vector4.zero;
            // The occluder is the current main body's center relative to the camera plus its
            // scaled radius. It stays zero when there is no current body.
            if (currentBody != null && currentBody.scaledBody != null)
            {
                Vector3 occDelta = currentBody.scaledBody.transform.position - view.position;
                occ = new Vector4(occDelta.x, occDelta.y, occDelta.z, (float)currentBody.Radius * inv);
            }

            visibleList.Clear();
            seenBodies.Clear();
            hideBodies.Clear();

            foreach (NebulaDefinition nebula in Definitions)
            {
                CelestialBody body = nebula.Target;
                if (body == null || body.scaledBody == null) continue;
                // Bodies with a disabled or dark nebula still go into seenBodies, so any earlier
                // hide on them is undone below.
                if (!nebula.Draw)
                {
                    seenBodies.Add(body);
                    continue;
                }

                // A nebula with no gases counts as dark even if its brightness is positive.
                float brightness = nebula.Brightness > 0f && nebula.GasCount > 0 ? nebula.Brightness : 0f;
                if (brightness <= 0f)
                {
                    seenBodies.Add(body);
                    continue;
                }

                // A positive nebula radius overrides the body's own radius.
                float scaledRadius = (nebula.Radius > 0f ? nebula.Radius : (float)body.Radius) * inv;
                Vector3 toCenter = body.scaledBody.transform.position - view.position;
                // The bounding radius used for culling, scaled by the shape-dependent extent and
                // by Size.
                float bound = EffectExtent(nebula) * nebula.Size * scaledRadius;
                Vector4 rect = Vector4.zero;
                // Short-circuit order matters: ScreenRect runs only when the camera is farther
                // than 1.5 scaled radii from the center, and otherwise rect stays zero.
                bool visible = toCenter.magnitude > MinDistance * scaledRadius && ScreenRect(toCenter, bound, view, tanX, tanY, out rect);

                seenBodies.Add(body);
                // If several nebulae share a body, any one visible nebula that asks to hide it is
                // enough.
                if (visible && nebula.HideBody) hideBodies.Add(body);
                LogStatus(nebula, toCenter, scaledRadius, visible, now);
                if (!visible) continue;

                // The rect is in -1..1 screen units, so width times height divided by four is the
                // screen fraction. A full-screen rect (-1,-1,1,1) gives 2×2×0.25 = 1.
                float area = (rect.z - rect.x) * (rect.w - rect.y) * 0.25f;
                // The largest single nebula coverage, not the sum, drives the divisor.
                if (area > coverage) coverage = area;

                visibleList.Add(new Visible
                {
                    Nebula = nebula,
                    ToCenter = toCenter,
                    Rect = rect,
                    ScaledRadius = scaledRadius,
                    Bound = bound,
                    Brightness = brightness,
                });
            }

            // Runs after the loop so each body's final hide decision is known.
            foreach (CelestialBody body in seenBodies) SetHidden(body, hideBodies.Contains(body));

            // The low-resolution targets and the camera depth texture are requested only when
            // something will be drawn.
            if (visibleList.Count > 0)
            {
                UpdateDivisor(coverage);
                EnsureLowResolution();
                viewCamera.depthTextureMode |= DepthTextureMode.Depth;
            }

            for (int i = 0; i < visibleList.Count; i++)
            {
                Visible visible = visibleList[i];
                NebulaDefinition nebula = visible.Nebula;
                float size = nebula.Size;
                // Distance from the surface in radii, clamped at zero. A camera 3 radii from the
                // center gives 2.
                float outside = Mathf.Max(visible.ToCenter.magnitude / visible.ScaledRadius - 1f, 0f);
                float steps = StellarQuality.Steps(nebula.Steps, outside, size);
                Vector3 normal = nebula.Normal.normalized;
                // Only the sign of Spin is used, as ±1, for both the normal's w and the rotation
                // direction.
                float spin = nebula.Spin < 0f ? -1f : 1f;
                // The angle is wrapped into 0..2π before the float cast, which keeps precision as
                // time grows. Speed 1 at 100 s gives 2 rad, and spin -1 makes it -2.
                float phase = spin * (float)(nebula.RotationSpeed * 0.02 * now % (Mathf.PI * 2f));

                for (int j = 0; j < 5; j++)
                {
                    // Reads exactly five gases, so Gases needs at least five entries. Per-nebula
                    // values such as Warp and Hollow are repeated in every slot.
                    NebulaGas gas = nebula.Gases[j];
                    gasA[j] = new Vector4(gas.ColorR, gas.ColorG, gas.ColorB, gas.Density);
                    gasB[j] = new Vector4(gas.Emission, gas.Absorption, gas.Scale, gas.Coverage);
                    gasC[j] = new Vector4(gas.Contrast, nebula.Warp, nebula.Extent, nebula.Flatten);
                    gasD[j] = new Vector4(gas.Seed, gas.Phase, gas.Shadow, nebula.Hollow);
                }

                BakeState bake;
                if (!bakes.TryGetValue(nebula, out bake))
                {
                    bake = new BakeState();
                    bakes[nebula] = bake;
                }
                if (!bake.IsReady) CreateBake(bake);

                // The block list grows on demand to match the number of visible nebulae.
                if (propertyBlocks.Count <= i) propertyBlocks.Add(new MaterialPropertyBlock());
                MaterialPropertyBlock block = propertyBlocks[i];
                block.SetVector(RectId, visible.Rect);
                block.SetVector(CenterId, new Vector4(visible.ToCenter.x, visible.ToCenter.y, visible.ToCenter.z, visible.ScaledRadius));
                block.SetVector(NormalId, new Vector4(normal.x, normal.y, normal.z, spin));
                block.SetVector(RayId, new Vector4(tanX, tanY, size, 1f));
                // The current main body is not passed as an occluder for its own nebula.
                block.SetVector(OccId, nebula.Target == currentBody ? Vector4.zero : occ);
                block.SetVector(RightId, view.right);
                block.SetVector(UpId, view.up);
                block.SetVector(ForwardId, view.forward);
                // Time is wrapped at 65536 seconds so the shader's float value stays small.
                block.SetVector(LookId, new Vector4(visible.Brightness, nebula.ColorSaturation, steps, (float)(now % 65536.0)));
                block.SetVector(StarId, new Vector4(nebula.StarTemperature, nebula.StarBrightness, nebula.StarFalloff, phase));
                block.SetVector(QualityId, new Vector4(StellarQuality.NoiseDetail, nebula.GasCount, nebula.Variation, nebula.Seed));
                block.SetVector(ShapeId, new Vector4(nebula.Shape, nebula.ShapeRatio, nebula.ShapeArms, nebula.Irregularity));
                block.SetVector(EdgeId, new Vector4(nebula.EdgeBlur, nebula.Cutoff, 0f, 0f));
                // Size and reciprocal size of the low-resolution targets. At 1920×1080 with
                // divisor 2 this is (960, 540, 1/960, 1/540).
                block.SetVector(LowId, new Vector4(lowWidth, lowHeight, 1f / lowWidth, 1f / lowHeight));
                block.SetVectorArray(GasAId, gasA);
                block.SetVectorArray(GasBId, gasB);
                block.SetVectorArray(GasCId, gasC);
                block.SetVectorArray(GasDId, gasD);
                block.SetTexture(BakeAId, bake.A);
                block.SetTexture(BakeBId, bake.B);
                block.SetTexture(LowColId, lowColor);
                block.SetTexture(LowInfoId, lowInfo);

                // Needs the gas arrays filled above for this nebula. A changed hash, or a fresh
                // bake whose HasHash was cleared, records a rebake before this nebula's draws.
                int hash = BakeHash(nebula);
                if (!bake.HasHash || bake.Hash != hash)
                {
                    RecordBake(bake, block);
                    bake.Hash = hash;
                    bake.HasHash = true;
                }

                // Pass 0 renders the nebula into the low-resolution color and info targets. The
                // targets are cleared first because every visible nebula reuses them.
                commandBuffer.SetRenderTarget(lowTargets, lowDepth);
                commandBuffer.ClearRenderTarget(false, true, Color.clear);
                commandBuffer.DrawProcedural(Matrix4x4.identity, material, 0, MeshTopology.Triangles, 6, 1, block);

                // Pass 1 composites onto the camera target and reads the low-resolution textures
                // bound in the block.
                commandBuffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
                commandBuffer.DrawProcedural(Matrix4x4.identity, material, 1, MeshTopology.Triangles, 6, 1, block);
            }

            // The buffer is attached only once. Later frames only re-record its contents.
            if (!isAttached)
            {
                viewCamera.AddCommandBuffer(CameraEvent.AfterForwardAlpha, commandBuffer);
                isAttached = true;
            }
        }

        /// <summary>
        /// Records one draw per depth slice for each volume: pass 2 writes A and pass 3 writes B.
        /// BakeId carries the slice index and the volume size, so 96 slices give 192 draws.
        /// </summary>
        private void RecordBake(BakeState bake, MaterialPropertyBlock block)
        {
            for (int slice = 0; slice < BakeSize; slice++)
            {
                block.SetVector(BakeId, new Vector4(0f, slice, BakeSize, 0f));
                commandBuffer.SetRenderTarget(bake.A, 0, CubemapFace.Unknown, slice);
                commandBuffer.DrawProcedural(Matrix4x4.identity, material, 2, MeshTopology.Triangles, 6, 1, block);

                commandBuffer.SetRenderTarget(bake.B, 0, CubemapFace.Unknown, slice);
                commandBuffer.DrawProcedural(Matrix4x4.identity, material, 3, MeshTopology.Triangles, 6, 1, block);
            }
        }

        /// <summary>
        /// Frees any old pair first so re-creating after a lost texture does not leak. Free also
        /// clears the hash, so a bake is recorded this frame.
        /// </summary>
        private void CreateBake(BakeState bake)
        {
            bake.Free();
            bake.A = CreateVolume(RenderTextureFormat.ARGBHalf);
            bake.B = CreateVolume(RenderTextureFormat.RGHalf);
        }

        /// <summary>
        /// A BakeSize-cubed 3D render texture with clamped bilinear sampling, created at once so
        /// IsCreated is true on return.
        /// </summary>
        private static RenderTexture CreateVolume(RenderTextureFormat format)
        {
            RenderTexture volume = new RenderTexture(BakeSize, BakeSize, 0, format);
            volume.dimension = TextureDimension.Tex3D;
            volume.volumeDepth = BakeSize;
            volume.wrapMode = TextureWrapMode.Clamp;
            volume.filterMode = FilterMode.Bilinear;
            volume.Create();
            return volume;
        }

        /// <summary>
        /// A BakeSize-cubed? No: a NoiseSize-cubed single-channel float volume of uniform random
        /// values in 0..1 that repeats when sampled. The fixed seed makes the same texture on every
        /// run.
        /// </summary>
        private static Texture3D CreateNoiseTexture()
        {
            Texture3D noise = new Texture3D(NoiseSize, NoiseSize, NoiseSize, TextureFormat.RFloat, false);
            noise.wrapMode = TextureWrapMode.Repeat;
            noise.filterMode = FilterMode.Bilinear;

            System.Random random = new System.Random(1337);
            Color[] pixels = new Color[NoiseSize * NoiseSize * NoiseSize];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color((float)random.NextDouble(), 0f, 0f, 0f);
            }

            noise.SetPixels(pixels);
            // The second argument drops the CPU copy once the data is uploaded.
            noise.Apply(false, true);
            return noise;
        }

        /// <summary>
        /// Covers only the inputs listed here, so changing colors, emission, gas phase or
        /// brightness does not trigger a rebake. The per-nebula values Extent, Flatten and Hollow
        /// are read from gas slot 0, because every slot holds the same values.
        /// </summary>
        private int BakeHash(NebulaDefinition nebula)
        {
            unchecked
            {
                int hash = 17;
                for (int i = 0; i < 5; i++)
                {
                    hash = Mix(hash, gasA[i].w);
                    hash = Mix(hash, gasB[i].y);
                    hash = Mix(hash, gasB[i].z);
                    hash = Mix(hash, gasB[i].w);
                    hash = Mix(hash, gasC[i].x);
                    hash = Mix(hash, gasC[i].y);
                    hash = Mix(hash, gasD[i].x);
                    hash = Mix(hash, gasD[i].z);
                }
                hash = Mix(hash, gasC[0].z);
                hash = Mix(hash, gasC[0].w);
                hash = Mix(hash, gasD[0].w);
                hash = Mix(hash, nebula.Shape);
                hash = Mix(hash, nebula.ShapeRatio);
                hash = Mix(hash, nebula.ShapeArms);
                hash = Mix(hash, nebula.Irregularity);
                hash = Mix(hash, nebula.EdgeBlur);
                hash = Mix(hash, nebula.Cutoff);
                hash = Mix(hash, nebula.GasCount);
                hash = Mix(hash, nebula.Variation);
                hash = Mix(hash, nebula.Seed);
                hash = Mix(hash, StellarQuality.NoiseDetail);
                return hash;
            }
        }

        /// <summary>
        /// The usual multiply-by-31 combine. Overflow wraps because of unchecked.
        /// </summary>
        private static int Mix(int hash, float value) { unchecked { return hash * 31 + value.GetHashCode(); } }

        private void UpdateDivisor(float coverage)
        {
            if (lowDivisor == DivisorNormal && coverage > LargeCoverageOn) lowDivisor = DivisorLarge;
            else if (lowDivisor == DivisorLarge && coverage < LargeCoverageOff) lowDivisor = DivisorNormal;
        }

        private void EnsureLowResolution()
        {
            // Rounds up and never goes below 8 pixels. A 1920×1080 camera with divisor 3 gives
            // 640×360.
            int width = Mathf.Max(8, Mathf.CeilToInt((float)viewCamera.pixelWidth / lowDivisor));
            int height = Mathf.Max(8, Mathf.CeilToInt((float)viewCamera.pixelHeight / lowDivisor));
            // Rebuilds only when a target is missing or lost, or when the size changed through a
            // camera resize or a new divisor.
            if (lowColor != null && lowInfo != null && lowDepth != null && lowColor.IsCreated() && lowInfo.IsCreated() && lowDepth.IsCreated() &&
                lowWidth == width && lowHeight == height) return;

            ReleaseLowResolution();
            lowColor = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf);
            lowColor.filterMode = FilterMode.Point;
            lowColor.wrapMode = TextureWrapMode.Clamp;
            lowColor.Create();
            lowInfo = new RenderTexture(width, height, 0, RenderTextureFormat.RGFloat);
            lowInfo.filterMode = FilterMode.Point;
            lowInfo.wrapMode = TextureWrapMode.Clamp;
            lowInfo.Create();
            // The depth buffer for the low-resolution pass must match the color targets' size.
            lowDepth = new RenderTexture(width, height, 24, RenderTextureFormat.Depth);
            lowDepth.Create();

            lowTargets[0] = lowColor;
            lowTargets[1] = lowInfo;
            lowWidth = width;
            lowHeight = height;
        }

        private void ReleaseLowResolution()
        {
            if (lowColor != null) { lowColor.Release(); Destroy(lowColor); lowColor = null; }
            if (lowInfo != null) { lowInfo.Release(); Destroy(lowInfo); lowInfo = null; }
            if (lowDepth != null) { lowDepth.Release(); Destroy(lowDepth); lowDepth = null; }
        }

        private void LogStatus(NebulaDefinition nebula, Vector3 toCenter, float scaledRadius, bool visible, double time)
        {
            // One shared timer, so only the first nebula reached after each five-second window is
            // logged.
            if (time <= nextStatusLog) return;
            nextStatusLog = (float)time + 5f;

            Debug.Log("[StellarEffects] Nebula " + nebula.Body + ": " + (toCenter.magnitude / scaledRadius).ToString("0.0") +
                " radii away, visible=" + visible);
        }

        /// <summary>
        /// Restores the target body and removes its record, then frees and forgets the nebula's
        /// bake. If Build meets the nebula again, it creates everything anew.
        /// </summary>
        public void Release(NebulaDefinition nebula)
        {
            if (nebula.Target != null)
            {
                SetHidden(nebula.Target, false);
                hiddenBodies.Remove(nebula.Target);
            }
            BakeState bake;
            if (bakes.TryGetValue(nebula, out bake))
            {
                bake.Free();
                bakes.Remove(nebula);
            }
        }

        private void SetHidden(CelestialBody body, bool hide)
        {
            HiddenBody state;
            // A record is created on first sight even when hide is false, so later calls can
            // compare against it.
            if (!hiddenBodies.TryGetValue(body, out state)) { state = new HiddenBody(); hiddenBodies[body] = state; }
            if (hide)
            {
                if (state.Renderers == null)
                {
                    state.Renderers = body.scaledBody.GetComponentsInChildren<Renderer>(true);
                    state.WasEnabled = new bool[state.Renderers.Length];
                }
                // Prior enabled flags are saved only on the change to hidden. Repeated hides in
                // later frames would otherwise save false and lose the original state.
                if (!state.IsHidden)
                {
                    for (int i = 0; i < state.Renderers.Length; i++) if (state.Renderers[i] != null) state.WasEnabled[i] = state.Renderers[i].enabled;
                    state.IsHidden = true;
                }
                // Disables again every frame while hidden, covering renderers that something
                // turned back on.
                for (int i = 0; i < state.Renderers.Length; i++) if (state.Renderers[i] != null) state.Renderers[i].enabled = false;
            }
            else if (state.IsHidden)
            {
                for (int i = 0; i < state.Renderers.Length; i++)
                    if (state.Renderers[i] != null) state.Renderers[i].enabled = state.WasEnabled[i];
                state.IsHidden = false;
                state.Renderers = null;
            }
        }

        /// <summary>
        /// Extent scaled by 1 + Cutoff; shapes 1 and 2 take a larger bound. With Extent 1, Cutoff
        /// 0.2 and ShapeRatio 0.5, max = 1.2 and the result is 0.5 + 1.2×0.5×1.4143 ≈ 1.35. Other
        /// shapes return 1.2.
        /// </summary>
        private static float EffectExtent(NebulaDefinition nebula)
        {
            float max = nebula.Extent * (1f + nebula.Cutoff);
            if (nebula.Shape != 1 && nebula.Shape != 2) return max;

            return nebula.ShapeRatio + max * Mathf.Max(1f - nebula.ShapeRatio, 0.05f) * 1.4143f;
        }

        private static bool ScreenRect(Vector3 toCenter, float radius, Transform view, float tanX, float tanY, out Vector4 screenRect)
        {
            // Defaults to full screen, which is also the result when the camera is inside the
            // bound.
            screenRect = new Vector4(-1f, -1f, 1f, 1f);
            // 1.0201 is 1.01 squared, so any camera within 1% beyond the bound gets the full
            // screen.
            if (toCenter.sqrMagnitude <= radius * radius * 1.0201f) return true;

            float depth = Vector3.Dot(toCenter, view.forward);
            float minX, maxX;
            // Checks each screen axis on its own. If the sphere lies fully outside either axis's
            // half-space in front of the camera, the nebula is culled.
            if (!AxisRange(Vector3.Dot(toCenter, view.right), depth, radius, tanX, out minX, out maxX)) return false;

            float minY, maxY;
            if (!AxisRange(Vector3.Dot(toCenter, view.up), depth, radius, tanY, out minY, out maxY)) return false;

            // Pads 0.02 on every side and clamps to the screen, so edge pixels are not clipped.
            screenRect = new Vector4(
                Mathf.Max(-1f, minX - 0.02f),
                Mathf.Max(-1f, minY - 0.02f),
                Mathf.Min(1f, maxX + 0.02f),
                Mathf.Min(1f, maxY + 0.02f));
            return true;
        }

        private static bool AxisRange(float offset, float depth, float radius, float tanHalfFov, out float start, out float end)
        {
            start = -1f;
            end = 1f;

            // Works in the plane spanned by one screen axis and the view direction. The sphere's
            // angular span there is center ± asin(radius / distance).
            float distance = Mathf.Sqrt(offset * offset + depth * depth);
            if (distance <= radius) return true;

            // Example: offset 0, depth 10, radius 1 and tanHalfFov 1. Then center = 0 and half =
            // asin(0.1) ≈ 0.1002, which gives a range of about -0.1005..0.1005.
            float center = Mathf.Atan2(offset, depth);
            float half = Mathf.Asin(radius / distance);
            float angularStart = center - half;
            float angularEnd = center + half;
            // A span entirely at or beyond ±90 degrees lies behind the camera on this axis.
            if (angularStart >= Mathf.PI * 0.5f || angularEnd <= -Mathf.PI * 0.5f) return false;

            // A side that reaches past 90 degrees keeps its default of -1 or 1, so the range runs
            // to the screen edge.
            if (angularStart > -Mathf.PI * 0.5f) start = Mathf.Max(-1f, Mathf.Tan(angularStart) / tanHalfFov);
            if (angularEnd < Mathf.PI * 0.5f) end = Mathf.Min(1f, Mathf.Tan(angularEnd) / tanHalfFov);
            return start < end;
        }

        private void RestoreBodies()
        {
            foreach (KeyValuePair<CelestialBody, HiddenBody> entry in hiddenBodies)
            {
                HiddenBody state = entry.Value;
                // Entries that are not hidden, or whose renderer list was already dropped, have
                // nothing to restore.
                if (!state.IsHidden || state.Renderers == null) continue;
                for (int i = 0; i < state.Renderers.Length; i++) if (state.Renderers[i] != null) state.Renderers[i].enabled = state.WasEnabled[i];
                state.IsHidden = false;
                state.Renderers = null;
            }
        }

        private void Detach()
        {
            // Removing the buffer needs both the camera and the buffer to exist. The flag is reset
            // either way, so a later Build attaches again.
            if (isAttached && viewCamera != null && commandBuffer != null) viewCamera.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, commandBuffer);
            isAttached = false;
            RestoreBodies();
        }

        /// <summary>
        /// This takes the command buffer off the camera and restores hidden renderers. Bakes and
        /// low-res targets are kept.
        /// </summary>
        private void OnDisable()
        {
            Detach();
        }

        /// <summary>
        /// Detach runs first so the buffer is off the camera before it is released. Then the bakes,
        /// the low-resolution targets, the noise and the material are freed.
        /// </summary>
        private void OnDestroy()
        {
            Detach();
            foreach (KeyValuePair<NebulaDefinition, BakeState> entry in bakes) entry.Value.Free();
            bakes.Clear();
            ReleaseLowResolution();
            if (commandBuffer != null) commandBuffer.Release();
            if (noiseTexture != null) Destroy(noiseTexture);
            if (material != null) Destroy(material);
        }
    }
}
