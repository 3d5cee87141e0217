using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Double3 = KSPVE.Pure.Numerics.Double3;
using OrbitPath = KSPVE.Pure.Space.Orbits.OrbitPath;
using OrbitPaths = KSPVE.Pure.Space.Orbits.OrbitPaths;
using PathBody = KSPVE.Pure.Space.Orbits.PathBody;

namespace KSPVE.Space
{
    /// <summary>
    /// Draws the orbit of every celestial body as a line in the map view and the tracking station.
    ///
    /// The paths are computed on a worker from each body's state relative to its parent, then
    /// drawn as one line mesh on the planetarium camera. Each line is placed every frame about the
    /// barycentre of the bodies its path is centred on, either single bodies or whole systems, and
    /// fades from its first point to its last.
    /// </summary>
    internal static class OrbitPathOverlay
    {
        /// <summary>Refresh period: seconds of real time, so it never stops while paused or warping.</summary>
        private const float RefreshSeconds = 4f;

        /// <summary>The layer the planetarium camera draws orbit lines on.</summary>
        private const int Layer = 9;

        /// <summary>Alpha at the first point of a line, and at its last.</summary>
        private const float NearAlpha = 1f;
        private const float FarAlpha = 0.3f;

        private static readonly List<Line> _lines = new List<Line>();

        /// <summary>Every body's path, computed on a worker. Null when none is in flight.</summary>
        private static Task<OrbitPath[]> _job;

        /// <summary><see cref="FlightGlobals.Bodies"/> as it was when the job began, so the result can be tied back to bodies.</summary>
        private static List<CelestialBody> _jobBodies;

        /// <summary>
        /// <see cref="FlightGlobals.Bodies"/> as it was when the job whose geometry is drawn began,
        /// aligned with that geometry.
        /// </summary>
        private static List<CelestialBody> _bodies;

        private static Double3[] _points = new Double3[0];

        /// <summary>The vertex buffer of the line mesh, one vertex per path point.</summary>
        private static Vector3[] _vertices = new Vector3[0];

        private static Mesh _mesh;
        private static Material _material;
        private static float _nextRefresh;
        private static bool _errorLogged;

        /// <summary>The universal time the last refresh was started at.</summary>
        private static double _stateTime = double.NaN;

        /// <param name="enabled">Whether the player wants the lines at all. OFF makes this draw nothing and the feature stays out of the way.</param>
        public static void Update(bool enabled)
        {
            // Fewer than two bodies leave nothing orbiting anything, and the lines exist only on
            // the planetarium camera, so outside the map and the tracking station there is nothing
            // to do.
            if (!enabled || FlightGlobals.fetch == null
                || FlightGlobals.Bodies == null || FlightGlobals.Bodies.Count <= 1
                || (!MapView.MapIsEnabled && HighLogic.LoadedScene != GameScenes.TRACKSTATION)
                || PlanetariumCamera.Camera == null)
            {
                return;
            }
            try
            {
                // Collect before Refresh, so a finished job is taken and cleared in the same frame
                // a new one may start; Draw last, so new geometry is placed before it is shown.
                Collect();
                Refresh();
                Draw();
            }
            catch (Exception e)
            {
                // One flag for both kinds of failure: after the first is logged, later ones pass
                // silently.
                if (_errorLogged) return;
                _errorLogged = true;
                Core.Log.Exception("Drawing orbit paths failed (logged once)", e);
            }
        }

