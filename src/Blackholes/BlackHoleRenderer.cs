/*
 * Draws each visible black hole as a screen-space procedural quad on the scaled-space camera
 * through one command buffer, and can hide the body's own meshes behind it. OnPreRender rebuilds
 * the buffer on each frame. For every hole with a Target and Draw on, it sizes a bounding sphere,
 * projects it to a clipped screen box, fills a pooled MaterialPropertyBlock with the hole's
 * settings and the camera basis, and queues a six-vertex draw. Hidden bodies keep each renderer's
 * earlier enabled flag in a HiddenBody so it can be restored. Any exception stops all later
 * drawing, detaches the buffer and shows bodies again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace StellarEffects.Blackholes
{
    internal class BlackHoleRenderer : MonoBehaviour
    {
        private const float SpinRate = 0.75f; // rad/s at RotationSpeed 1
        private const float MinDistance = 1.5f; // in horizon radii
        /// <summary>
        /// Cached shader property IDs; each name must match the one the shader declares.
        /// </summary>
        private static readonly int RectId = Shader.PropertyToID("_SE_Rect");

        private static readonly int CenterId = Shader.PropertyToID("_SE_Center");
        private static readonly int NormalId = Shader.PropertyToID("_SE_Normal");
        private static readonly int DiskId = Shader.PropertyToID("_SE_Disk");
        private static readonly int DiskBId = Shader.PropertyToID("_SE_DiskB");
        private static readonly int LookId = Shader.PropertyToID("_SE_Look");
        private static readonly int ExtraId = Shader.PropertyToID("_SE_Extra");
        private static readonly int RayId = Shader.PropertyToID("_SE_Ray");
        private static readonly int RightId = Shader.PropertyToID("_SE_Right");
        private static readonly int UpId = Shader.PropertyToID("_SE_Up");
        private static readonly int ForwardId = Shader.PropertyToID("_SE_Forward");
        private static readonly int JetId = Shader.PropertyToID("_SE_Jet");
        private static readonly int JetBId = Shader.PropertyToID("_SE_JetB");
        /// <summary>
        /// Assigned by the manager right after AddComponent. Drawing waits until both this and
        /// Holes are set.
        /// </summary>
        public Shader Shader;
        public List<BlackHoleDefinition> Holes;

        /// <summary>
        /// Indexed by visible slot and reused across frames; the list only ever grows.
        /// </summary>
        private readonly List<MaterialPropertyBlock> propertyBlocks = new List<MaterialPropertyBlock>();

        /// <summary>
        /// Per-hole record of which body renderers were switched off and what their flags were
        /// before.
        /// </summary>
        private readonly Dictionary<BlackHoleDefinition, HiddenBody> hiddenBodies = new Dictionary<BlackHoleDefinition, HiddenBody>();

        /// <summary>
        /// Scratch list reused by GetComponentsInChildren so that each hide doesn't allocate a new
        /// list.
        /// </summary>
        private readonly List<Renderer> scan = new List<Renderer>();

        private Camera viewCamera;
        private Material material;
        private CommandBuffer commandBuffer;
        private bool isAttached;
        private bool hasFailed;
        /// <summary>
        /// Time of the next status line, shared by all holes.
        /// </summary>
        private float nextStatusLog;

        private void Awake()
        {
            viewCamera = GetComponent<Camera>();
        }

        private void OnPreRender()
        {
            // Once a failure has happened, this component draws nothing more for the rest of its
            // life.
            if (hasFailed || Holes == null || Shader == null)
            {
                return;
            }

            try
            {
                Build();
            }
            catch (Exception e)
            {
                hasFailed = true;
                Detach();
                UnityEngine.Debug.LogError("[StellarEffects] Black hole rendering failed: " + e);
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
                commandBuffer = new CommandBuffer { name = "StellarEffects Black Holes" };
            }

            commandBuffer.Clear();

            var view = viewCamera.transform;
            // Half-FOV tangents map view directions to -1..1 screen coordinates; e.g. a 60°
            // vertical FOV gives tanY ≈ 0.577, and an aspect of 16:9 then gives tanX ≈ 1.026.
            float tanY = Mathf.Tan(viewCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float tanX = tanY * viewCamera.aspect;
            // Converts metres into the scaled-space units the camera works in.
            float inverseScale = (float)ScaledSpace.InverseScaleFactor;
            double time = Time.unscaledTime;
            int visibleCount = 0;

            foreach (var hole in Holes)
            {
                var body = hole.Target;
                if (body == null || body.scaledBody == null)
                {
                    continue;
                }

                if (!hole.Draw)
                {
                    // Covers a switch to Off.
                    SetHidden(hole, false);
                    continue;
                }

                // Horizon size in scaled-space units.
                float radius = (hole.HorizonRadius > 0f ? hole.HorizonRadius : (float)body.Radius) * inverseScale;

                Vector3 toCenter = body.scaledBody.transform.position - view.position;

                // Size the sprite to what the effect can show.
                float jetBrightness = hole.Jets ? hole.JetBrightness : 0f;
                float bounds = EffectBounds(hole, jetBrightness);

                var screenRect = new Vector4(-1f, -1f, 1f, 1f);
                // Not drawn within 1.5 horizon radii of the centre, or when the bounding sphere is
                // off screen. When not visible, screenRect keeps its full-screen default.
                bool visible = toCenter.magnitude > MinDistance * radius && ScreenRect(toCenter, bounds * radius, view, tanX, tanY, out screenRect);

                // Hiding follows visibility, so the body reappears whenever the effect isn't
                // drawn.
                SetHidden(hole, visible && hole.HideBody);
                LogStatus(hole, toCenter, radius, visible, time);

                if (!visible)
                {
                    continue;
                }

                // Distance from the horizon surface in horizon radii, e.g. a centre 500 units away
                // with radius 100 gives 4.
                float distance = Mathf.Max(toCenter.magnitude / radius - 1f, 0f);
                float steps = StellarQuality.Steps(hole.Steps, distance, bounds);

                Vector3 normal = ((Vector3)(Planetarium.Rotation * (Vector3d)hole.Normal)).normalized;
                float spin = hole.Spin < 0f ? -1f : 1f;
                // The angle wraps at 2π before the float cast, so it keeps precision however long
                // the game runs. With RotationSpeed 1, after 10 s it is 7.5 rad, which wraps to
                // about 1.22.
                float rotation = spin * (float)(hole.RotationSpeed * SpinRate * time % (Mathf.PI * 2f));

                // Blocks are reused by slot index; a new one is created only when more holes are
                // visible than ever before.
                if (propertyBlocks.Count <= visibleCount)
                {
                    propertyBlocks.Add(new MaterialPropertyBlock());
                }

                MaterialPropertyBlock properties = propertyBlocks[visibleCount];
                properties.SetVector(RectId, screenRect);
                properties.SetVector(CenterId, new Vector4(toCenter.x, toCenter.y, toCenter.z, radius));
                properties.SetVector(NormalId, new Vector4(normal.x, normal.y, normal.z, spin));
                properties.SetVector(DiskId, new Vector4(hole.DiskInner, hole.DiskOuter, hole.DiskThickness, hole.Turbulence));
                properties.SetVector(DiskBId, new Vector4(hole.Twirl, StellarQuality.NoiseDetail, StellarQuality.MarchScale, hole.GlowShift ? 1f : 0f));
                properties.SetVector(LookId, new Vector4(hole.Temperature, hole.Brightness, rotation, hole.Debug));
                properties.SetVector(ExtraId, new Vector4(hole.ColorSaturation, hole.Glow, hole.PhotonRing, steps));
                properties.SetVector(RayId, new Vector4(tanX, tanY, bounds, 1f));
                properties.SetVector(RightId, view.right);
                properties.SetVector(UpId, view.up);
                properties.SetVector(ForwardId, view.forward);
                properties.SetVector(JetId, new Vector4(jetBrightness, hole.JetLength, hole.JetWidth, hole.JetTemperature));
                // Time is wrapped at 65536 s before it goes to the shader as a float.
                properties.SetVector(JetBId, new Vector4(hole.JetSpeed, (float)(time % 65536.0), hole.JetSpread, hole.JetTwist));

                // Draws six vertices with no mesh bound, using this hole's own property block.
                commandBuffer.DrawProcedural(Matrix4x4.identity, material, 0, MeshTopology.Triangles, 6, 1, properties);
                visibleCount++;
            }

            if (visibleCount > 0)
            {
                // The |= keeps any depth-texture modes that are already set on the camera.
                viewCamera.depthTextureMode |= DepthTextureMode.Depth;
            }

            // The command buffer is attached once; holes appear and vanish via the visible count.
            if (!isAttached)
            {
                // AfterForwardAlpha runs the draws after the camera's transparent geometry.
                viewCamera.AddCommandBuffer(CameraEvent.AfterForwardAlpha, commandBuffer);
                isAttached = true;
            }
        }

        /// <summary>
        /// Returns the radius of the sphere that holds the visible effect, in horizon radii.
        /// </summary>
        private static float EffectBounds(BlackHoleDefinition hole, float jetBrightness)
        {
            // A little headroom past the outer disk edge.
            float bounds = Mathf.Max(hole.DiskOuter * 1.2f, 4f);

            if (jetBrightness > 0f)
            {
                // The plume can flare wider than its start, and reach farther out
                // than its length when it bends.
                float diameter = hole.JetWidth + hole.JetSpread * hole.JetLength;
                // With the defaults, the disk gives 14.4, while jets of width 3, spread 0.1 and
                // length 45 give a diameter of 7.5 and a reach of 47.25 + 7.5 = 54.75, which wins.
                bounds = Mathf.Max(bounds, hole.JetLength * 1.05f + diameter);
            }

            return bounds;
        }

        private void LogStatus(BlackHoleDefinition hole, Vector3 toCenter, float horizonRadius, bool visible, double time)
        {
            // At most one line every 5 s in total. Holes are checked in list order, so the first
            // drawable hole to arrive after the interval is the one logged.
            if (time <= nextStatusLog)
            {
                return;
            }

            nextStatusLog = (float)time + 5f;
            UnityEngine.Debug.Log("[StellarEffects] " + hole.Body + ": " + (toCenter.magnitude / horizonRadius).ToString("0.0") + " horizon radii away, visible=" + visible);
        }

        public void Release(BlackHoleDefinition hole)
        {
            // Restores the body before dropping the record; dropping the record alone would leave
            // the renderers switched off.
            SetHidden(hole, false);
            hiddenBodies.Remove(hole);
        }

        private void SetHidden(BlackHoleDefinition hole, bool hide)
        {
            HiddenBody state;
            // Records are created on first use, even for holes that are never hidden.
            if (!hiddenBodies.TryGetValue(hole, out state))
            {
                state = new HiddenBody();
                hiddenBodies[hole] = state;
            }

            if (hide)
            {
                // Each hide rescans the children, inactive ones included, so renderers added since
                // the last scan are captured too. Renderers already recorded are skipped, so their
                // original flag isn't replaced by the false written below.
                hole.Target.scaledBody.GetComponentsInChildren(true, scan);
                for (int i = 0; i < scan.Count; i++)
                {
                    var renderer = scan[i];
                    if (renderer == null || state.Renderers.Contains(renderer))
                    {
                        continue;
                    }

                    state.Renderers.Add(renderer);
                    state.WasEnabled.Add(renderer.enabled);
                }

                // Cleared so the scratch list holds no references between calls.
                scan.Clear();

                state.IsHidden = true;
                // Runs on every frame while the hole is hidden, so a renderer switched back on in
                // between is turned off again.
                for (int i = 0; i < state.Renderers.Count; i++)
                {
                    // Destroyed renderers compare equal to null and are skipped.
                    if (state.Renderers[i] != null)
                    {
                        state.Renderers[i].enabled = false;
                    }
                }
            }
            else if (state.IsHidden)
            {
                // Restoring only when hidden avoids rewriting flags on every frame in which a hole
                // is shown without hiding.
                RestoreState(state);
            }
        }

        private static void RestoreState(HiddenBody state)
        {
            // Restores each renderer's own earlier flag by index, so WasEnabled must stay parallel
            // to Renderers. Clearing afterwards lets the next hide take a fresh snapshot.
            for (int i = 0; i < state.Renderers.Count; i++)
            {
                if (state.Renderers[i] != null)
                {
                    state.Renderers[i].enabled = state.WasEnabled[i];
                }
            }

            state.Renderers.Clear();
            state.WasEnabled.Clear();
            state.IsHidden = false;
        }

        // Screen box of a sphere around the effect. From inside it, the whole screen is a hit.
        private static bool ScreenRect(Vector3 toCenter, float radius, Transform view, float tanX, float tanY, out Vector4 screenRect)
        {
            screenRect = new Vector4(-1f, -1f, 1f, 1f);

            // 1.0201 is 1.01 squared: within 1% past the sphere's radius the camera counts as
            // inside and gets the whole screen.
            if (toCenter.sqrMagnitude <= radius * radius * 1.0201f)
            {
                return true;
            }

            // Conservative by up to 2%: a sprite bigger than the shape costs a few
            // steps, a sprite smaller than it hides an edge.
            float depth = Vector3.Dot(toCenter, view.forward);
            float minX, maxX, minY, maxY;

            if (!AxisRange(Vector3.Dot(toCenter, view.right), depth, radius, tanX, out minX, out maxX))
                return false;

            if (!AxisRange(Vector3.Dot(toCenter, view.up), depth, radius, tanY, out minY, out maxY))
                return false;

            // Widens each edge by 0.02 in -1..1 units, then clips to the screen.
            screenRect = new Vector4(
                Mathf.Max(-1f, minX - 0.02f),
                Mathf.Max(-1f, minY - 0.02f),
                Mathf.Min(1f, maxX + 0.02f),
                Mathf.Min(1f, maxY + 0.02f));
            return true;
        }

        private static bool AxisRange(float offset, float depth, float radius, float tanHalfFov, out float start, out float end)
        {
            // Works on one screen axis: the sphere appears as a circle in the plane of that axis
            // and the forward direction, and its angular extent is projected to screen
            // coordinates.
            start = -1f;
            end = 1f;

            float camDist = Mathf.Sqrt(offset * offset + depth * depth);
            if (camDist <= radius)
            {
                return true;
            }

            // E.g. radius 1 at camDist 2 gives 30°. With the centre straight ahead, tan(±30°) =
            // ±0.577, which divided by a tanHalfFov of 0.577 spans -1..1.
            float angularRadius = Mathf.Asin(radius / camDist);
            float angleToPoint = Mathf.Atan2(offset, depth);
            float lowAngle = angleToPoint - angularRadius;
            float highAngle = angleToPoint + angularRadius;

            // The whole circle lies behind the camera in this axis.
            if (lowAngle >= Mathf.PI * 0.5f || highAngle <= -Mathf.PI * 0.5f)
            {
                return false;
            }

            // An edge at or past 90° has no finite tangent, so that side stays at the screen
            // border.
            if (lowAngle > -Mathf.PI * 0.5f)
            {
                start = Mathf.Max(-1f, Mathf.Tan(lowAngle) / tanHalfFov);
            }

            if (highAngle < Mathf.PI * 0.5f)
            {
                end = Mathf.Min(1f, Mathf.Tan(highAngle) / tanHalfFov);
            }

            // False when both edges clip to the same side, meaning the sphere is off screen in
            // this axis.
            return start < end;
        }

        private void RestoreBodies()
        {
            // Records stay in the dictionary; only their hidden state is undone.
            foreach (var pair in hiddenBodies)
            {
                if (pair.Value.IsHidden)
                {
                    RestoreState(pair.Value);
                }
            }
        }

        private void Detach()
        {
            // Removes the buffer only when it is attached. isAttached is reset either way, so the
            // next Build adds the buffer again.
            if (isAttached && viewCamera != null && commandBuffer != null)
            {
                viewCamera.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, commandBuffer);
            }

            isAttached = false;
            RestoreBodies();
        }

        private void OnDisable()
        {
            // Disabling takes the effect off the camera and shows the bodies again.
            Detach();
        }

        private void OnDestroy()
        {
            Detach();

            // Build creates the buffer and the material and this component owns them, so they are
            // freed here.
            if (commandBuffer != null)
            {
                commandBuffer.Release();
            }

            if (material != null)
            {
                Destroy(material);
            }
        }

        /// <summary>
        /// Renderers and WasEnabled are parallel lists, and IsHidden marks whether their flags
        /// currently need restoring.
        /// </summary>
        private class HiddenBody
        {
            public bool IsHidden;
            public List<Renderer> Renderers = new List<Renderer>();
            public List<bool> WasEnabled = new List<bool>();
        }
    }
}
