/*
 * Before each render of its camera, this component draws the magnetic loops and prominences of up
 * to four stars into one command buffer. OnPreRender refreshes the star list, ranks the stars by
 * their on-screen pixel radius, and calls Draw for the largest ones until four have drawn. Each
 * Draw records one procedural draw with its own property block. A draw is skipped when the star's
 * screen rectangle is empty. The buffer is attached at AfterForwardAlpha only when something was
 * drawn, and is detached again in OnPostRender, so each frame starts clean. Any exception sets
 * _failed, which turns the effect off until the component is recreated.
 */
using System;
using System.Collections.Generic;
using KSPVE.Core;
using KSPVE.Pure.Numerics;
using KSPVE.Pure.Stars;
using UnityEngine;
using UnityRendering = UnityEngine.Rendering;

namespace KSPVE.Stars
{
    /// <summary>Paints every star's loops and prominences over its disc, after the game has drawn it and the
    /// planets. One procedural draw per visible star, with no mesh: a unit quad is grown around the star on
    /// screen, and a shader rebuilds each pixel's ray against the star's structures.</summary>
    [DisallowMultipleComponent]
    internal sealed class StarRenderer : MonoBehaviour
    {
        /// <summary>
        /// Loaded through ShaderLibrary the first time OnPreRender runs. If it cannot be found, the
        /// renderer stops for good.
        /// </summary>
        private const string ShaderName = "Hidden/KSPVE/Stars/Star";
        /// <summary>
        /// Six vertices make the two triangles of one quad. The shader places them, since the draw
        /// uses no mesh.
        /// </summary>
        private const int QuadVertices = 6;
        /// <summary>
        /// Fixed sizes of the structure and occluder arrays sent to the shader. Each array is
        /// always sent at full length, whatever count is filled.
        /// </summary>
        private const int StructureMax = 20;
        private const int OccluderMax = 8;
        /// <summary>
        /// Stars smaller than two pixels in radius on screen are not drawn at all.
        /// </summary>
        private const double MinPixelRadius = 2.0;
        /// <summary>How many stars' magnetic structures are drawn. The largest on screen are kept.</summary>
        private const int MaxStars = 4;

        /// <summary>
        /// Taken from the same GameObject in Awake. StarsFeature adds this component to the
        /// scaled-space camera.
        /// </summary>
        private Camera _camera;
        private Material _material;
        private UnityRendering.CommandBuffer _buffer;
        /// <summary>
        /// True only between AddCommandBuffer in OnPreRender and Detach. It keeps the buffer from
        /// being added twice or removed when it is absent.
        /// </summary>
        private bool _attached;
        /// <summary>
        /// Once set, OnPreRender returns at once for the rest of this component's life.
        /// </summary>
        private bool _failed;
        /// <summary>
        /// One property block per draw slot, indexed by the draw order. Each star drawn in a frame
        /// keeps its own values while the buffer executes.
        /// </summary>
        private readonly List<MaterialPropertyBlock> _blocks = new List<MaterialPropertyBlock>();
        /// <summary>
        /// Scratch arrays for up to StructureMax structures. They are overwritten per star, and a
        /// slot past the current count keeps whatever an earlier fill left in it.
        /// </summary>
        private readonly Vector4[] _strA = new Vector4[StructureMax];
        private readonly Vector4[] _strB = new Vector4[StructureMax];
        private readonly Vector4[] _strC = new Vector4[StructureMax];
        private readonly Vector4[] _strD = new Vector4[StructureMax];
        /// <summary>
        /// Filled by FillOccluders, nearest body first. Unused slots are zero vectors.
        /// </summary>
        private readonly Vector4[] _occ = new Vector4[OccluderMax];

        private readonly List<StarEntry> _stars = new List<StarEntry>();
        /// <summary>
        /// Starts far in the past so the first ListStars call rebuilds the list.
        /// </summary>
        private float _starsListed = -100f;
        /// <summary>
        /// One cached activity snapshot per star entry, kept across frames.
        /// </summary>
        private readonly Dictionary<StarEntry, SceneCache> _scenes = new Dictionary<StarEntry, SceneCache>();

