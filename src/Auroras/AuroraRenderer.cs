/*
 * Rebuilds one command buffer in OnPreRender of the camera it sits on, and attaches it once at
 * AfterForwardAlpha. Build handles each definition that has a target, has Draw set and has a
 * positive brightness. It requires the camera to be outside the body and the layer's bounding
 * sphere to reach the screen. It then fills a reused property block with the screen rectangle,
 * step count and settings, and records a six-vertex procedural draw. ScreenRect and AxisRange turn
 * the sphere into clip-space extents one axis at a time. Failures and OnDisable detach the buffer;
 * OnDestroy also releases it and destroys the material.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace StellarEffects.Auroras
{
    // Draws the auroras from a command buffer on the scaled-space camera,
    // one procedural draw per visible aurora. An aurora hides nothing.
    class AuroraRenderer : MonoBehaviour
    {
        /// <summary>
        /// MinDistance is in body radii: the camera must be outside the body. BoundsMargin widens
        /// the layer's outer sphere a little.
        /// </summary>
        const float MinDistance = 1.0f;
        const float BoundsMargin = 1.02f;

        /// <summary>
        /// The IDs are looked up once for the type. The names have to match the shader's properties
        /// for the values to reach it.
        /// </summary>
        static readonly int RectId = Shader.PropertyToID("_SE_Rect");
        static readonly int CenterId = Shader.PropertyToID("_SE_Center");
        static readonly int NormalId = Shader.PropertyToID("_SE_Normal");
        static readonly int RayId = Shader.PropertyToID("_SE_Ray");
        static readonly int RightId = Shader.PropertyToID("_SE_Right");
        static readonly int UpId = Shader.PropertyToID("_SE_Up");
        static readonly int ForwardId = Shader.PropertyToID("_SE_Forward");
        static readonly int OvalId = Shader.PropertyToID("_SE_Oval");
        static readonly int LayerId = Shader.PropertyToID("_SE_Layer");
        static readonly int RaysId = Shader.PropertyToID("_SE_Rays");
        static readonly int MotionId = Shader.PropertyToID("_SE_Motion");
        static readonly int LowColorId = Shader.PropertyToID("_SE_LowColor");
        static readonly int HighColorId = Shader.PropertyToID("_SE_HighColor");
        static readonly int BaseColorId = Shader.PropertyToID("_SE_BaseColor");

        /// <summary>
        /// AuroraManager sets both fields after AddComponent. Auroras is the manager's own list and
        /// is read every frame, not copied.
        /// </summary>
        public Shader Shader;
        public List<AuroraDefinition> Auroras;

        private Camera viewCamera;
        private Material material;
        private CommandBuffer commandBuffer;
        /// <summary>
        /// Records whether the buffer is on the camera, so it is added once and removed only after
        /// being added.
        /// </summary>
        private bool isAttached;
        /// <summary>
        /// Once set, OnPreRender does nothing for the rest of this component's life; nothing clears
        /// the flag.
        /// </summary>
        private bool hasFailed;

        /// <summary>
        /// One block per drawn aurora, indexed by draw order and kept across frames. The list only
        /// grows.
        /// </summary>
        private readonly List<MaterialPropertyBlock> propertyBlocks = new List<MaterialPropertyBlock>();
        /// <summary>
        /// Unscaled time after which LogStatus may log again.
        /// </summary>
        private float nextStatusLog;

        private void Awake()
        {
            // AuroraManager adds this component to the scaled camera's object, so this finds that
            // camera.
            viewCamera = GetComponent<Camera>();
        }

        private void OnPreRender()
        {
            if (hasFailed || Auroras == null || Shader == null)
            {
                return;
            }

            // Any exception turns rendering off for good: the buffer is removed, rather than
            // failing again every frame.
            try
            {
                Build();
            }
            catch (System.Exception e)
            {
                hasFailed = true;
                Detach();
                Debug.LogError("[StellarEffects] Aurora rendering failed: " + e);
            }
        }

        private void Build()
        {
            // The material and buffer are created on the first frame and then reused.
            if (material == null)
            {
                material = new Material(Shader);
            }

            if (commandBuffer == null)
            {
                commandBuffer = new CommandBuffer { name = "StellarEffects Auroras" };
            }

            // Clearing keeps the same buffer, so it stays attached while its commands are recorded
            // again.
            commandBuffer.Clear();

            Transform cam = viewCamera.transform;
            // For example, a 60° vertical field of view gives tan 30° ≈ 0.577, and a 16:9 aspect
            // makes tanX ≈ 1.026. Dividing a view angle's tangent by these gives clip coordinates
            // in -1..1.
            float tanHalfFov = Mathf.Tan(viewCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float tanX = tanHalfFov * viewCamera.aspect;
            // Multiplying by this factor puts the radius in the same units as the camera and
            // scaledBody positions.
            float scale = (float)ScaledSpace.InverseScaleFactor;
            // Unscaled time is not affected by Time.timeScale.
            double time = Time.unscaledTime;

            // Counts the draws recorded this frame and indexes propertyBlocks.
            int drawn = 0;
            foreach (AuroraDefinition aurora in Auroras)
            {
                CelestialBody body = aurora.Target;
                if (body == null || body.scaledBody == null)
                {
                    continue;
                }

                if (!aurora.Draw || aurora.Brightness <= 0f)
                {
                    continue;
                }

                // The config Radius overrides body.Radius when positive; either value is
                // multiplied by the scale.
                float radius = (aurora.Radius > 0f ? aurora.Radius : (float)body.Radius) * scale;
                Vector3 toCenter = body.scaledBody.transform.position - cam.position;
                // In body radii: the top of the layer, e.g. altitude 0.015 and height 0.04 give
                // 1.055 × 1.02 ≈ 1.076.
                float bounds = (1f + aurora.Altitude + aurora.Height) * BoundsMargin;
                Vector4 screenRect = Vector4.zero;
                // The camera must be more than MinDistance radii from the centre before the screen
                // test runs. Otherwise && skips ScreenRect and the aurora is passed over.
                bool visible = toCenter.magnitude > MinDistance * radius &&
                    ScreenRect(toCenter, bounds * radius, cam, tanX, tanHalfFov, out screenRect);

                // Called for every aurora that gets this far, visible or not.
                LogStatus(aurora, toCenter, radius, visible, time);

                if (!visible)
                {
                    continue;
                }

                // Distance above the surface in body radii drives the step count.
                float surfaceDistance = Mathf.Max(toCenter.magnitude / radius - 1f, 0f);
                // The result is sent to the shader as the third component of _SE_Layer.
                float steps = StellarQuality.Steps(aurora.Steps, surfaceDistance, bounds);

                // The oval is centred on this axis, turned with the planetarium.
                Vector3 normal = ((Vector3)(Planetarium.Rotation *
                    (Vector3d)aurora.Normal)).normalized;

                // Indexing by drawn gives each draw in a frame its own block; a new one is added
                // only when none exists yet for that index.
                if (propertyBlocks.Count <= drawn)
                {
                    propertyBlocks.Add(new MaterialPropertyBlock());
                }

                MaterialPropertyBlock properties = propertyBlocks[drawn];
                properties.SetVector(RectId, screenRect);
                properties.SetVector(CenterId,
                    new Vector4(toCenter.x, toCenter.y, toCenter.z, radius));
                properties.SetVector(NormalId, new Vector4(normal.x, normal.y, normal.z, 1f));
                // The same tangents are used for screenRect, plus the bounds in body radii.
                properties.SetVector(RayId, new Vector4(tanX, tanHalfFov, bounds, 1f));
                properties.SetVector(RightId, cam.right);
                properties.SetVector(UpId, cam.up);
                properties.SetVector(ForwardId, cam.forward);
                // Latitude, width and wobble in degrees, then the brightness.
                properties.SetVector(OvalId,
                    new Vector4(aurora.Latitude, aurora.Width, aurora.Wobble, aurora.Brightness));
                // Altitude and height in body radii, then the step count and noise detail.
                properties.SetVector(LayerId,
                    new Vector4(aurora.Altitude, aurora.Height, steps, StellarQuality.NoiseDetail));
                properties.SetVector(RaysId,
                    new Vector4(aurora.RayDrop, aurora.RayScale, aurora.RayContrast, 0f));
                // Time wraps every 65536 s so the float keeps its fractional precision.
                properties.SetVector(MotionId,
                    new Vector4(aurora.FlowSpeed, aurora.Pulse, aurora.Seed, (float)(time % 65536.0)));
                properties.SetVector(LowColorId,
                    new Vector4(aurora.LowColor.x, aurora.LowColor.y, aurora.LowColor.z, 0f));
                properties.SetVector(HighColorId,
                    new Vector4(aurora.HighColor.x, aurora.HighColor.y, aurora.HighColor.z, 0f));
                properties.SetVector(BaseColorId,
                    new Vector4(aurora.BaseColor.x, aurora.BaseColor.y, aurora.BaseColor.z, 0f));

                // Records pass 0 with six vertices and one instance, without a mesh.
                commandBuffer.DrawProcedural(Matrix4x4.identity, material, 0,
                    MeshTopology.Triangles, 6, 1, properties);

                drawn += 1;
            }

            if (drawn > 0)
            {
                // The depth texture is requested once something is drawn; this code never clears
                // the flag.
                viewCamera.depthTextureMode |= DepthTextureMode.Depth;
            }

            if (!isAttached)
            {
                // Attached on the first Build that completes. Later frames only refill the buffer.
                viewCamera.AddCommandBuffer(CameraEvent.AfterForwardAlpha, commandBuffer);
                isAttached = true;
            }
        }

        private void LogStatus(AuroraDefinition aurora, Vector3 toCenter,
            float scaledRadius, bool visible, double time)
        {
            // At most one line every 5 seconds across all auroras, so only the first aurora
            // reached after each interval is logged.
            if (time <= nextStatusLog)
            {
                return;
            }

            nextStatusLog = (float)time + 5f;
            // The distance is printed in radii with one decimal; for example, 3.24 prints as 3.2.
            Debug.Log("[StellarEffects] Aurora " + aurora.Body + ": " +
                (toCenter.magnitude / scaledRadius).ToString("0.0") + " radii away, visible=" +
                visible);
        }

        // Clip space extents of the silhouette. Inside or at the edge of the
        // sphere the whole screen is required; otherwise solve for the angular
        // range that can still overlap the sphere in each axis.
        private static bool ScreenRect(Vector3 toCenter, float radius, Transform view,
            float tanX, float tanY, out Vector4 screenRect)
        {
            // This full-screen rectangle is what the inside case returns.
            screenRect = new Vector4(-1f, -1f, 1f, 1f);
            // 1.0201 is 1.01 squared, so within 1% beyond the bounding radius the whole screen is
            // used.
            if (toCenter.sqrMagnitude <= radius * radius * 1.0201f)
            {
                return true;
            }

            // Distance along the view direction; it is negative when the centre is behind the
            // camera.
            float depth = Vector3.Dot(toCenter, view.forward);

            float left, right;
            // The horizontal axis uses right and tanX, and the vertical axis uses up and tanY. If
            // either axis misses the view, the sphere is off screen.
            if (!AxisRange(Vector3.Dot(toCenter, view.right), depth, radius, tanX, out left, out right))
            {
                return false;
            }

            float bottom, top;
            if (!AxisRange(Vector3.Dot(toCenter, view.up), depth, radius, tanY, out bottom, out top))
            {
                return false;
            }

            // Each edge is widened by 0.02 in clip units and kept within -1..1.
            screenRect = new Vector4(
                Mathf.Max(-1f, left - 0.02f), Mathf.Max(-1f, bottom - 0.02f),
                Mathf.Min(1f, right + 0.02f), Mathf.Min(1f, top + 0.02f));
            return true;
        }

        /// <summary>
        /// Works in the plane of one screen axis and the view direction. The centre lies at
        /// atan2(offset, depth) from forward, and the sphere spans ±asin(radius/distance) around
        /// it. An edge inside ±90° maps to tan(angle)/tanHalfFov; an edge at or past 90° keeps -1
        /// or 1. Example: offset 0, depth 10, radius 2 and tanHalfFov 0.577 give a half angle of
        /// about 11.5°. tan 11.5° ≈ 0.204, and 0.204/0.577 ≈ 0.354, so the range is -0.354..0.354.
        /// </summary>
        private static bool AxisRange(float offset, float depth, float radius,
            float tanHalfFov, out float start, out float end)
        {
            start = -1f;
            end = 1f;

            float distance = Mathf.Sqrt(offset * offset + depth * depth);
            // When the point is inside the circle in this plane, any angle can overlap it, so the
            // full range is returned.
            if (distance <= radius)
            {
                return true;
            }

            float center = Mathf.Atan2(offset, depth);
            float halfAngle = Mathf.Asin(radius / distance);
            float lowest = center - halfAngle;
            float highest = center + halfAngle;

            // The whole span lies at or past 90° from forward on one side, which puts it behind
            // the camera for this axis.
            if (lowest >= Mathf.PI * 0.5f || highest <= -Mathf.PI * 0.5f)
            {
                return false;
            }

            if (lowest > -Mathf.PI * 0.5f)
            {
                start = Mathf.Max(-1f, Mathf.Tan(lowest) / tanHalfFov);
            }

            if (highest < Mathf.PI * 0.5f)
            {
                end = Mathf.Min(1f, Mathf.Tan(highest) / tanHalfFov);
            }

            // False when clamping leaves an empty or inverted range. For example, a span wholly
            // right of the screen gives a start above 1 while end is clamped to 1.
            return start < end;
        }

        private void Detach()
        {
            // Removes the buffer only if it was added and the camera still exists. isAttached is
            // reset either way, so a later Build can attach the buffer again.
            if (isAttached && viewCamera != null && commandBuffer != null)
            {
                viewCamera.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, commandBuffer);
            }

            isAttached = false;
        }

        private void OnDisable()
        {
            // After re-enabling, the next Build attaches the buffer again unless rendering has
            // failed.
            Detach();
        }

        private void OnDestroy()
        {
            // Detaching first takes the buffer off the camera before it is released.
            Detach();

            if (commandBuffer != null)
            {
                commandBuffer.Release();
            }

            if (material != null)
            {
                // The material was created by Build with new Material and belongs to this
                // component.
                Destroy(material);
            }
        }
    }
}
