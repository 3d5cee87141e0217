using System;
using System.Collections.Generic;
using UnityEngine;
using KSPVE.Pure.Config;
using KSPVE.Pure.Space;
using Double3 = KSPVE.Pure.Numerics.Double3;

namespace KSPVE.Space
{
    /// <summary>
    /// Solid rocks in flight. The rings, belts and disks drawn around a body have no collider, so
    /// a vessel flying into one met nothing at all. Around the body the active vessel orbits, the
    /// rocks of each such field near the vessel are placed as kinematic colliders moving with the
    /// field, and a vessel that sweeps through one is destroyed.
    ///
    /// Bounded to 600 live instances, nearest first.
    /// </summary>
    internal static class SolidRockDriver
    {
        private const int MaxRocks = 600;
        private const float ScanInterval = 0.25f;
        private const int ShapeVariants = 16;

        private static readonly Dictionary<long, Instance> Live =
            new Dictionary<long, Instance>();

        private static readonly List<SolidRock> Found =
            new List<SolidRock>();

        private static readonly List<long> Gone =
            new List<long>();

        private static readonly DiskGap[] GapBuffer = new DiskGap[DiskGaps.Max];

        private static Mesh[] _shapes;
        private static Material _material;
        private static MaterialPropertyBlock _tint;

        private static float _nextScan;
        private static bool _failed;
        private static Guid _vessel;

        public static void FixedUpdate()
        {
            // After one exception the rocks stay off for the rest of the session.
            if (_failed)
            {
                return;
            }

            try
            {
                Vessel vessel = HighLogic.LoadedSceneIsFlight ? FlightGlobals.ActiveVessel : null;
                Core.Engine engine = Core.Engine.Instance;

                // On-rails warp moves the vessel without physics, so the rocks are cleared then;
                // physics warp keeps them.
                bool warping = TimeWarp.WarpMode == TimeWarp.Modes.HIGH
                    && TimeWarp.CurrentRate > 1f;
                // A packed vessel is on rails as well, so it meets no collider either.
                if (vessel == null || vessel.packed || warping
                    || engine == null
                    || !engine.Settings.Get(CoreSettings.Enabled))
                {
                    if (Live.Count > 0) Clear();
                    return;
                }

                // A new active vessel starts with no rocks and scans at once.
                if (vessel.id != _vessel)
                {
                    Clear();
                    _vessel = vessel.id;
                    _nextScan = 0f;
                }

                double ut = Planetarium.GetUniversalTime();

                // Scans run only every ScanInterval of game time; Move still runs every physics
                // step, carrying each rock forward from its last scan.
                if (Time.time >= _nextScan)
                {
                    _nextScan = Time.time + ScanInterval;
                    Scan(vessel, ut);
                }

                Move(vessel, ut);
            }
            catch (Exception e)
            {
                _failed = true;
                Clear();
                Core.Log.Exception("Solid rocks failed; they are off for this session", e);
            }
        }

