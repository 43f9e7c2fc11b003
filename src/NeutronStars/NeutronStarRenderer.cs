/*
 * Renders neutron stars on the camera it is attached to by recording a command buffer before each
 * frame, with one six-vertex procedural draw per star that has an effect on and is on screen but
 * not too close. For each star it works out a radius in scaled-space units, an effect extent in
 * star radii, a clip-space rectangle covering that extent and a magnetic axis that turns with
 * time. These reach the shader through a per-draw MaterialPropertyBlock. It can switch off the
 * renderers of a star's body while the star is drawn, saving their earlier states so unhiding,
 * Release and Detach restore them. An exception stops rendering for good and undoes the camera and
 * body changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace StellarEffects.NeutronStars
{
    // Draws the neutron stars from a command buffer on the scaled-space
    // camera, one procedural draw per visible star.
    class NeutronStarRenderer : MonoBehaviour
    {
        /// <summary>
        /// Stars are not drawn while the camera is within 1.5 of their radii.
        /// </summary>
        const float MinDistance = 1.5f;
        /// <summary>
        /// Beams are drawn only when longer than this, and fields only when their extent exceeds
        /// FieldMinShell; both are measured in star radii, the same units as bounds.
        /// </summary>
        const float BeamBase = 1f;
        const float FieldMinShell = 1.5f;

        static readonly int RectId = Shader.PropertyToID("_SE_Rect");
        static readonly int CenterId = Shader.PropertyToID("_SE_Center");
        static readonly int RayId = Shader.PropertyToID("_SE_Ray");
        static readonly int RightId = Shader.PropertyToID("_SE_Right");
        static readonly int UpId = Shader.PropertyToID("_SE_Up");
        static readonly int ForwardId = Shader.PropertyToID("_SE_Forward");
        static readonly int CoreId = Shader.PropertyToID("_SE_Core");
        static readonly int CoreColorId = Shader.PropertyToID("_SE_CoreColor");
        static readonly int MagnetId = Shader.PropertyToID("_SE_Magnet");
        static readonly int MagnetUId = Shader.PropertyToID("_SE_MagnetU");
        static readonly int BeamId = Shader.PropertyToID("_SE_Beam");
        static readonly int BeamBId = Shader.PropertyToID("_SE_BeamB");
        static readonly int BeamColorId = Shader.PropertyToID("_SE_BeamColor");
        static readonly int FieldId = Shader.PropertyToID("_SE_Field");
        static readonly int FieldBId = Shader.PropertyToID("_SE_FieldB");
        static readonly int FieldColorId = Shader.PropertyToID("_SE_FieldColor");

        /// <summary>
        /// Set by the manager right after AddComponent; until both fields are set, OnPreRender does
        /// nothing.
        /// </summary>
        public Shader Shader;
        public List<NeutronStarDefinition> Stars;

        private Camera viewCamera;
        private Material material;
        private CommandBuffer commandBuffer;
        private bool isAttached;
        /// <summary>
        /// Set on the first exception and never cleared, so one failure stops rendering for this
        /// component.
        /// </summary>
        private bool hasFailed;

        /// <summary>
        /// One block per draw slot, reused each frame and grown when more stars are drawn than
        /// before.
        /// </summary>
        private readonly List<MaterialPropertyBlock> propertyBlocks = new List<MaterialPropertyBlock>();
        /// <summary>
        /// Per-star record of body renderers switched off because of HideBody.
        /// </summary>
        private readonly Dictionary<NeutronStarDefinition, HiddenBody> hiddenBodies =
            new Dictionary<NeutronStarDefinition, HiddenBody>();
        /// <summary>
        /// Shared by all stars, so at most one status line is written every five seconds.
        /// </summary>
        private float nextStatusLog;

        private void Awake()
        {
            viewCamera = GetComponent<Camera>();
        }

        /// <summary>
        /// Unity calls OnPreRender on scripts attached to a camera before it renders, so the buffer
        /// is rebuilt each frame with current positions.
        /// </summary>
        private void OnPreRender()
        {
            if (hasFailed || Stars == null || Shader == null)
            {
                return;
            }

            try
            {
                Build();
            }
            catch (System.Exception e)
            {
                hasFailed = true;
                // Detaching removes the buffer from the camera and restores hidden bodies, so the
                // scene looks as it did before the renderer was added.
                Detach();
                Debug.LogError("[StellarEffects] Neutron star rendering failed: " + e);
            }
        }

        private void Build()
        {
            if (material == null)
            {
                material = new Material(Shader);
            }

            if (commandBuffer == null)
            {
                commandBuffer = new CommandBuffer { name = "StellarEffects Neutron Stars" };
            }

            // The buffer is attached only once and reused; clearing it drops the previous frame's
            // draws before new ones are recorded.
            commandBuffer.Clear();

            Transform cam = viewCamera.transform;
            // Tangents of the half field of view; AxisRange divides the tangent of an angle by
            // these to get clip coordinates.
            float tanHalfFov = Mathf.Tan(viewCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float tanX = tanHalfFov * viewCamera.aspect;
            // Converts the game's radius into the scaled-space units used by the camera and
            // scaledBody positions.
            float scale = (float)ScaledSpace.InverseScaleFactor;
            // Unscaled time runs independently of Time.timeScale, so spin and animation keep their
            // speed when that scale changes.
            double time = Time.unscaledTime;

            int drawn = 0;
            foreach (NeutronStarDefinition star in Stars)
            {
                CelestialBody body = star.Target;
                // A star whose body is unresolved or has no scaled body is skipped without
                // touching its hidden state.
                if (body == null || body.scaledBody == null)
                {
                    continue;
                }

                if (!star.Draw)
                {
                    // Turning a star off shows its body again if it had been hidden.
                    SetHidden(star, false);
                    continue;
                }

                // Negative values count as zero, and a beam or field that is too short gets zero
                // brightness, so later code only needs to test brightness.
                float core = star.CoreBrightness > 0f ? star.CoreBrightness : 0f;
                float glare = star.Glare > 0f ? star.Glare : 0f;
                float beamBrightness = star.BeamBrightness > 0f && star.BeamLength > BeamBase
                    ? star.BeamBrightness : 0f;
                float fieldBrightness = star.FieldBrightness > 0f && star.FieldExtent > FieldMinShell
                    ? star.FieldBrightness : 0f;

                // With every effect off there is nothing to draw, and the body is shown again.
                if (core <= 0f && glare <= 0f && beamBrightness <= 0f && fieldBrightness <= 0f)
                {
                    SetHidden(star, false);
                    continue;
                }

                float scaledRadius = (star.Radius > 0f ? star.Radius : (float)body.Radius) * scale;
                // Camera-relative offset of the body in scaled space; it is sent to the shader
                // together with the radius.
                Vector3 toCenter = body.scaledBody.transform.position - cam.position;
                float bounds = EffectBounds(star, glare, beamBrightness, fieldBrightness);
                Vector4 screenRect = Vector4.zero;
                // Bounds are in star radii, so multiplying by scaledRadius gives the screen-rect
                // test radius in scaled units.
                bool visible = toCenter.magnitude > MinDistance * scaledRadius &&
                    ScreenRect(toCenter, bounds * scaledRadius, cam, tanX, tanHalfFov, out screenRect);

                // The body is hidden only while the star is drawn; once the camera comes within
                // 1.5 radii or the effect leaves the screen, the body reappears.
                SetHidden(star, visible && star.HideBody);

                LogStatus(star, toCenter, scaledRadius, visible, time);

                if (!visible)
                {
                    continue;
                }

                // Distance in star radii; distanceFactor is 0 at the surface, so a camera 11 radii
                // away gives 10.
                float distance = toCenter.magnitude / scaledRadius;
                float distanceFactor = Mathf.Max(distance - 1f, 0f);
                float steps = StellarQuality.Steps(star.Steps, distanceFactor, bounds);

                // Rotating the stored Normal by Planetarium.Rotation gives the spin axis in the
                // camera's world frame.
                Vector3 normal = ((Vector3)(Planetarium.Rotation *
                    (Vector3d)star.Normal)).normalized;

                // Builds two unit vectors perpendicular to the spin axis; the helper switches from
                // up to right when the axis is within about 8 degrees of vertical, where the cross
                // product would be close to zero.
                Vector3 other = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.99f ?
                    Vector3.up : Vector3.right).normalized;
                Vector3 third = Vector3.Cross(normal, other);
                float sign = star.Spin < 0f ? -1f : 1f;
                // Phase is the fractional turn times 2π: SpinRate 0.25 at time 3 gives 0.75 of a
                // turn, or 1.5π, and taking the fraction keeps the angle small as time grows. Spin
                // only sets the direction.
                float phase = sign * (float)(star.SpinRate * time % 1d * 2d * Mathf.PI);
                float tilt = star.Tilt * Mathf.Deg2Rad;
                Vector3 tilted = other * Mathf.Cos(phase) + third * Mathf.Sin(phase);
                // The magnetic axis leans Tilt degrees from the spin axis toward the rotating
                // direction, so it sweeps a cone once per turn; magnetU is perpendicular to both,
                // 90 degrees ahead in phase.
                Vector3 magnetAxis = normal * Mathf.Cos(tilt) + tilted * Mathf.Sin(tilt);
                Vector3 magnetU = -other * Mathf.Sin(phase) + third * Mathf.Cos(phase);

                // Blocks are never removed, so after a frame with many stars the extra ones stay
                // allocated but unused.
                if (propertyBlocks.Count <= drawn)
                {
                    propertyBlocks.Add(new MaterialPropertyBlock());
                }

                MaterialPropertyBlock properties = propertyBlocks[drawn];
                properties.SetVector(RectId, screenRect);
                properties.SetVector(CenterId,
                    new Vector4(toCenter.x, toCenter.y, toCenter.z, scaledRadius));
                // bounds is passed in the same star-radius units used for the screen rect.
                properties.SetVector(RayId, new Vector4(tanX, tanHalfFov, bounds, 1f));
                properties.SetVector(RightId, cam.right);
                properties.SetVector(UpId, cam.up);
                properties.SetVector(ForwardId, cam.forward);
                properties.SetVector(CoreId,
                    new Vector4(core, star.PolarCap, glare, star.GlareSize));
                properties.SetVector(CoreColorId,
                    new Vector4(star.CoreColor.x, star.CoreColor.y, star.CoreColor.z,
                        StellarQuality.NoiseDetail));
                properties.SetVector(MagnetId,
                    new Vector4(magnetAxis.x, magnetAxis.y, magnetAxis.z, steps));
                // Time is wrapped at 65536 seconds before the float cast so precision does not
                // keep falling over a long session; near 65536 a float still resolves steps of
                // about 8 ms.
                properties.SetVector(MagnetUId,
                    new Vector4(magnetU.x, magnetU.y, magnetU.z,
                        (float)(time % 65536.0)));
                properties.SetVector(BeamId,
                    new Vector4(beamBrightness, star.BeamLength,
                        star.BeamWidth, star.BeamSpread));
                properties.SetVector(BeamBId,
                    new Vector4(star.Beaming, star.BeamTurbulence, 0f, 0f));
                properties.SetVector(BeamColorId,
                    new Vector4(star.BeamColor.x, star.BeamColor.y, star.BeamColor.z, 0f));
                properties.SetVector(FieldId,
                    new Vector4(fieldBrightness, star.FieldExtent,
                        star.FieldShells, star.FieldWidth));
                properties.SetVector(FieldBId,
                    new Vector4(star.FieldAzimuth, 0f, 0f, 0f));
                properties.SetVector(FieldColorId,
                    new Vector4(star.FieldColor.x, star.FieldColor.y,
                        star.FieldColor.z, 0f));

                // Six vertices and no mesh make two triangles whose positions the shader has to
                // produce; the rect passed under RectId limits them to the star's screen area.
                commandBuffer.DrawProcedural(Matrix4x4.identity, material, 0,
                    MeshTopology.Triangles, 6, 1, properties);

                drawn += 1;
            }

            if (drawn > 0)
            {
                // The depth texture is requested once any star is drawn and is not switched off
                // again here.
                viewCamera.depthTextureMode |= DepthTextureMode.Depth;
            }

            if (!isAttached)
            {
                // Attached once; later frames only refill the same buffer. After Detach,
                // isAttached is false, so the next frame attaches it again.
                viewCamera.AddCommandBuffer(CameraEvent.AfterForwardAlpha, commandBuffer);
                isAttached = true;
            }
        }

        /// <summary>
        /// Largest extent of the enabled effects in star radii, never below 4. A beam of length 10,
        /// width 0.5 and spread 0.1 gives a spread of (0.5 + 0.1 × 10) × 3 = 4.5, plus 10.5, so 15
        /// radii.
        /// </summary>
        private static float EffectBounds(NeutronStarDefinition star, float glare,
            float beamBrightness, float fieldBrightness)
        {
            float bounds = 4f;

            if (glare > 0f)
            {
                bounds = Mathf.Max(bounds, star.GlareSize * 2.5f);
            }

            if (fieldBrightness > 0f)
            {
                bounds = Mathf.Max(bounds, star.FieldExtent * 1.05f);
            }

            if (beamBrightness > 0f)
            {
                float spread = (star.BeamWidth + star.BeamSpread * star.BeamLength) * 3f;
                bounds = Mathf.Max(bounds, star.BeamLength * 1.05f + spread);
            }

            return bounds;
        }

        private void LogStatus(NeutronStarDefinition star, Vector3 toCenter,
            float scaledRadius, bool visible, double time)
        {
            if (time <= nextStatusLog)
            {
                return;
            }

            // Waits five seconds, and whichever star is checked first after that is the one
            // logged.
            nextStatusLog = (float)time + 5f;
            Debug.Log("[StellarEffects] Neutron star " + star.Body + ": " +
                (toCenter.magnitude / scaledRadius).ToString("0.0") + " radii away, visible=" +
                visible);
        }

        // Called when a star is removed from the configuration.
        public void Release(NeutronStarDefinition star)
        {
            // The body is restored before the record is dropped; removing the record first would
            // lose the saved enabled states.
            SetHidden(star, false);
            hiddenBodies.Remove(star);
        }

        private void SetHidden(NeutronStarDefinition star, bool hide)
        {
            HiddenBody record;
            // A record is created even when only unhiding, so every star that reached this method
            // keeps an entry.
            if (!hiddenBodies.TryGetValue(star, out record))
            {
                record = new HiddenBody();
                hiddenBodies[star] = record;
            }

            if (hide)
            {
                // The renderers, including inactive children, are captured on the first hide and
                // kept until the body is unhidden.
                if (record.Renderers == null)
                {
                    record.Renderers = star.Target.scaledBody.GetComponentsInChildren<Renderer>(true);
                    record.WasEnabled = new bool[record.Renderers.Length];
                }

                // Enabled states are saved only on the change to hidden; saving them again later
                // would record the false values this method sets.
                if (!record.IsHidden)
                {
                    for (int r = 0; r < record.Renderers.Length; r++)
                    {
                        if (record.Renderers[r] != null)
                        {
                            record.WasEnabled[r] = record.Renderers[r].enabled;
                        }
                    }

                    record.IsHidden = true;
                }

                // Disabling repeats every frame while hidden, so renderers switched back on
                // elsewhere are turned off again.
                for (int r = 0; r < record.Renderers.Length; r++)
                {
                    if (record.Renderers[r] != null)
                    {
                        record.Renderers[r].enabled = false;
                    }
                }
            }
            else if (record.IsHidden)
            {
                for (int r = 0; r < record.Renderers.Length; r++)
                {
                    if (record.Renderers[r] != null)
                    {
                        // Each renderer gets back the state it had before hiding, so renderers
                        // that were already off stay off.
                        record.Renderers[r].enabled = record.WasEnabled[r];
                    }
                }

                record.IsHidden = false;
                // Dropping the array makes the next hide fetch the body's renderers again,
                // including any added in the meantime.
                record.Renderers = null;
            }
        }

        // Clip space extents of the silhouette. Inside or at the edge of the
        // sphere the whole screen is required; otherwise solve for the angular
        // range that can still overlap the sphere in each axis.
        private static bool ScreenRect(Vector3 toCenter, float radius, Transform view,
            float tanX, float tanY, out Vector4 screenRect)
        {
            // Starts as the full screen, which is what the inside case returns.
            screenRect = new Vector4(-1f, -1f, 1f, 1f);
            // Squared comparison in which 1.0201 is 1.01 squared, so within 1.01 effect radii the
            // whole screen is used.
            if (toCenter.sqrMagnitude <= radius * radius * 1.0201f)
            {
                return true;
            }

            // Depth along the view direction, shared by both axes, each with its own offset.
            float depth = Vector3.Dot(toCenter, view.forward);

            float left, right;
            if (!AxisRange(Vector3.Dot(toCenter, view.right), depth, radius, tanX, out left, out right))
            {
                return false;
            }

            float bottom, top;
            if (!AxisRange(Vector3.Dot(toCenter, view.up), depth, radius, tanY, out bottom, out top))
            {
                return false;
            }

            // Widens the rect by 0.02 in clip space on each side and keeps it within [-1, 1].
            screenRect = new Vector4(
                Mathf.Max(-1f, left - 0.02f), Mathf.Max(-1f, bottom - 0.02f),
                Mathf.Min(1f, right + 0.02f), Mathf.Min(1f, top + 0.02f));
            return true;
        }

        /// <summary>
        /// Projects the sphere onto one screen axis. In the plane of that axis and the view
        /// direction the sphere spans center ± halfAngle, and each edge angle maps to clip space as
        /// tan(angle) / tanHalfFov. Offset 0, depth 10, radius 1 and tanHalfFov 1 give halfAngle
        /// asin(0.1) ≈ 0.1002 and a range of about ±0.1005.
        /// </summary>
        private static bool AxisRange(float offset, float depth, float radius,
            float tanHalfFov, out float start, out float end)
        {
            start = -1f;
            end = 1f;

            float distance = Mathf.Sqrt(offset * offset + depth * depth);
            // A camera inside the sphere's circle in this plane needs the full axis.
            if (distance <= radius)
            {
                return true;
            }

            float center = Mathf.Atan2(offset, depth);
            float halfAngle = Mathf.Asin(radius / distance);
            float lowest = center - halfAngle;
            float highest = center + halfAngle;

            // The whole span lies 90 degrees or more to one side of the view direction, so nothing
            // can show.
            if (lowest >= Mathf.PI * 0.5f || highest <= -Mathf.PI * 0.5f)
            {
                return false;
            }

            // An edge at or beyond 90 degrees keeps its full-screen limit, since tan grows without
            // bound there.
            if (lowest > -Mathf.PI * 0.5f)
            {
                start = Mathf.Max(-1f, Mathf.Tan(lowest) / tanHalfFov);
            }

            if (highest < Mathf.PI * 0.5f)
            {
                end = Mathf.Min(1f, Mathf.Tan(highest) / tanHalfFov);
            }

            // False when the span lies wholly off one side of the screen: with both edges past
            // clip 1, start is above 1 while end is clamped to 1.
            return start < end;
        }

        /// <summary>
        /// Saved state for one star's body: its renderers, whether each was enabled before hiding,
        /// and whether they are currently forced off.
        /// </summary>
        private class HiddenBody
        {
            public Renderer[] Renderers;
            public bool[] WasEnabled;
            public bool IsHidden;
        }

        /// <summary>
        /// Shows every hidden body again but keeps the records, so a later frame can hide them
        /// afresh.
        /// </summary>
        private void RestoreBodies()
        {
            foreach (KeyValuePair<NeutronStarDefinition, HiddenBody> entry in hiddenBodies)
            {
                HiddenBody record = entry.Value;
                if (!record.IsHidden || record.Renderers == null)
                {
                    continue;
                }

                for (int r = 0; r < record.Renderers.Length; r++)
                {
                    if (record.Renderers[r] != null)
                    {
                        record.Renderers[r].enabled = record.WasEnabled[r];
                    }
                }

                record.IsHidden = false;
                record.Renderers = null;
            }
        }

        /// <summary>
        /// Undoes what Build and SetHidden changed on the camera and the bodies; the buffer and the
        /// material are kept for reuse when the component is enabled again.
        /// </summary>
        private void Detach()
        {
            if (isAttached && viewCamera != null && commandBuffer != null)
            {
                viewCamera.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, commandBuffer);
            }

            isAttached = false;
            RestoreBodies();
        }

        /// <summary>
        /// The command buffer comes off the camera and the hidden bodies come back.
        /// </summary>
        private void OnDisable()
        {
            Detach();
        }

        /// <summary>
        /// Frees the command buffer and destroys the material Build created, after Detach has taken
        /// the buffer off the camera.
        /// </summary>
        private void OnDestroy()
        {
            Detach();

            if (commandBuffer != null)
            {
                commandBuffer.Release();
            }

            if (material != null)
            {
                Destroy(material);
            }
        }
    }
}