        /// <summary>
        /// Starts the next computation of every body's path on a worker when one is due, so the
        /// game never waits for it.
        /// </summary>
        private static void Refresh()
        {
            double ut = Planetarium.GetUniversalTime();

            // Held off while a job runs, until the period is up, and while the clock stands still.
            if (_job != null || Time.realtimeSinceStartup < _nextRefresh
                || (_lines.Count > 0 && ut == _stateTime))
            {
                return;
            }
            // The period counts from when a job starts, not from when it ends.
            _nextRefresh = Time.realtimeSinceStartup + RefreshSeconds;
            // _stateTime starts as NaN, which equals no time, so the first refresh is never held
            // off by the clock.
            _stateTime = ut;

            var bodies = FlightGlobals.Bodies;

            // A body without a parent of its own (the sun) gets -1: a reference frame, not a path.
            var input = new PathBody[bodies.Count];
            for (int i = 0; i < bodies.Count; i++)
            {
                CelestialBody body = bodies[i];
                CelestialBody parent = body.orbitDriver != null && body.orbit != null ? body.orbit.referenceBody : null;
                // A parent missing from the list, or a body that is its own parent, also counts as
                // a frame.
                int index = parent != null && parent != body ? bodies.IndexOf(parent) : -1;
                if (index < 0)
                {
                    input[i] = new PathBody(-1, body.gravParameter, Double3.Zero, Double3.Zero);
                    continue;
                }

                // Relative to the parent and in the Zup frame; Draw maps the points back through
                // the same frame's axes.
                Vector3d local = Planetarium.Zup.WorldToLocal(body.orbit.pos);
                Vector3d velocity = Planetarium.Zup.WorldToLocal(body.orbit.vel);
                input[i] = new PathBody(index, body.gravParameter,
                    new Double3(local.x, local.y, local.z),
                    new Double3(velocity.x, velocity.y, velocity.z));
            }

            // A copy, so path.Body and the centre indices keep meaning the same bodies even if the
            // game's list changes while the job runs.
            _jobBodies = new List<CelestialBody>(bodies);
            _job = Task.Run(() => OrbitPaths.Compute(input));
        }

        /// <summary>Takes the last refresh once one has been computed and turns it into geometry.</summary>
        private static void Collect()
        {
            if (_job == null || !_job.IsCompleted)
            {
                return;
            }

            // Cleared before the fault check, so a failed job does not hold off every later
            // refresh.
            Task<OrbitPath[]> job = _job;
            _job = null;
            if (job.IsFaulted)
            {
                if (!_errorLogged)
                {
                    _errorLogged = true;
                    Core.Log.Exception("Computing orbit paths failed (logged once)", job.Exception);
                }
                return;
            }

            OrbitPath[] paths = job.Result;
            _bodies = _jobBodies;
            _lines.Clear();

            int total = 0;
            foreach (OrbitPath path in paths)
            {
                total += path.Points.Length;
            }
            // Buffers only grow; entries past total belong to no segment.
            if (_points.Length < total)
            {
                _points = new Double3[total];
                _vertices = new Vector3[total];
            }

            // One vertex buffer for all lines, each pair of neighbouring points one segment.
            var colors = new Color[_vertices.Length];
            var indices = new List<int>(2 * total);
            int first = 0;
            foreach (OrbitPath path in paths)
            {
                // Under two points there is no segment, and skipping them keeps line.Count - 1
                // above zero for the fade.
                if (path.Points.Length < 2)
                {
                    continue;
                }
                CelestialBody body = _bodies[path.Body];
                Color color = body.orbitDriver != null && body.orbitDriver.Renderer != null
                    ? body.orbitDriver.Renderer.orbitColor
                    : new Color(0.85f, 0.85f, 0.85f);

                var line = new Line
                {
                    Centre = path.CentreBodies,
                    Whole = path.CentreWholeSystems,
                    First = first,
                    Count = path.Points.Length,
                };
                _lines.Add(line);

                for (int i = 0; i < line.Count; i++)
                {
                    _points[first] = path.Points[i];
                    // Example: with 5 points, point 2 gets alpha 0.65, halfway between 1 and 0.3.
                    color.a = Mathf.Lerp(NearAlpha, FarAlpha, (float)i / (line.Count - 1));
                    colors[first] = color;

                    if (i > 0)
                    {
                        // Pairs start at a line's second point, so no segment joins one line's end
                        // to the next line's start. Example: 3 points from vertex 10 give 10-11
                        // and 11-12.
                        indices.Add(first - 1);
                        indices.Add(first);
                    }
                    first++;
                }
            }

            if (_mesh == null)
            {
                // 32-bit indices, because all lines together can pass the 65535 vertices that
                // 16-bit indices reach.
                _mesh = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                _mesh.MarkDynamic();
            }
            _mesh.Clear();
            // These positions are stale; Draw rewrites every line's run later in the same update,
            // before the mesh is drawn.
            _mesh.vertices = _vertices;
            _mesh.colors = colors;
            _mesh.SetIndices(indices.ToArray(), MeshTopology.Lines, 0);
            // Large enough that the mesh is never culled, since Draw moves the vertices every
            // frame without recalculating bounds.
            _mesh.bounds = new Bounds(Vector3.zero, new Vector3(1e18f, 1e18f, 1e18f));
        }