        /// <summary>
        /// Tops up the rock pools from each hole's ledger. Instances that have left it or that no
        /// longer match the hole are removed. The definition is re-read every pass because an
        /// animation is changing them continuously.
        /// </summary>
        private static void Scan(Vessel active, double ut)
        {
            // Mark and sweep: an instance no field reports this pass, including one whose body the
            // vessel has left, is removed at the end.
            foreach (Instance instance in Live.Values)
            {
                instance.Seen = false;
            }

            List<BlackHoleDefinition> holes = BlackHoles.Definitions;
            for (int i = 0; i < holes.Count; ++i)
            {
                BlackHoleDefinition hole = holes[i];
                if (!hole.Enabled || hole.RockCollisions == RockCollisions.Off
                    || hole.Rocks <= 0 || !HasRocks(hole.Kind))
                {
                    continue;
                }

                CelestialBody body = hole.Body;
                if (body == null || active.mainBody != body)
                {
                    continue;
                }

                Frame frame = FrameOf(hole, body);
                // The vessel in the field's own axes, the coordinates SolidRocks.Near searches
                // around.
                Vector3d offset = active.CoMD - frame.Origin;
                Double3 local = new Double3(
                    Vector3d.Dot(offset, frame.T),
                    Vector3d.Dot(offset, frame.B),
                    Vector3d.Dot(offset, frame.N));

                Found.Clear();
                // Seeded by body name and slot, so a field yields the same rock ids from scan to
                // scan and a live rock is matched rather than recreated.
                SolidRocks.Near(ShapeOf(hole, body), hole.RockCollisions, hole.Rocks,
                    body.gravParameter, hole.Spin < 0 ? -1 : +1,
                    hole.SolidRockSpacing, hole.SolidRockSize, hole.RockSizeSpread,
                    SolidRocks.Seed(hole.BodyName, hole.Slot), ut, local,
                    hole.SolidRockRange, Found);

                // Nearest first, so the cap keeps the ones the pilot can actually see rather than
                // an arbitrary slice by ledger order.
                Found.Sort((a, b) => ((a.Position - local).Length).CompareTo(
                    (b.Position - local).Length));

                for (int n = 0; n < Found.Count; ++n)
                {
                    SolidRock rock = Found[n];
                    Instance instance;
                    if (Live.TryGetValue(rock.Id, out instance))
                    {
                        // The fresh ledger state and the time it holds for; Move extrapolates from
                        // these.
                        instance.Rock = rock;
                        instance.Time = ut;
                        instance.Owner = hole;
                        instance.Seen = true;
                        continue;
                    }

                    // Once full, the rest of this field is skipped; live rocks further down its
                    // list are not marked seen and are removed below, which leaves room for nearer
                    // ones next scan.
                    if (Live.Count >= MaxRocks)
                    {
                        break;
                    }

                    instance = Create(rock, hole);
                    instance.Time = ut;
                    Live[rock.Id] = instance;
                }
            }

            // What is not wanted any more.
            Gone.Clear();
            foreach (KeyValuePair<long, Instance> pair in Live)
            {
                // Go compares equal to null once Unity has destroyed the object, so an instance
                // whose rock was destroyed elsewhere goes too.
                if (!pair.Value.Seen || pair.Value.Go == null)
                {
                    Gone.Add(pair.Key);
                }
            }
            // Removed in a second pass, because the dictionary cannot change while it is
            // enumerated.
            foreach (long id in Gone)
            {
                if (Live[id].Go != null) UnityEngine.Object.Destroy(Live[id].Go);
                Live.Remove(id);
            }
        }