        private static readonly int RectId = Shader.PropertyToID("_KSPVE_StarRect");
        private static readonly int CenterId = Shader.PropertyToID("_KSPVE_StarCenter");
        private static readonly int RightId = Shader.PropertyToID("_KSPVE_StarRight");
        private static readonly int UpId = Shader.PropertyToID("_KSPVE_StarUp");
        private static readonly int ForwardId = Shader.PropertyToID("_KSPVE_StarForward");
        private static readonly int MXId = Shader.PropertyToID("_KSPVE_StarMX");
        private static readonly int MYId = Shader.PropertyToID("_KSPVE_StarMY");
        private static readonly int MZId = Shader.PropertyToID("_KSPVE_StarMZ");
        private static readonly int RayId = Shader.PropertyToID("_KSPVE_StarRay");
        private static readonly int LookId = Shader.PropertyToID("_KSPVE_StarLook");
        private static readonly int EclipseVeilId = Shader.PropertyToID("_KSPVE_StarEclipseVeil");
        private static readonly int CountsId = Shader.PropertyToID("_KSPVE_StarCounts");
        private static readonly int StrAId = Shader.PropertyToID("_KSPVE_StarStrA");
        private static readonly int StrBId = Shader.PropertyToID("_KSPVE_StarStrB");
        private static readonly int StrCId = Shader.PropertyToID("_KSPVE_StarStrC");
        private static readonly int StrDId = Shader.PropertyToID("_KSPVE_StarStrD");
        private static readonly int OccId = Shader.PropertyToID("_KSPVE_StarOcc");

        private void Awake()
        {
            // Null if the GameObject has no Camera.
            _camera = GetComponent<Camera>();
        }

