using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace StellarEffects.Quasars
{
    // Draws each quasar as a single procedural quad over its body through a
    // command buffer on the camera, rebuilt every frame after forward alpha.
    // Each quasar's screen rectangle is sized from the farthest reach of its
    // enabled effects. With HideBody the renderers of the stock scaled body are
    // switched off while the quasar is visible and restored when it is not,
    // when it is released, and when the renderer is disabled or detached.
    internal class QuasarRenderer : MonoBehaviour
    {
        private static readonly int RectId = Shader.PropertyToID("_SE_Rect");
        private static readonly int CenterId = Shader.PropertyToID("_SE_Center");
        private static readonly int NormalId = Shader.PropertyToID("_SE_Normal");
        private static readonly int RayId = Shader.PropertyToID("_SE_Ray");
        private static readonly int RightId = Shader.PropertyToID("_SE_Right");
        private static readonly int UpId = Shader.PropertyToID("_SE_Up");
        private static readonly int ForwardId = Shader.PropertyToID("_SE_Forward");
        private static readonly int CoreId = Shader.PropertyToID("_SE_Core");
        private static readonly int CoreBId = Shader.PropertyToID("_SE_CoreB");
        private static readonly int TorusId = Shader.PropertyToID("_SE_Torus");
        private static readonly int TorusBId = Shader.PropertyToID("_SE_TorusB");
        private static readonly int TorusCId = Shader.PropertyToID("_SE_TorusC");
        private static readonly int JetId = Shader.PropertyToID("_SE_Jet");
        private static readonly int JetBId = Shader.PropertyToID("_SE_JetB");
        private static readonly int JetCId = Shader.PropertyToID("_SE_JetC");
        // The quasar is drawn only while the camera is farther than this many
        // body radii from the body centre.
        private const float MinDistance = 1.5f;

        private const float JetBase = MinDistance;

        public Shader Shader;
        public List<QuasarDefinition> Quasars;

        private Camera viewCamera;
        private Material material;
        private CommandBuffer commandBuffer;
        private bool isAttached;
        /// <summary>
        /// Set by the first exception from Build. From then on OnPreRender does nothing for the
        /// life of this component.
        /// </summary>
        private bool hasFailed;
        /// <summary>
        /// One timer is shared by all quasars, so at most one status line is written every five
        /// seconds in total.
        /// </summary>
        private float nextStatusLog;

        /// <summary>
        /// Indexed by draw order within a frame. The list is reused every frame and only grows, up
        /// to the largest number drawn so far.
        /// </summary>
        private readonly List<MaterialPropertyBlock> propertyBlocks = new List<MaterialPropertyBlock>();

        // Per-quasar state of the hidden stock body: its renderers and whether
        // each was enabled before hiding, so they can be restored as they were.
        private readonly Dictionary<QuasarDefinition, HiddenBody> hiddenBodies = new Dictionary<QuasarDefinition, HiddenBody>();

        /// <summary>
        /// While set, Renderers and WasEnabled have equal length. Renderers is null whenever the
        /// body is not hidden, so the next hide collects the children again.
        /// </summary>
        private class HiddenBody
        {
            public Renderer[] Renderers;
            public bool[] WasEnabled;
            public bool IsHidden;
        }

        private void Awake()
        {
            viewCamera = GetComponent<Camera>();
        }

        /// <summary>
        /// Runs before this camera renders each frame, so the buffer is refilled in time. Any
        /// exception stops rendering for good, removes the buffer and restores hidden bodies.
        /// </summary>
        private void OnPreRender()
        {
            if (hasFailed || Quasars == null || Shader == null)
                return;

            try
            {
                Build();
            }
            catch (System.Exception exception)
            {
                hasFailed = true;
                Detach();
                Debug.LogError("[StellarEffects] Quasar rendering failed: " + exception);
            }
        }

        private void Build()
        {
            if (material == null)
                material = new Material(Shader);

            if (commandBuffer == null)
                commandBuffer = new CommandBuffer { name = "StellarEffects Quasars" };

            commandBuffer.Clear();

            Transform view = viewCamera.transform;
            // Half-fov tangents. For example, a 60° vertical fov gives tanY ≈ 0.577, and at 16:9
            // tanX ≈ 1.026.
            float tanY = Mathf.Tan(viewCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float tanX = tanY * viewCamera.aspect;
            // Body radii are in metres. This converts them into the units of the scaled body
            // positions.
            float unitsPerMeter = (float)ScaledSpace.InverseScaleFactor;
            // Unscaled time keeps the animation independent of the game's time scale.
            double now = Time.unscaledTime;

            int drawn = 0;

            foreach (QuasarDefinition quasar in Quasars)
            {
                CelestialBody body = quasar.Target;

                // An unresolved body is skipped without touching its hidden state.
                if (body == null || body.scaledBody == null)
                    continue;

                if (!quasar.Draw)
                {
                    SetHidden(quasar, false);
                    continue;
                }

                // A component whose settings leave it with nothing to draw is
                // switched off by zeroing its brightness or density.
                float core = quasar.CoreSize > 0.0f && quasar.CoreBrightness > 0.0f ? quasar.CoreBrightness : 0.0f;
                float glare = quasar.Glare > 0.0f ? quasar.Glare : 0.0f;
                // The torus needs an outer radius above 0.9 of the inner one. For an inner radius
                // of 2, that means more than 1.8.
                float torusDensity = quasar.TorusDensity > 0.0f && quasar.TorusOuter > quasar.TorusInner * 0.9f ? quasar.TorusDensity : 0.0f;
                float torusGlow = torusDensity > 0.0f && quasar.TorusGlow > 0.0f ? quasar.TorusGlow : 0.0f;
                float jetBrightness = quasar.Jets && quasar.JetBrightness > 0.0f && quasar.JetLength > JetBase && quasar.JetWidth > 0.0f ? quasar.JetBrightness : 0.0f;

                if (core <= 0.0f && glare <= 0.0f && torusDensity <= 0.0f && jetBrightness <= 0.0f)
                {
                    // Nothing to draw, so the body must not stay hidden.
                    SetHidden(quasar, false);
                    continue;
                }

                // A positive Radius replaces the body radius, in the same units, before
                // conversion.
                float radius = (quasar.Radius > 0.0f ? quasar.Radius : (float)body.Radius) * unitsPerMeter;
                Vector3 toCenter = body.scaledBody.transform.position - view.position;
                float reachRadii = EffectBounds(quasar, core, glare, torusDensity, jetBrightness);
                Vector4 screenRect = Vector4.zero;

                // Within MinDistance radii ScreenRect is not called and screenRect stays zero. The
                // quasar is then skipped.
                bool visible = toCenter.magnitude > MinDistance * radius
                    && ScreenRect(toCenter, reachRadii * radius, view, tanX, tanY, out screenRect);

                // Hiding follows visibility every frame, so the body reappears whenever the quasar
                // stops being drawn.
                SetHidden(quasar, visible && quasar.HideBody);
                LogStatus(quasar, toCenter, radius, visible, now);

                if (!visible)
                    continue;

                // Camera height above the surface in radii, never negative. For example, 3 radii
                // from the centre gives 2.
                float distance = Mathf.Max(toCenter.magnitude / radius - 1.0f, 0.0f);
                float steps = StellarQuality.Steps(quasar.Steps, distance, reachRadii);

                // Rotated by the planetarium rotation so the axis follows the current world frame.
                Vector3 axis = ((Vector3)(Planetarium.Rotation * quasar.Normal)).normalized;
                // Only the sign of Spin is used here, and zero counts as positive.
                float spin = quasar.Spin < 0.0f ? -1.0f : 1.0f;
                // The angle is wrapped by 2π to keep float precision. For example, RotationSpeed 1
                // at 100 s gives 10 mod 6.283 ≈ 3.72.
                float turbulenceTime = torusDensity > 0.0f
                    ? spin * (float)(quasar.RotationSpeed * 0.1 * now % (Mathf.PI * 2.0f))
                    : 0.0f;

                // Each drawn quasar uses its own property block.
                if (propertyBlocks.Count <= drawn)
                    propertyBlocks.Add(new MaterialPropertyBlock());

                MaterialPropertyBlock properties = propertyBlocks[drawn];
                properties.SetVector(RectId, screenRect);
                properties.SetVector(CenterId, new Vector4(toCenter.x, toCenter.y, toCenter.z, radius));
                properties.SetVector(NormalId, new Vector4(axis.x, axis.y, axis.z, spin));
                properties.SetVector(RayId, new Vector4(tanX, tanY, reachRadii, 1.0f));
                properties.SetVector(RightId, view.right);
                properties.SetVector(UpId, view.up);
                properties.SetVector(ForwardId, view.forward);
                properties.SetVector(CoreId, new Vector4(core, quasar.CoreSize, quasar.CoreTemperature, glare));
                // Time is wrapped at 65536 s for the same precision reason.
                properties.SetVector(CoreBId, new Vector4(quasar.GlareSize, quasar.ColorSaturation, steps, (float)(now % 65536.0)));
                properties.SetVector(TorusId, new Vector4(quasar.TorusInner, quasar.TorusOuter, quasar.TorusThickness, torusDensity));
                properties.SetVector(TorusBId, new Vector4(quasar.TorusTemperature, torusGlow, quasar.TorusClumpiness, turbulenceTime));
                properties.SetVector(TorusCId, new Vector4(quasar.TorusTurbulence, 0.0f, 0.0f, 0.0f));
                properties.SetVector(JetId, new Vector4(jetBrightness, quasar.JetLength, quasar.JetWidth, quasar.JetTemperature));
                properties.SetVector(JetBId, new Vector4(quasar.JetSpeed, 0.0f, quasar.JetSpread, quasar.JetTwist));
                properties.SetVector(JetCId, new Vector4(quasar.JetPlumeStart, quasar.JetPlumeWidth, quasar.JetPlumeBoost, StellarQuality.NoiseDetail));

                // No mesh is bound, so the shader itself produces the six vertices, the two
                // triangles of the quad.
                commandBuffer.DrawProcedural(Matrix4x4.identity, material, 0, MeshTopology.Triangles, 6, 1, properties);
                drawn++;
            }

            // The depth texture is requested only once something is drawn; the
            // command buffer itself stays attached and is refilled every frame.
            if (drawn > 0)
                viewCamera.depthTextureMode |= DepthTextureMode.Depth;

            // Attached once, and it stays on the camera until Detach.
            if (!isAttached)
            {
                viewCamera.AddCommandBuffer(CameraEvent.AfterForwardAlpha, commandBuffer);
                isAttached = true;
            }
        }

        // The farthest any enabled effect reaches from the core, in body radii.
        private static float EffectBounds(QuasarDefinition quasar, float coreBrightness, float glare, float torusDensity, float jetBrightness)
        {
            // Examples: CoreSize 1 gives 4. TorusOuter 10 with thickness 0.5 gives 10·√2.7·1.05 ≈
            // 17.3. Jets with length 50, width 1, spread 0.1 and plume width 0.2 give 52.5 + (18 +
            // 10)·2.2 = 114.1.
            float bound = 0.0f;

            if (coreBrightness > 0.0f)
                bound = Mathf.Max(quasar.CoreSize * 4.0f, 4.0f);

            if (torusDensity > 0.0f)
            {
                float extent = quasar.TorusOuter * Mathf.Sqrt(1.0f + 6.8f * quasar.TorusThickness * quasar.TorusThickness);
                bound = Mathf.Max(bound, extent * 1.05f);
            }

            if (glare > 0.0f)
                bound = Mathf.Max(bound, quasar.GlareSize * 2.5f);

            if (jetBrightness > 0.0f)
            {
                float diameter = quasar.JetWidth + quasar.JetSpread * quasar.JetLength;
                float sweep = (diameter * 3.0f + quasar.JetLength * quasar.JetPlumeWidth) * 2.2f;

                bound = Mathf.Max(bound, quasar.JetLength * 1.05f + sweep);
            }

            return bound;
        }

        private void LogStatus(QuasarDefinition quasar, Vector3 toCenter, float scaledRadius, bool visible, double time)
        {
            if (time <= nextStatusLog)
                return;

            nextStatusLog = (float)time + 5.0f;
            Debug.Log("[StellarEffects] Quasar " + quasar.Body + ": " + (toCenter.magnitude / scaledRadius).ToString("0.0") + " radii away, visible=" + visible);
        }

        /// <summary>
        /// Call this when a quasar is removed. Its body is shown again and its saved state is
        /// dropped.
        /// </summary>
        public void Release(QuasarDefinition quasar)
        {
            SetHidden(quasar, false);
            hiddenBodies.Remove(quasar);
        }

        // Switches the stock body's renderers off, saving their enabled state
        // the first time, or restores that state when the body is shown again.
        private void SetHidden(QuasarDefinition quasar, bool hide)
        {
            HiddenBody state;

            // The state is created on the first call, even when only showing, so later calls
            // always find it.
            if (!hiddenBodies.TryGetValue(quasar, out state))
            {
                state = new HiddenBody();
                hiddenBodies[quasar] = state;
            }

            if (hide)
            {
                if (state.Renderers == null)
                {
                    // Child renderers, including inactive ones, are collected on the first hide
                    // after each restore.
                    state.Renderers = quasar.Target.scaledBody.GetComponentsInChildren<Renderer>(true);
                    state.WasEnabled = new bool[state.Renderers.Length];
                }

                // Enabled states are saved only on the switch to hidden. Otherwise the second
                // frame would save the false values set by the first.
                if (!state.IsHidden)
                {
                    for (int i = 0; i < state.Renderers.Length; i++)
                    {
                        // Destroyed renderers compare equal to null in Unity and are skipped.
                        if (state.Renderers[i] != null)
                            state.WasEnabled[i] = state.Renderers[i].enabled;
                    }

                    state.IsHidden = true;
                }

                // Repeated every frame while hidden, so a renderer switched on again in the
                // meantime goes off again.
                for (int i = 0; i < state.Renderers.Length; i++)
                {
                    if (state.Renderers[i] != null)
                        state.Renderers[i].enabled = false;
                }
            }
            else if (state.IsHidden)
            {
                for (int i = 0; i < state.Renderers.Length; i++)
                {
                    if (state.Renderers[i] != null)
                        state.Renderers[i].enabled = state.WasEnabled[i];
                }

                state.IsHidden = false;
                state.Renderers = null;
            }
        }

        // The screen rectangle, in normalized device coordinates, covered by a
        // sphere of the given radius around the centre, clipped to the screen
        // with a small margin. A camera inside the sphere gets the whole screen;
        // a sphere entirely outside the view on either axis returns false.
        private static bool ScreenRect(Vector3 toCenter, float radius, Transform view, float tanX, float tanY, out Vector4 screenRect)
        {
            screenRect = new Vector4(-1.0f, -1.0f, 1.0f, 1.0f);

            // 1.0201 is 1.01 squared. A camera up to 1% outside the sphere is treated as inside
            // and gets the full screen.
            if (toCenter.sqrMagnitude <= radius * radius * 1.0201f)
                return true;

            if (!AxisRange(Vector3.Dot(toCenter, view.right), Vector3.Dot(toCenter, view.forward), radius, tanX, out float left, out float right))
                return false;

            if (!AxisRange(Vector3.Dot(toCenter, view.up), Vector3.Dot(toCenter, view.forward), radius, tanY, out float bottom, out float top))
                return false;

            // Adds a 0.02 margin in normalized device coordinates on each side, clamped to the
            // screen.
            screenRect = new Vector4(
                Mathf.Max(-1.0f, left - 0.02f),
                Mathf.Max(-1.0f, bottom - 0.02f),
                Mathf.Min(1.0f, right + 0.02f),
                Mathf.Min(1.0f, top + 0.02f));
            return true;
        }

        // The range a sphere subtends along one screen axis, in units of the
        // half-fov tangent. The offset is the displacement along the axis and
        // the depth the distance ahead of the camera, so the direction of the
        // centre is atan2(offset, depth) and the angular half-width of the
        // silhouette asin of radius over distance.
        private static bool AxisRange(float offset, float depth, float radius, float tanHalfFov, out float start, out float end)
        {
            start = -1.0f;
            end = 1.0f;
            float distance = Mathf.Sqrt(offset * offset + depth * depth);

            // The camera is inside the sphere along this axis, so it covers
            // the whole axis.
            if (distance <= radius)
                return true;

            // Example: offset 0, depth 10, radius 1 and tanHalfFov 0.577 give half ≈ 0.1002 rad
            // and a range of about ±0.174.
            float direction = Mathf.Atan2(offset, depth);
            float half = Mathf.Asin(radius / distance);
            float low = direction - half;
            float high = direction + half;

            // The whole angular range lies behind the camera.
            if (low >= Mathf.PI * 0.5f || high <= -Mathf.PI * 0.5f)
                return false;

            // An edge at or past 90° stays at the screen edge, because its tangent would be
            // infinite or change sign.
            if (low > -Mathf.PI * 0.5f)
                start = Mathf.Max(-1.0f, Mathf.Tan(low) / tanHalfFov);

            if (high < Mathf.PI * 0.5f)
                end = Mathf.Min(1.0f, Mathf.Tan(high) / tanHalfFov);

            // False when the clamped range is empty, that is, when the sphere lies wholly off one
            // side of the screen.
            return start < end;
        }

        private void RestoreBodies()
        {
            // Every hidden body is shown again as it was before hiding.
            foreach (KeyValuePair<QuasarDefinition, HiddenBody> entry in hiddenBodies)
            {
                HiddenBody state = entry.Value;

                if (state.IsHidden && state.Renderers != null)
                {
                    for (int i = 0; i < state.Renderers.Length; i++)
                    {
                        if (state.Renderers[i] != null)
                            state.Renderers[i].enabled = state.WasEnabled[i];
                    }

                    state.IsHidden = false;
                    state.Renderers = null;
                }
            }
        }

        private void Detach()
        {
            // Also reached after a failure. hasFailed then keeps Build from attaching the buffer
            // again.
            if (isAttached && viewCamera != null && commandBuffer != null)
                viewCamera.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, commandBuffer);

            isAttached = false;
            RestoreBodies();
        }

        private void OnDisable()
        {
            // Bodies are restored and the buffer comes off the camera.
            Detach();
        }

        private void OnDestroy()
        {
            Detach();

            if (commandBuffer != null)
                commandBuffer.Release();

            if (material != null)
                Destroy(material);
        }
    }
}