        /// <summary>
        /// Puts every rock at its ledger position and gives it the velocity that holds it there, so
        /// a vessel overtaking or being overtaken meets what it sees rather than something drifting
        /// through.
        /// </summary>
        private static void Move(Vessel active, double ut)
        {
            // The root part's rigidbody gives the vessel's velocity in the scene; without one,
            // nothing is moved.
            Rigidbody rootRigidbody = active.rootPart != null ? active.rootPart.rb : null;
            if (rootRigidbody == null)
            {
                return;
            }

            float dt = Time.fixedDeltaTime;

            // Measured once, before any rock is moved.
            Vector3d vessel_position = active.CoMD;
            Vector3d vessel_velocity = active.obt_velocity;
            foreach (Instance instance in Live.Values)
            {
                if (instance.Go == null)
                {
                    continue;
                }

                CelestialBody body = instance.Owner.Body;
                if (body == null)
                {
                    continue;
                }

                Frame frame = FrameOf(instance.Owner, body);

                // Seconds since the scan that last refreshed this rock.
                double at = ut - instance.Time;
                Double3 position = instance.Rock.PositionAfter(at);
                Double3 velocity = instance.Rock.VelocityAfter(at);
                // The frame is rebuilt every step, since the body and the planetarium's rotation
                // move.
                Vector3d rock = frame.Origin
                    + frame.T * position.X
                    + frame.B * position.Y
                    + frame.N * position.Z;

                // The rock's velocity relative to the vessel; in the scene it moves with the root
                // part's own velocity on top of that.
                Vector3 relative = (Vector3)(frame.T * velocity.X
                    + frame.B * velocity.Y
                    + frame.N * velocity.Z - vessel_velocity);
                Vector3 motion = rootRigidbody.velocity + relative;

                // Grows out from nothing near the edge of the range instead of appearing and
                // vanishing there.
                double range = instance.Owner.SolidRockRange;
                // 0 at the edge of the range, 1 from 85% of it inward, eased by smoothstep below.
                // Example: range 1000 m and a rock at 925 m give 0.5, so half the radius.
                float swell = Mathf.Clamp01(
                    (float)((range - (rock - vessel_position).magnitude) / (0.15 * range)));
                // Never below the 0.01 a new rock is created with.
                float scale = Mathf.Max(instance.Radius * swell * swell * (3 - 2 * swell), 0.01f);
                // The transform is touched only when the size changes by more than 0.1% of the
                // radius.
                if (Mathf.Abs(instance.Go.transform.localScale.x - scale) > 0.001f * instance.Radius)
                {
                    instance.Go.transform.localScale = Vector3.one * scale;
                }

                // A kinematic body takes both the position and the velocity every frame.
                Vector3 world = (Vector3)rock;
                // Placed at this step's position, then MovePosition toward where it will be after
                // dt, so the physics step sees its motion.
                instance.Body.position = world;
                instance.Body.MovePosition(world + motion * dt);

                // The vessel is gone after a hit, so the remaining rocks are left as they are for
                // this step.
                if (Sweep(active, instance, world, relative, dt, scale))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Whether the vessel passed through the rock during this frame, at the closing speed
        /// between the two. A hit is reported and the whole vessel destroyed.
        /// </summary>
        private static bool Sweep(Vessel active, Instance inst,
            Vector3 rock, Vector3 relative, float dt, float size)
        {
            // Only when the rock closes by at least half its size in one step; slower approaches
            // are not tested here.
            if (relative.magnitude * dt < 0.5f * size)
            {
                return false;
            }

            // Closest approach of the two positions over this frame. Testing only the start
            // position let a fast collider step over a rock.
            Vector3 from = (Vector3)active.CoMD - rock;
            // The vessel's motion relative to the rock, opposite to the rock's.
            Vector3 travel = -relative * dt;
            // The fraction of the step at which the two are closest, kept within the step.
            // Example: from (10,0,0) and travel (-20,0,0) give 0.5 and an offset of 0.
            float when = Mathf.Clamp01(
                -Vector3.Dot(from, travel) / Mathf.Max(travel.sqrMagnitude, 1e-9f));
            float offset = (from + travel * when).magnitude;

            // Against the rock's size and half the vessel's largest extent.
            float reach = size
                + 0.5f * Mathf.Max(active.vesselSize.x,
                    Mathf.Max(active.vesselSize.y, active.vesselSize.z));
            if (offset > reach)
            {
                return false;
            }

            string message = string.Format("{0} hit a rock at {1:N0} m/s",
                active.vesselName, relative.magnitude);
            Core.Log.Info(message + string.Format(" ({0}'s {1}, rock radius {2:N0} m).",
                inst.Owner.BodyName, inst.Owner.Kind, inst.Radius));
            ScreenMessages.PostScreenMessage(message, 5f, ScreenMessageStyle.UPPER_CENTER);

            // The whole vessel and not a chunk of it.
            foreach (Part part in active.parts.ToArray())
            {
                part.explode();
            }

            // Tells Move to stop moving rocks for this step.
            return true;
        }

        /// <summary>Whether objects of this kind have a rock field.</summary>
        private static bool HasRocks(SpaceObjectKind kind)
        {
            return kind == SpaceObjectKind.DebrisDisk
                || kind == SpaceObjectKind.AsteroidBelt
                || kind == SpaceObjectKind.ProtoplanetaryDisk;
        }

        /// <summary>
        /// The field's frame: the body's position as origin and the field's plane as axes, in
        /// world coordinates.
        /// </summary>
        private static Frame FrameOf(BlackHoleDefinition hole, CelestialBody body)
        {
            Vector3d normal = hole.Normal.normalized;
            // A helper axis not nearly along the normal keeps the cross product away from zero:
            // up, unless |normal.y| is 0.99 or more.
            Vector3d t = Vector3d.Cross(normal,
                Math.Abs(normal.y) < 0.99 ? Vector3d.up : Vector3d.right).normalized;
            // t, b and normal are of unit length and at right angles to each other.
            Vector3d b = Vector3d.Cross(normal, t);

            return new Frame
            {
                Origin = body.position,
                T = Planetarium.Rotation * t,
                B = Planetarium.Rotation * b,
                N = Planetarium.Rotation * normal,
            };
        }

        /// <summary>The ring's gaps as it wants them, in the same scaled unit the bands are drawn in.</summary>
        private static RockFieldShape ShapeOf(BlackHoleDefinition hole, CelestialBody body)
        {
            // Turns the field's shader units into metres, so the rocks match the drawn bands.
            double unit = SpaceObjects.ShaderUnitMeters(hole.Kind,
                hole.HorizonMeters(body), hole.DiskOuter);

            var shape = new RockFieldShape
            {
                Kind = hole.Kind,
                Inner = hole.DiskInner * unit,
                Outer = hole.DiskOuter * unit,
                Thickness = hole.DiskThickness,
                Spread = hole.RockSpread,
            };

            // The utility expands the authored rings and singleton gaps before the shader sees them.
            int combined = DiskGaps.Fill(hole.DiskInner, hole.DiskOuter,
                hole.Rings, hole.RingDepth, hole.RingWidth, hole.Gaps,
                hole.GapWidths, hole.GapDepths, GapBuffer);
            // A fresh array, because GapBuffer is shared and the next call overwrites it.
            shape.Gaps = new DiskGap[combined];
            for (int n = 0; n < combined; ++n)
            {
                // Radius and width scale to metres; depth has no unit.
                shape.Gaps[n] = new DiskGap(
                    GapBuffer[n].Radius * unit,
                    GapBuffer[n].Width * unit,
                    GapBuffer[n].Depth);
            }
            shape.GapCount = combined;

            return shape;
        }

        private struct Frame
        {
            public Vector3d Origin;
            public Vector3d T;
            public Vector3d B;
            public Vector3d N;
        }

        private sealed class Instance
        {
            public GameObject Go;
            public Rigidbody Body;
            public SolidRock Rock;
            public double Time;
            public BlackHoleDefinition Owner;
            public float Radius;
            public bool Seen;
        }

        // MARK: objects

        private static Instance Create(SolidRock rock, BlackHoleDefinition hole)
        {
            EnsureAssets();

            // Through ulong, so a negative id still picks 0 to 15. Example: id -1 gives 15.
            int shape = (int)((ulong)rock.Id % ShapeVariants);

            var go = new GameObject("KSPVE rock");
            go.layer = 0; // Default layer

            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = _shapes[shape];

            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _material;

            // Shared and coloured through a property block rather than a material of its own.
            var albedo = Mathf.Clamp01((float)hole.RockAlbedo * 2f);
            _tint.SetColor("_Color", new Color(
                (float)hole.RockColor.X * albedo,
                (float)hole.RockColor.Y * albedo,
                (float)hole.RockColor.Z * albedo,
                1));
            renderer.SetPropertyBlock(_tint);

            var collider = go.AddComponent<MeshCollider>();
            collider.sharedMesh = _shapes[shape];
            collider.convex = true;

            // Kinematic: the rock is moved by the field's pattern, not by physics.
            var rb = go.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.interpolation = RigidbodyInterpolation.None;
            // The continuous mode Unity allows on a kinematic body.
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;

            // Seeded from the id's low 31 bits: never negative, and the same rock gets the same
            // turn each time it is made.
            var random = new System.Random((int)(rock.Id & 0x7FFFFFFF));
            go.transform.rotation = Quaternion.Euler(
                (float)random.NextDouble() * 360f,
                (float)random.NextDouble() * 360f,
                (float)random.NextDouble() * 360f);

            // Small until the first pass puts it at its real position and size, so nothing appears
            // in the wrong place for a frame.
            go.transform.localScale = Vector3.one * 0.01f;

            return new Instance
            {
                Go = go,
                Body = rb,
                Rock = rock,
                Owner = hole,
                Radius = (float)rock.Radius,
                Seen = true,
            };
        }

        /// <summary>Built once, shared by every instance: sixteen distinct shapes.</summary>
        private static void EnsureAssets()
        {
            if (_shapes != null)
            {
                return;
            }

            _shapes = new Mesh[ShapeVariants];
            for (int i = 0; i < ShapeVariants; ++i)
            {
                _shapes[i] = RockMesh(i);
            }

            // Falls back to built-in shaders when the first is not found.
            _material = new Material(
                Shader.Find("KSP/Diffuse")
                ?? Shader.Find("Diffuse")
                ?? Shader.Find("Standard"));
            _material.mainTexture = UnityEngine.Texture2D.whiteTexture;
            _tint = new MaterialPropertyBlock();
        }

        /// <summary>
        /// An icosahedron with each face split four ways, stretched unevenly and with facets carved
        /// into it, so a chunk reads as a rock rather than as a sphere. Seeded, so a variant is the
        /// same mesh in every session.
        /// </summary>
        private static Mesh RockMesh(int variant)
        {
            var random = new System.Random(9173 + variant * 7919);
            // With the golden ratio, (±1, ±golden, 0) and its cyclic turns are the twelve corners
            // of an icosahedron.
            float golden = (1f + Mathf.Sqrt(5f)) * 0.5f;

            var points = new List<Vector3>
            {
                new Vector3(-1, golden, 0), new Vector3(1, golden, 0),
                new Vector3(-1, -golden, 0), new Vector3(1, -golden, 0),
                new Vector3(0, -1, golden), new Vector3(0, 1, golden),
                new Vector3(0, -1, -golden), new Vector3(0, 1, -golden),
                new Vector3(golden, 0, -1), new Vector3(golden, 0, 1),
                new Vector3(-golden, 0, -1), new Vector3(-golden, 0, 1),
            };
            for (int i = 0; i < points.Count; ++i)
            {
                // Onto the unit sphere, so the midpoints and cuts below work against a radius of
                // 1.
                points[i] = points[i].normalized;
            }

            int[] triangles =
            {
                0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11,
                1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8,
                3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9,
                4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1,
            };

            // Each face split once into four, sharing the midpoints of its edges with its neighbours.
            var midpoints = new Dictionary<long, int>();
            int Mid(int a, int b)
            {
                // An order-independent key, so an edge shared by two faces gets one midpoint.
                // Example: 5,2 and 2,5 both give (2 << 32) | 5.
                long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                int found;
                if (midpoints.TryGetValue(key, out found))
                {
                    return found;
                }
                // Pushed back out to the sphere rather than left on the flat edge.
                points.Add(((points[a] + points[b]) * 0.5f).normalized);
                midpoints[key] = points.Count - 1;
                return points.Count - 1;
            }
            var polygons = new List<int>();
            for (int i = 0; i < triangles.Length; i += 3)
            {
                int p = triangles[i];
                int q = triangles[i + 1];
                int r = triangles[i + 2];
                int a = Mid(p, q);
                int b = Mid(q, r);
                int c = Mid(r, p);
                // Three corner triangles and a middle one, all keeping the parent's winding: 20
                // faces become 80 over 42 points.
                polygons.AddRange(new[]
                {
                    p, a, c,   q, b, a,   r, c, b,   a, b, c,
                });
            }

            // Flattened and thinned along two axes, so the shape is uneven rather than round.
            var stretch = new Vector3(
                1f,
                (float)(0.7 + 0.3 * random.NextDouble()),
                (float)(0.55 + 0.35 * random.NextDouble()));

            // Facets carved out of it along six random directions.
            var cuts = new Vector3[6];
            for (int i = 0; i < cuts.Length; ++i)
            {
                cuts[i] = new Vector3(
                    (float)random.NextDouble() - 0.5f,
                    (float)random.NextDouble() - 0.5f,
                    (float)random.NextDouble() - 0.5f).normalized;
            }

            for (int i = 0; i < points.Count; ++i)
            {
                var p = points[i];
                var cut = 1f;
                foreach (Vector3 facet in cuts)
                {
                    // Only points facing a cut are pulled in: by 18% when facing it squarely, and
                    // quickly less away from its axis.
                    cut -= 0.18f * Mathf.Pow(Mathf.Max(Vector3.Dot(p, facet), 0f), 4);
                }
                points[i] = Vector3.Scale(p * cut, stretch);
            }

            // No vertex is shared, so RecalculateNormals gives flat facets: 80 faces, 240
            // vertices.
            var vertices = new Vector3[polygons.Count];
            var indices = new int[polygons.Count];
            for (int i = 0; i < polygons.Count; ++i)
            {
                vertices[i] = points[polygons[i]];
                indices[i] = i;
            }

            var mesh = new Mesh();
            mesh.name = "KSPVE rock " + variant;
            mesh.vertices = vertices;
            mesh.triangles = indices;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void Clear()
        {
            foreach (Instance instance in Live.Values)
            {
                // Objects already destroyed elsewhere are skipped.
                if (instance.Go != null) UnityEngine.Object.Destroy(instance.Go);
            }
            Live.Clear();
        }
    }
}