        private void OnPreRender()
        {
            // Nothing is drawn until the game's flight and planetarium singletons exist.
            if (_failed || !StarSettings.Enabled) return;
            if (Engine.Instance == null || FlightGlobals.fetch == null || Planetarium.fetch == null) return;

            try
            {
                if (_material == null)
                {
                    _material = ShaderLibrary.CreateMaterial(ShaderName);
                    if (_material == null)
                    {
                        _failed = true;
                        Log.Error("Star shader missing from the shader bundle; star effects are off.");
                        return;
                    }
                }
                if (_buffer == null) _buffer = new UnityRendering.CommandBuffer { name = "KSPVE Stars" };
                // Cleared every frame, so only this frame's draws are recorded.
                _buffer.Clear();

                ListStars();

                Transform view = _camera.transform;
                float tanY = Mathf.Tan(_camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
                float tanX = tanY * _camera.aspect;
                double inverseScale = ScaledSpace.InverseScaleFactor;
                double ut = Planetarium.GetUniversalTime();
                // Four units of the -1..1 range across pixelWidth pixels come to two pixels. This
                // padding is added around each screen rectangle.
                Vector2 margin = new Vector2(4f / Mathf.Max(_camera.pixelWidth, 1), 4f / Mathf.Max(_camera.pixelHeight, 1));

                // Largest star on screen first, so a star off to the side never takes the budget the one
                // in front of you needs. The ranking uses the radius the draw uses.
                List<KeyValuePair<float, StarEntry>> order = new List<KeyValuePair<float, StarEntry>>();
                foreach (StarEntry entry in _stars)
                {
                    // A star whose scaled body is gone is skipped for this frame.
                    if (entry.Body == null || entry.Body.scaledBody == null) continue;
                    Vector3 centre = entry.Body.scaledBody.transform.position - view.position;
                    float distance = centre.magnitude;
                    float radius = (float)(entry.Body.Radius * inverseScale);
                    // The camera is within 1% of the star's scaled radius, or inside it. No
                    // on-screen size is ranked.
                    if (distance <= radius * 1.01f) continue;
                    // radius/distance approximates the tangent of the angular radius. Dividing by
                    // tanY and multiplying by half the pixel height gives pixels. Example: radius
                    // 1, distance 100, tanY 0.577, height 1080 gives 0.01/0.577*540 ≈ 9.4 px.
                    float pixels = radius / distance / tanY * _camera.pixelHeight * 0.5f;
                    if (pixels < MinPixelRadius) continue;
                    // The key is negated so that the ascending sort below puts the largest star
                    // first.
                    order.Add(new KeyValuePair<float, StarEntry>(-pixels, entry));
                }
                order.Sort((a, b) => a.Key.CompareTo(b.Key));

                int drawn = 0;
                for (int k = 0; k < order.Count && drawn < MaxStars; k++)
                {
                    // Only successful draws advance drawn, which is also the property block slot.
                    // A star that fails does not use up one of the MaxStars places.
                    if (Draw(order[k].Value, view, tanX, tanY, margin, inverseScale, ut, drawn)) drawn++;
                }
                // With nothing drawn, the cleared buffer is left unattached for this frame.
                if (drawn == 0) return;

                if (!_attached)
                {
                    // Added after forward transparent geometry, so the structures are painted over
                    // the star and planets already drawn.
                    _camera.AddCommandBuffer(UnityRendering.CameraEvent.AfterForwardAlpha, _buffer);
                    _attached = true;
                }
            }
            catch (Exception e)
            {
                _failed = true;
                // Removes the buffer if it was attached this frame, so a half-recorded buffer is
                // not executed.
                Detach();
                Log.Exception("Star rendering failed; disabled", e);
            }
        }

        private void ListStars()
        {
            // The list of stars is refreshed every three seconds, or at once while it is empty.
            if (Time.realtimeSinceStartup - _starsListed < 3f && _stars.Count > 0) return;
            // The timestamp is taken before the rebuild, so a list that comes out empty is retried
            // on the next frame.
            _starsListed = Time.realtimeSinceStartup;
            _stars.Clear();
            List<CelestialBody> bodies = FlightGlobals.Bodies;
            for (int i = 0; i < bodies.Count; i++)
            {
                CelestialBody body = bodies[i];
                if (body == null || body.scaledBody == null) continue;
                if (!StarWorld.IsStar(body)) continue;
                // Bodies claimed by an enabled neutron star or black hole definition of the same
                // name are left to that object.
                if (OwnedByAnotherObject(body)) continue;
                StarEntry entry = StarWorld.Entry(body);
                // Only entries whose profile is enabled are kept. The list is rebuilt from
                // scratch, so a star disabled since the last refresh drops out.
                if (entry != null && entry.Profile.Enabled) _stars.Add(entry);
            }
        }

        /// <summary>A body that an enabled space object of another kind has claimed by name, such as a
        /// black hole config that reuses an existing star's body name, is not drawn on as a star.</summary>
        private static bool OwnedByAnotherObject(CelestialBody body)
        {
            foreach (KSPVE.Space.BlackHoleDefinition hole in KSPVE.Space.BlackHoles.Definitions)
            {
                // Names are compared exactly, and disabled definitions never claim a body.
                if (!hole.Enabled || hole.BodyName != body.bodyName) continue;
                if (hole.Kind == KSPVE.Pure.Space.SpaceObjectKind.NeutronStar
                    || hole.Kind == KSPVE.Pure.Space.SpaceObjectKind.BlackHole) return true;
            }
            return false;
        }

        private bool Draw(StarEntry entry, Transform view, float tanX, float tanY, Vector2 margin,
            double inverseScale, double ut, int index)
        {
            CelestialBody body = entry.Body;
            KSPVE.Pure.Stars.StarProfile profile = entry.Profile;
            // In scaled-space units, like the camera offset. All the geometry below is in these
            // units relative to the camera.
            float radius = (float)(body.Radius * inverseScale);
            Vector3 offset = body.scaledBody.transform.position - view.position;
            float distance = offset.magnitude;

            StarView starView = StarSettings.View;
            bool prominences = profile.Prominences && StarSettings.Prominences;

            Vector3 axisX, axisY, axisZ;
            StarWorld.Basis(body, out axisX, out axisY, out axisZ);
            Vector3 viewDir = -offset.normalized;
            // The direction from star to camera expressed in the star's own axes, which is what
            // the activity snapshot takes as its model-frame view.
            Double3 model = new Double3(Vector3.Dot(viewDir, axisX), Vector3.Dot(viewDir, axisY), Vector3.Dot(viewDir, axisZ));

            // Cached against realtime and game time: the scene changes slowly, and rebuilding it every
            // frame is costly. It is rebuilt after a quarter of a second, or after six hours of game time.
            SceneCache scene;
            // Cached per StarEntry, so each star keeps its own timers.
            if (!_scenes.TryGetValue(entry, out scene)) _scenes[entry] = scene = new SceneCache();
            float real = Time.realtimeSinceStartup;
            if (scene.Scene == null || real - scene.RealTime > 0.25f || Math.Abs(ut - scene.Ut) > 21600d)
            {
                // Asks for up to StructureMax structures. The later fill relies on this cap.
                scene.Scene = entry.Activity.Snapshot(ut, model, 0, StructureMax, 0, false);
                scene.RealTime = real;
                scene.Ut = ut;
            }
            StarScene snapshot = scene.Scene;
            // The drawn extent as a multiple of the star radius, with a floor of 3.5 radii in the
            // Eye view and 5 in the others.
            float maximum = starView == StarView.Eye ? 3.5f : 5f;
            float reach = 0f;
            foreach (StarStructure u in snapshot.Structures)
            {
                if (u.Kind == StructureKind.Arch)
                    reach = Mathf.Max(reach, (float)(u.Height * StarSettings.LoopSize + (u.A - u.B).Length) + 1.2f);
            }
            maximum = Mathf.Max(maximum, reach);
            Vector4 rect;
            // An empty or off-screen rectangle means no draw, and the slot is not used.
            if (!ScreenRect(offset, maximum * radius, view, tanX, tanY, margin, out rect)) return false;

            double visible = 1.0;
            // Fills _occ for the shader and gives the smallest fraction of the disc left visible
            // by any body overlapping it, which sets the corona veil.
            FillOccluders(body, offset, radius, view.position, inverseScale, profile.Temperature, out visible);
            float veil = (float)KSPVE.Pure.Stars.StarOptics.CoronaVisibility(visible);

            while (_blocks.Count <= index) _blocks.Add(new MaterialPropertyBlock());
            // The slot is indexed by draw order, so the blocks grow at most to MaxStars.
            MaterialPropertyBlock block = _blocks[index];
            block.SetVector(RectId, rect);
            // The star centre relative to the camera, with the scaled radius packed in w.
            block.SetVector(CenterId, new Vector4(offset.x, offset.y, offset.z, radius));
            // The view basis, so the shader can rebuild each pixel's ray.
            block.SetVector(RightId, view.right);
            block.SetVector(UpId, view.up);
            block.SetVector(ForwardId, view.forward);
            block.SetVector(MXId, axisX);
            block.SetVector(MYId, axisY);
            block.SetVector(MZId, axisZ);
            // Time is wrapped at 100000 seconds to keep float precision in the shader. The
            // tangents and the extent travel with it.
            block.SetVector(RayId, new Vector4(tanX, tanY, maximum, (float)(Time.unscaledTime % 100000d)));
            block.SetVector(LookId, new Vector4((float)profile.Temperature, (float)profile.DiscRadiance,
                (float)(int)starView, (float)StarSettings.Visibility));
            block.SetFloat(EclipseVeilId, veil);

            // The magnetic structures from the scene solver, scaled by the user's loop size.
            int count = 0;
            if (prominences)
            {
                foreach (StarStructure structure in snapshot.Structures)
                {
                    // continue rather than break: non-arch structures are skipped, and filling
                    // stops at StructureMax.
                    if (structure.Kind != StructureKind.Arch || count >= StructureMax) continue;
                    // A copy of the structure, so scaling it here never touches the cached
                    // snapshot.
                    StarStructure drawn = structure;
                    float renderZoom = (float)StarSettings.LoopSize;
                    // Height grows linearly with the loop size but width only by its square root.
                    // Example: LoopSize 4 makes loops four times taller and twice as wide.
                    drawn.Height *= renderZoom;
                    drawn.Width *= Mathf.Sqrt(renderZoom);
                    _strA[count] = new Vector4((float)drawn.A.X, (float)drawn.A.Y, (float)drawn.A.Z, 0f);
                    _strB[count] = new Vector4((float)drawn.B.X, (float)drawn.B.Y, (float)drawn.B.Z, (float)drawn.Height);
                    _strC[count] = new Vector4((float)drawn.Width, (float)drawn.Ribbon, (float)drawn.Nest, (float)drawn.Brightness);
                    // The seed is reduced modulo 997 so it stays small enough for float precision.
                    _strD[count] = new Vector4((float)drawn.Opacity, (float)drawn.Erupt, (float)(drawn.Seed % 997.0), 0f);
                    count++;
                }
            }
            // Only y, the structure count, and w are set. w is 2*tanY/pixelHeight, the height of
            // one pixel on the view plane at unit distance.
            block.SetVector(CountsId, new Vector4(0f, count, 0f, 2f * tanY / Mathf.Max(_camera.pixelHeight, 1)));
            // Full-length arrays are sent each time. The count in CountsId tells how many entries
            // this star filled.
            block.SetVectorArray(StrAId, _strA);
            block.SetVectorArray(StrBId, _strB);
            block.SetVectorArray(StrCId, _strC);
            block.SetVectorArray(StrDId, _strD);
            block.SetVectorArray(OccId, _occ);

            // One instance of the quad with an identity matrix. Where it lands on screen comes
            // from the rectangle in the block.
            _buffer.DrawProcedural(Matrix4x4.identity, _material, 0, MeshTopology.Triangles,
                QuadVertices, 1, block);
            return true;
        }

        private int FillOccluders(CelestialBody star, Vector3 starCenter, float starRadius, Vector3 eye,
            double inverseScale, double temperature, out double visibleFraction)
        {
            visibleFraction = 1.0;
            for (int i = 0; i < OccluderMax; i++) _occ[i] = Vector4.zero;
            float starDistance = starCenter.magnitude;
            // The star's angular radius in radians. The ratio is clamped at 1 so Asin stays
            // defined.
            double sunRadius = Math.Asin(Math.Min(1.0, starRadius / starDistance));
            // Only bodies within 4.5 disc radii of the star can notch its corona; filtering keeps the
            // candidates few.
            var candidates = new List<KeyValuePair<float, Vector4>>();
            List<CelestialBody> bodies = FlightGlobals.Bodies;
            for (int i = 0; i < bodies.Count; i++)
            {
                CelestialBody body = bodies[i];
                if (body == null || body == star || body.scaledBody == null) continue;
                Vector3 position = body.scaledBody.transform.position - eye;
                // A body whose scaled radius holds the camera is not a notch in the disc.
                float occluderRadius = (float)(body.Radius * inverseScale);
                float distance = position.magnitude;
                // Bodies farther than the star, or on the camera's side away from it (non-positive
                // dot product), cannot pass in front of it.
                if (distance <= occluderRadius) continue;
                if (distance >= starDistance) continue;
                if (Vector3.Dot(position, starCenter) <= 0f) continue;
                double occluderAngularRadius = Math.Asin(Math.Min(1.0, occluderRadius / distance));
                double angle = Math.Acos(Math.Max(-1.0, Math.Min(1.0,
                    (double)Vector3.Dot(position, starCenter) / (distance * starDistance))));
                // Keeps bodies within 4.5 star radii plus their own angular radius. Example: star
                // 0.01 rad, body 0.005 rad, separation 0.05 rad, limit 0.045 + 0.005 = 0.05, so it
                // is kept.
                if (angle > sunRadius * 4.5 + occluderAngularRadius) continue;
                candidates.Add(new KeyValuePair<float, Vector4>(distance,
                    new Vector4(position.x, position.y, position.z, occluderRadius)));
                // Only a real overlap of the two discs lowers the visible fraction. The minimum
                // over all such bodies is kept, not a product.
                if (angle < sunRadius + occluderAngularRadius)
                    visibleFraction = Math.Min(visibleFraction, KSPVE.Pure.Stars.StarOptics.DiscVisibleFraction(sunRadius, occluderAngularRadius, angle, temperature));
            }
            // Nearest first, so when more than OccluderMax bodies qualify, the farthest are
            // dropped.
            candidates.Sort((a, b) => a.Key.CompareTo(b.Key));
            int written = Math.Min(candidates.Count, OccluderMax);
            for (int i = 0; i < written; i++) _occ[i] = candidates[i].Value;
            return written;
        }

        /// <summary>The part of the screen that must be drawn: the smallest rectangle that contains every
        /// pixel ray passing within the given radius of the centre, computed independently per axis.</summary>
        private static bool ScreenRect(Vector3 center, float radius, Transform view, float tanX, float tanY,
            Vector2 margin, out Vector4 rect)
        {
            rect = new Vector4(-1f, -1f, 1f, 1f);
            // 1.0201 is 1.01 squared. With the camera within 1.01 star radii, the whole screen is
            // drawn.
            if (center.sqrMagnitude <= radius * radius * 1.0201f) return true;
            float z = Vector3.Dot(center, view.forward);
            float minX, maxX, minY, maxY;
            if (!AxisRange(Vector3.Dot(center, view.right), z, radius, tanX, out minX, out maxX)) return false;
            if (!AxisRange(Vector3.Dot(center, view.up), z, radius, tanY, out minY, out maxY)) return false;
            // The per-axis ranges are padded by the margin and clamped to the -1..1 screen range.
            rect = new Vector4(Mathf.Max(-1f, minX - margin.x), Mathf.Max(-1f, minY - margin.y),
                Mathf.Min(1f, maxX + margin.x), Mathf.Min(1f, maxY + margin.y));
            return true;
        }

        /// <summary>
        /// Works in one screen axis. It finds the angular half-width of a sphere of the given
        /// radius around the projected centre, then maps the two edge angles to -1..1 through tan.
        /// Example: c 0, z 10, radius 1, tan 0.577 gives phi 0.1002 and a range of ±0.174.
        /// </summary>
        private static bool AxisRange(float c, float z, float radius, float tan, out float min, out float max)
        {
            min = -1f;
            max = 1f;
            float distance = Mathf.Sqrt(c * c + z * z);
            // The camera is inside the sphere as seen in this plane, so the whole axis is covered.
            if (distance <= radius) return true;
            float center = Mathf.Atan2(c, z);
            float phi = Mathf.Asin(radius / distance);
            float lo = center - phi;
            float hi = center + phi;
            // The whole angular range lies beyond 90 degrees on one side, behind the camera in
            // this axis, so nothing is drawn.
            if (lo >= (float)(Math.PI / 2.0) || hi <= -(float)(Math.PI / 2.0)) return false;
            // An edge past -90 degrees keeps the range open to the screen border rather than
            // taking a tangent that wraps.
            if (lo > -(float)(Math.PI / 2.0)) min = Mathf.Max(-1f, Mathf.Tan(lo) / tan);
            if (hi < (float)(Math.PI / 2.0)) max = Mathf.Min(1f, Mathf.Tan(hi) / tan);
            // False when the clamped range has collapsed, as when the sphere lies wholly off one
            // side of the screen.
            return min < max;
        }

        private void OnPostRender()
        {
            // The buffer is removed after every render and added again by the next OnPreRender
            // that draws something.
            Detach();
        }

        private void OnDisable()
        {
            Detach();
        }

        private void OnDestroy()
        {
            Detach();
            // Releases the buffer and destroys the material this component created.
            if (_buffer != null) _buffer.Release();
            if (_material != null) UnityEngine.Object.Destroy(_material);
        }

        private void Detach()
        {
            // Safe to call repeatedly. It does nothing unless the buffer is known to be attached.
            if (!_attached || _camera == null) return;
            _camera.RemoveCommandBuffer(UnityRendering.CameraEvent.AfterForwardAlpha, _buffer);
            _attached = false;
        }

        /// <summary>
        /// Holds a star's last snapshot with the realtime and game time it was taken at, which Draw
        /// compares against its refresh limits.
        /// </summary>
        private sealed class SceneCache
        {
            public StarScene Scene;
            public float RealTime;
            public double Ut;
        }
    }
}