        /// <summary>Positions the last results in the scene camera's space and draws them.</summary>
        private static void Draw()
        {
            if (_lines.Count == 0 || _bodies == null)
            {
                return;
            }

            // Each body's mass and mass-weighted position, added to itself and to every ancestor,
            // so that a line centred on a whole system can be placed about that system's barycentre.
            int bodyCount = _bodies.Count;
            if (_systemMu.Length < bodyCount)
            {
                _systemMu = new double[bodyCount];
                _systemPosition = new Vector3d[bodyCount];
            }
            for (int i = 0; i < bodyCount; i++)
            {
                _systemMu[i] = 0;
                _systemPosition[i] = Vector3d.zero;
            }
            for (int i = 0; i < bodyCount; i++)
            {
                CelestialBody body = _bodies[i];
                // Floored at 1e-30 so a massless body still counts and no centre divides by zero.
                double mu = Math.Max(body.gravParameter, 1e-30);
                // A barycentre is the mass-weighted sum over the total mass. Example: mu 3 at x 0
                // and mu 1 at x 4 give x 1.
                Vector3d weighted = body.position * mu;

                int node = i;
                // At most 16 steps up the chain, so a loop in the parent links cannot hang the
                // frame.
                for (int hops = 0; node >= 0 && hops < 16; ++hops)
                {
                    _systemMu[node] += mu;
                    _systemPosition[node] += weighted;
                    CelestialBody node_body = _bodies[node];
                    CelestialBody parent = node_body.orbitDriver != null && node_body.orbit != null ? node_body.orbit.referenceBody : null;
                    node = parent != null && parent != node_body ? _bodies.IndexOf(parent) : -1;
                }
            }

            // The Zup frame's axes, swizzled to xzy like the world vectors here, carrying a path
            // point back to a world offset.
            Vector3d x = Planetarium.Zup.X.xzy;
            Vector3d y = Planetarium.Zup.Y.xzy;
            Vector3d z = Planetarium.Zup.Z.xzy;
            foreach (Line line in _lines)
            {
                double centremass = 0;
                Vector3d centre = Vector3d.zero;
                for (int i = 0; i < line.Centre.Length; ++i)
                {
                    int body_index = line.Centre[i];
                    if (line.Whole[i])
                    {
                        centremass += _systemMu[body_index];
                        centre += _systemPosition[body_index];
                    }
                    else
                    {
                        double mu = Math.Max(_bodies[body_index].gravParameter, 1e-30);
                        centremass += mu;
                        centre += _bodies[body_index].position * mu;
                    }
                }
                centre /= centremass;

                for (int at = line.First; at < line.First + line.Count; ++at)
                {
                    Double3 local = _points[at];
                    // Only the centre follows the bodies every frame; the path's shape stays as
                    // last computed until the next refresh.
                    _vertices[at] = ScaledSpace.LocalToScaledSpace(centre + x * local.X + y * local.Y + z * local.Z);
                }
            }
            _mesh.vertices = _vertices;

            if (_material == null)
            {
                _material = new Material(Shader.Find("KSP/Particles/Additive"));
            }

            // DrawMesh draws for one frame only, so this runs every update; the camera argument
            // keeps the lines off every other camera.
            Graphics.DrawMesh(_mesh, Matrix4x4.identity, _material, Layer, PlanetariumCamera.Camera, 0,
                null, UnityEngine.Rendering.ShadowCastingMode.Off, false);
        }

        private static double[] _systemMu = new double[0];
        private static Vector3d[] _systemPosition = new Vector3d[0];

        /// <summary>One drawn line: its run of vertices and the bodies it is centred on.</summary>
        private sealed class Line
        {
            /// <summary>
            /// Indices into _bodies; Whole[i] says whether Centre[i] counts alone or together with
            /// all its descendants.
            /// </summary>
            public int[] Centre;
            public bool[] Whole;
            public int First;
            public int Count;
        }
    }
}
