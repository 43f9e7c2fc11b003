/*
 * Draws evaporation effects for a list of bodies on the camera it is attached to, using a command
 * buffer that is cleared and refilled before every render. For each body, Build works out a tail
 * direction from the orbital velocity, an optional bend toward the reference body, a size in body
 * radii and a screen rectangle. It then records one six-vertex procedural draw with that body's
 * own property block. The buffer is attached at AfterForwardAlpha once and removed on failure,
 * disable or destroy. When a body asks to be hidden, its scaled-space renderers are switched off
 * while the effect is visible, and their earlier enabled states are restored afterwards.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace StellarEffects.Evaporation
{
    internal class EvaporationRenderer : MonoBehaviour
    {
        /// <summary>
        /// Measured in body radii: the effect is skipped while the camera is within 1.5 radii of
        /// the body centre.
        /// </summary>
        private const float MinDistance = 1.5f;

        /// <summary>
        /// Property IDs are looked up once and reused for every draw in every frame.
        /// </summary>
        private static readonly int RectId = Shader.PropertyToID("_SE_Rect");
        private static readonly int CenterId = Shader.PropertyToID("_SE_Center");
        private static readonly int NormalId = Shader.PropertyToID("_SE_Normal");
        private static readonly int RayId = Shader.PropertyToID("_SE_Ray");
        private static readonly int RightId = Shader.PropertyToID("_SE_Right");
        private static readonly int UpId = Shader.PropertyToID("_SE_Up");
        private static readonly int ForwardId = Shader.PropertyToID("_SE_Forward");
        private static readonly int ComaId = Shader.PropertyToID("_SE_Coma");
        private static readonly int ComaColorId = Shader.PropertyToID("_SE_ComaColor");
        private static readonly int TailId = Shader.PropertyToID("_SE_Tail");
        private static readonly int TailBId = Shader.PropertyToID("_SE_TailB");
        private static readonly int TailCId = Shader.PropertyToID("_SE_TailC");
        private static readonly int TailColorId = Shader.PropertyToID("_SE_TailColor");
        private static readonly int BendId = Shader.PropertyToID("_SE_Bend");
        private static readonly int LookId = Shader.PropertyToID("_SE_Look");

        public Shader Shader;
        public List<EvaporationDefinition> Planets;

        private Camera viewCamera;
        private Material material;
        private CommandBuffer commandBuffer;
        private bool isAttached;
        /// <summary>
        /// Once an exception sets this flag, the component stops rendering for good; nothing here
        /// clears it.
        /// </summary>
        private bool hasFailed;
        private readonly List<MaterialPropertyBlock> propertyBlocks =
            new List<MaterialPropertyBlock>();
        /// <summary>
        /// Unscaled time after which the next status line may be logged.
        /// </summary>
        private float nextStatusLog;

        private void Awake()
        {
            // Expects to sit on a camera's GameObject, since OnPreRender is only called for
            // components there.
            viewCamera = GetComponent<Camera>();
        }

        private void OnPreRender()
        {
            if (hasFailed || Planets == null || Shader == null) return;
            try
            {
                Build();
            }
            catch (Exception exception)
            {
                // Detach removes the buffer and restores hidden bodies, so a failure leaves the
                // scene drawn as it was without the effect.
                hasFailed = true;
                Detach();
                Debug.LogError("[StellarEffects] Evaporation rendering failed: " +
                    exception);
            }
        }

        private void Build()
        {
            if (material == null) material = new Material(Shader);
            if (commandBuffer == null)
            {
                commandBuffer = new CommandBuffer
                {
                    name = "StellarEffects Evaporation"
                };
            }
            // The buffer stays attached between frames, so clearing and refilling it is enough to
            // change what the camera draws.
            commandBuffer.Clear();

            var view = viewCamera.transform;
            // Tangent of half the vertical field of view; the horizontal slope follows from the
            // aspect ratio. A 60° view at 16:9 gives tanY ≈ 0.577 and tanX ≈ 1.026.
            float tanY = Mathf.Tan(viewCamera.fieldOfView * 0.5f *
                Mathf.Deg2Rad);
            float tanX = tanY * viewCamera.aspect;
            // Converts radii into scaled-space units so they match the scaled-space transform
            // positions used below.
            float scale = (float)ScaledSpace.InverseScaleFactor;
            double time = Time.unscaledTime;
            // Index of the next property block, which also counts the draws recorded this frame.
            int drawn = 0;

            foreach (var planet in Planets)
            {
                var body = planet.Target;
                if (body == null || body.scaledBody == null) continue;
                // Bodies that are not drawn get SetHidden(false), so a body hidden on an earlier
                // frame reappears.
                if (!planet.Draw)
                {
                    SetHidden(planet, false);
                    continue;
                }
                // The tail counts only when its brightness is above zero and it is longer than it
                // is wide; length 2 with width 3 gives 0, leaving only the coma.
                float tail = planet.TailBrightness > 0 &&
                    planet.TailLength > planet.TailWidth ?
                    planet.TailBrightness : 0f;
                bool hasComa = planet.ComaSize > 0;
                if (planet.Brightness <= 0 || (!hasComa && tail <= 0))
                {
                    SetHidden(planet, false);
                    continue;
                }

                // The definition's own Radius overrides the body's radius when positive; both are
                // multiplied by the same scale.
                float radius = (planet.Radius > 0 ?
                    planet.Radius : (float)body.Radius) * scale;
                Vector3 toCenter = body.scaledBody.transform.position - view.position;
                Vector3 sunDirection = Vector3.zero;
                // The sun direction points from the body to its reference body. It stays zero when
                // there is no reference body or the body references itself.
                var reference = body.referenceBody;
                if (reference != null && reference != body &&
                    reference.scaledBody != null)
                {
                    sunDirection = reference.scaledBody.transform.position -
                        body.scaledBody.transform.position;
                }
                Vector3 heading = Vector3.zero;
                if (body.orbit != null)
                {
                    // The tail heading is the orbital velocity, negated after rotation by
                    // Planetarium.Rotation.
                    heading = -(Vector3)(Planetarium.Rotation *
                        body.orbit.GetVel());
                }
                // Fallbacks for a zero velocity: first the perpendicular to the sun direction and
                // world up, otherwise up. Right then covers a sun direction parallel to up, where
                // the cross product is zero.
                if (heading.sqrMagnitude < 1e-10f)
                {
                    heading = sunDirection.sqrMagnitude > 1e-10f ?
                        Vector3.Cross(sunDirection, Vector3.up) : Vector3.up;
                }
                if (heading.sqrMagnitude < 1e-10f) heading = Vector3.right;
                heading.Normalize();
                // Yaw turns the heading about the normal of the plane holding the sun direction
                // and the heading. Pitch turns it about the axis perpendicular to that normal and
                // the new heading. Both angles are in degrees.
                if (planet.TailYaw != 0 || planet.TailPitch != 0)
                {
                    Vector3 yawAxis = Vector3.Cross(sunDirection, heading);
                    if (yawAxis.sqrMagnitude < 1e-10f) yawAxis = Vector3.up;
                    yawAxis.Normalize();
                    heading = Quaternion.AngleAxis(planet.TailYaw, yawAxis) * heading;
                    var pitchAxis = Vector3.Cross(yawAxis, heading);
                    heading = (Quaternion.AngleAxis(planet.TailPitch, pitchAxis) *
                        heading).normalized;
                }

                Vector3 bendDirection = Vector3.zero;
                float bend = 0;
                // Only the part of the sun direction that lies across the heading can bend the
                // tail.
                var bendAxis = Vector3.ProjectOnPlane(sunDirection, heading);
                if (planet.TailCurve > 0 && bendAxis.sqrMagnitude > 1e-10f)
                {
                    bendDirection = bendAxis.normalized;
                    // Separation is the body-to-reference distance in body radii, so the bend
                    // shrinks with distance: curve 0.35 at 200 radii gives 0.35 / 400 = 0.000875.
                    float separation = sunDirection.magnitude / radius;
                    bend = planet.TailCurve / (2 * separation);
                }

                // Extent is in body radii; ScreenRect works in scene units, hence extent * radius.
                float extent = EffectBounds(planet, tail, bend);
                var rect = Vector4.zero;
                // Being too close to the centre counts as not visible, which also lifts HideBody.
                bool visible = toCenter.magnitude > MinDistance * radius &&
                    ScreenRect(toCenter, extent * radius, view, tanX, tanY,
                        out rect);
                SetHidden(planet, visible && planet.HideBody);
                LogStatus(planet, toCenter, radius, visible, time);
                if (!visible) continue;

                // Distance from the surface in body radii, never negative; 11 radii from the
                // centre gives 10.
                float gap = Mathf.Max(toCenter.magnitude / radius - 1, 0);
                float steps = StellarQuality.Steps(planet.Steps, gap, extent);
                // Blocks are pooled by draw index and kept between frames. The list grows to the
                // largest draw count seen and never shrinks.
                if (propertyBlocks.Count <= drawn)
                {
                    propertyBlocks.Add(new MaterialPropertyBlock());
                }
                var block = propertyBlocks[drawn];
                block.SetVector(RectId, rect);
                // Camera-relative centre, with the scaled radius packed into w.
                block.SetVector(CenterId, new Vector4(toCenter.x, toCenter.y,
                    toCenter.z, radius));
                block.SetVector(NormalId, new Vector4(heading.x, heading.y,
                    heading.z, 1f));
                // Frustum slopes and the extent in radii go to the shader together.
                block.SetVector(RayId, new Vector4(tanX, tanY, extent, 1f));
                block.SetVector(RightId, view.right);
                block.SetVector(UpId, view.up);
                block.SetVector(ForwardId, view.forward);
                block.SetVector(ComaId, new Vector4(hasComa ? 1f : 0f,
                    planet.ComaSize, planet.Glow, steps));
                block.SetVector(ComaColorId, new Vector4(planet.ComaColor.x,
                    planet.ComaColor.y, planet.ComaColor.z,
                    StellarQuality.NoiseDetail));
                block.SetVector(TailId, new Vector4(tail, planet.TailLength,
                    planet.TailWidth, planet.TailSpread));
                block.SetVector(TailBId, new Vector4(planet.TailDensity,
                    planet.TailDecay, planet.TailStriation,
                    planet.TailTurbulence));
                block.SetVector(TailCId, new Vector4(planet.TailSeed, 0, 0, 0));
                block.SetVector(TailColorId, new Vector4(planet.TailColor.x,
                    planet.TailColor.y, planet.TailColor.z, 0));
                block.SetVector(BendId, new Vector4(bendDirection.x,
                    bendDirection.y, bendDirection.z, bend));
                // Taking time modulo 65536 keeps the float small enough to still resolve fractions
                // of a second after long sessions.
                block.SetVector(LookId, new Vector4(planet.Brightness,
                    planet.FlowSpeed, 0, (float)(time % 65536)));
                // No mesh is bound, so the shader has to produce the six vertices of the two
                // triangles itself.
                commandBuffer.DrawProcedural(Matrix4x4.identity, material, 0,
                    MeshTopology.Triangles, 6, 1, block);
                drawn++;
            }

            // A depth texture is requested once anything is drawn, and it is never switched off
            // here.
            if (drawn > 0) viewCamera.depthTextureMode |= DepthTextureMode.Depth;
            // Attaches on the first successful Build only; Detach resets the flag so a later frame
            // can attach again.
            if (!isAttached)
            {
                viewCamera.AddCommandBuffer(CameraEvent.AfterForwardAlpha,
                    commandBuffer);
                isAttached = true;
            }
        }

        /// <summary>
        /// Size of the effect in body radii. It is the larger of 4 × coma size and the tail's
        /// length plus width plus spread and bend growth, and never below 4. Coma 1.4 gives 5.6,
        /// while a tail of length 320, width 0.35, spread 0.02 and no bend gives 320 + 0.35 + 6.4 =
        /// 326.75, which wins.
        /// </summary>
        private static float EffectBounds(EvaporationDefinition planet,
            float tailBrightness, float curvature)
        {
            float bounds = planet.ComaSize * 4f;
            if (tailBrightness > 0)
            {
                float tail = planet.TailLength + planet.TailWidth +
                    planet.TailSpread * planet.TailLength +
                    curvature * planet.TailLength * planet.TailLength;
                bounds = Mathf.Max(bounds, tail);
            }
            return Mathf.Max(bounds, 4f);
        }

        private void LogStatus(EvaporationDefinition planet, Vector3 toCenter,
            float scaledRadius, bool visible, double time)
        {
            // Logs at most once every 5 seconds across all bodies, so each line reports whichever
            // body is processed when the window opens.
            if (time <= nextStatusLog) return;
            nextStatusLog = (float)time + 5f;
            Debug.Log("[StellarEffects] Evaporation " + planet.Body + ": " +
                (toCenter.magnitude / scaledRadius).ToString("0.0") +
                " radii away, visible=" + visible);
        }

        /// <summary>
        /// Restores the body's renderers, then drops its record so a later hide starts fresh.
        /// </summary>
        public void Release(EvaporationDefinition planet)
        {
            SetHidden(planet, false);
            hiddenBodies.Remove(planet);
        }

        /// <summary>
        /// One record per definition, created on the first SetHidden call even when nothing gets
        /// hidden.
        /// </summary>
        private readonly Dictionary<EvaporationDefinition, HiddenBody>
            hiddenBodies = new Dictionary<EvaporationDefinition, HiddenBody>();

        /// <summary>
        /// Renderers and WasEnabled are parallel arrays, set while the body is hidden and cleared
        /// when it is shown again.
        /// </summary>
        private sealed class HiddenBody
        {
            public Renderer[] Renderers;
            public bool[] WasEnabled;
            public bool IsHidden;
        }

        /// <summary>
        /// Enabled states are recorded only on the switch to hidden, so repeated calls do not
        /// record the already-disabled state as the original. While hidden, every call disables the
        /// renderers again, catching any that were switched back on. Unhiding restores the recorded
        /// states and drops the array, so the next hide collects the children anew.
        /// </summary>
        private void SetHidden(EvaporationDefinition planet, bool hide)
        {
            HiddenBody record;
            if (!hiddenBodies.TryGetValue(planet, out record))
            {
                record = new HiddenBody();
                hiddenBodies[planet] = record;
            }

            if (hide)
            {
                if (record.Renderers == null)
                {
                    // Includes inactive children, so renderers on inactive objects are restored as
                    // well.
                    record.Renderers = planet.Target.scaledBody
                        .GetComponentsInChildren<Renderer>(true);
                    record.WasEnabled = new bool[record.Renderers.Length];
                }
                if (!record.IsHidden)
                {
                    for (int index = 0; index < record.Renderers.Length; index++)
                    {
                        if (record.Renderers[index] != null)
                        {
                            record.WasEnabled[index] =
                                record.Renderers[index].enabled;
                        }
                    }
                    record.IsHidden = true;
                }
                foreach (var renderer in record.Renderers)
                {
                    if (renderer != null) renderer.enabled = false;
                }
            }
            else if (record.IsHidden)
            {
                for (int index = 0; index < record.Renderers.Length; index++)
                {
                    if (record.Renderers[index] != null)
                    {
                        record.Renderers[index].enabled = record.WasEnabled[index];
                    }
                }
                record.IsHidden = false;
                record.Renderers = null;
            }
        }

        /// <summary>
        /// Gives the effect sphere's screen bounds in -1..1 coordinates as (left, bottom, right,
        /// top), padded by 0.02 on each side. Within the sphere plus 1% (1.0201 = 1.01²), the whole
        /// screen is used. A false result means the sphere is entirely out of view.
        /// </summary>
        private static bool ScreenRect(Vector3 toCenter, float radius,
            Transform view, float tanX, float tanY, out Vector4 screenRect)
        {
            screenRect = new Vector4(-1f, -1f, 1f, 1f);
            if (toCenter.sqrMagnitude <= radius * radius * 1.0201f) return true;
            float depth = Vector3.Dot(toCenter, view.forward);
            float left, right, bottom, top;
            if (!AxisRange(Vector3.Dot(toCenter, view.right), depth, radius,
                    tanX, out left, out right)) return false;
            if (!AxisRange(Vector3.Dot(toCenter, view.up), depth, radius,
                    tanY, out bottom, out top)) return false;
            screenRect = new Vector4(Mathf.Max(-1f, left - 0.02f),
                Mathf.Max(-1f, bottom - 0.02f),
                Mathf.Min(1f, right + 0.02f), Mathf.Min(1f, top + 0.02f));
            return true;
        }

        /// <summary>
        /// Works in the plane of one screen axis and the forward axis. Centre is the angle to the
        /// sphere and half is half the angle its outline covers; tan(angle) / tanHalfFov maps an
        /// edge to screen space. With offset 0, depth 10, radius 1 and tanHalfFov 1, half =
        /// asin(0.1) ≈ 0.1002, giving about -0.1005..0.1005. Edges past ±90° stay at -1 or 1.
        /// </summary>
        private static bool AxisRange(float offset, float depth, float radius,
            float tanHalfFov, out float start, out float end)
        {
            start = -1f;
            end = 1f;
            float distance = Mathf.Sqrt(offset * offset + depth * depth);
            if (distance <= radius) return true;
            float centre = Mathf.Atan2(offset, depth);
            float half = Mathf.Asin(radius / distance);
            float first = centre - half;
            float last = centre + half;
            // The whole outline lies at or beyond 90° on one side of forward along this axis.
            if (first >= Mathf.PI * 0.5f || last <= -Mathf.PI * 0.5f)
            {
                return false;
            }
            if (first > -Mathf.PI * 0.5f)
            {
                start = Mathf.Max(-1f, Mathf.Tan(first) / tanHalfFov);
            }
            if (last < Mathf.PI * 0.5f)
            {
                end = Mathf.Min(1f, Mathf.Tan(last) / tanHalfFov);
            }
            // False when both edges clamp onto the same side; a sphere wholly to the right gives a
            // start above 1 while the end is clamped to 1.
            return start < end;
        }

        /// <summary>
        /// Restores every hidden body but, unlike Release, keeps the records.
        /// </summary>
        private void RestoreBodies()
        {
            foreach (var pair in hiddenBodies)
            {
                var record = pair.Value;
                if (!record.IsHidden || record.Renderers == null) continue;
                for (int index = 0; index < record.Renderers.Length; index++)
                {
                    if (record.Renderers[index] != null)
                    {
                        record.Renderers[index].enabled =
                            record.WasEnabled[index];
                    }
                }
                record.IsHidden = false;
                record.Renderers = null;
            }
        }

        /// <summary>
        /// Runs on failure, disable and destroy. The flag is reset and bodies restored even when
        /// the camera or buffer is already gone.
        /// </summary>
        private void Detach()
        {
            if (isAttached && viewCamera != null && commandBuffer != null)
            {
                viewCamera.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha,
                    commandBuffer);
            }
            isAttached = false;
            RestoreBodies();
        }

        /// <summary>
        /// The buffer comes off the camera and hidden bodies come back while the component is
        /// disabled; the next frame after it is enabled attaches the buffer again.
        /// </summary>
        private void OnDisable()
        {
            Detach();
        }

        private void OnDestroy()
        {
            // Detach runs first so the buffer is off the camera before it is released.
            Detach();
            if (commandBuffer != null) commandBuffer.Release();
            if (material != null) Destroy(material);
        }
    }
}
