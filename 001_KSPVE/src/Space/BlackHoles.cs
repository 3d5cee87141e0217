using System;
using System.Collections.Generic;
using System.Globalization;
using KSPVE.Core;
using KSPVE.Pure.ColorScience;
using KSPVE.Pure.Config;
using KSPVE.Pure.Numerics;
using KSPVE.Pure.Space;
using UnityEngine;

namespace KSPVE.Space
{
    /// <summary>
    /// The black holes and other objects the configs declare: loads them with
    /// the player's edits from user.cfg, places the procedural ones, and keeps
    /// the black hole renderer on the scaled-space camera.
    /// </summary>
    internal static class BlackHoles
    {
        private const string ScaledCameraName = "Camera ScaledSpace";
        public static readonly List<BlackHoleDefinition> Definitions = new List<BlackHoleDefinition>();

        /// <summary>
        /// A body with a SunShaderController on its scaled body counts as a star even when isStar
        /// is false.
        /// </summary>
        public static bool IsStar(CelestialBody b)
            => b != null &&
               (b.isStar || (b.scaledBody != null && b.scaledBody.GetComponent<SunShaderController>() != null));

        /// <summary>
        /// The light source of a heat profile: an explicit body when set, else
        /// the nearest star above in the hierarchy, climbed with a bound and the
        /// star identity also recognized by the sun shader controller.  Falls
        /// back to the planetarium's Sun.
        /// </summary>
        public static CelestialBody LightSourceOf(BlackHoleDefinition hole, CelestialBody body)
        {
            List<CelestialBody> bodies = FlightGlobals.Bodies;
            if (!string.IsNullOrEmpty(hole.LightSource))
            {
                for (int i = 0; i < bodies.Count; i++)
                {
                    if (bodies[i] != null && bodies[i].bodyName == hole.LightSource) return bodies[i];
                }
            }

            CelestialBody b = body.referenceBody;
            // Bounded at 64 steps and stopped if the chain comes back to the starting body, so a
            // cyclic reference hierarchy cannot loop forever.
            for (int depth = 0; b != null && b != body && depth < 64; b = b.referenceBody, depth++)
            {
                if (IsStar(b)) return b;
                // A body that is its own parent ends the climb and is returned even when it is not
                // a star.
                if (b.referenceBody == b) return b;      // the root, whatever it is
            }
            return Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
        }

        /// <summary>
        /// Fills the registry with every object the configs declare, then
        /// overlays the persisted player edits — user overrides merged on top of
        /// the shipped values, user.cfg's own entries loaded last.  A second
        /// Load replaces the registry.
        /// </summary>
        public static void Load(List<ConfigIssue> issues)
        {
            Definitions.Clear();
            CfgNode user = null;
            try
            {
                // If reading user.cfg throws, user stays null and only the shipped configs load.
                List<CfgNode> saved = KspConfig.LoadUserNodes();
                user = saved.Find(n => n.Name == BlackHoleSettings.UserNodeName);
            }
            catch (Exception ex)
            {
                Log.Exception("Reading black hole tweaks from user.cfg failed; using the configs as they are", ex);
            }

            // The procedural rules: the shipped sections, then the player's
            // section from user.cfg.
            ProceduralNode = new CfgNode(ProceduralObjects.Schema.NodeName);
            foreach (ConfigNode c in GameDatabase.Instance.GetConfigNodes(ProceduralObjects.Schema.NodeName))
                ProceduralNode = CfgNode.Overlay(ProceduralNode, KspConfig.ToCfg(c));
            CfgNode procUser = user?.Children.Find(c => c.Name == ProceduralObjects.Schema.NodeName);
            ProceduralEdited = procUser != null;
            if (procUser != null) ProceduralNode = CfgNode.Overlay(ProceduralNode, procUser);
            ProceduralRules = ProceduralObjects.Schema.Resolve(ProceduralNode, issues);
            // Forces a replan on the next Update with the reloaded rules.
            _proceduralPlanned = false;

            var slots = new Dictionary<string, int>();
            var seen = new HashSet<string>();
            foreach (ConfigNode child in GameDatabase.Instance.GetConfigNodes(BlackHoleSettings.Schema.NodeName))
            {
                CfgNode shipped = KspConfig.ToCfg(child);
                string bodyName = shipped.GetLast(BlackHoleSettings.Body.Key)?.Trim();
                // Entries without a body are skipped and take no slot.
                if (string.IsNullOrEmpty(bodyName)) continue;
                int slot;
                // TryGetValue leaves slot at 0 for a body seen for the first time, so a body's
                // shipped entries get slots 0, 1, 2… in database order.
                slots.TryGetValue(bodyName, out slot);
                slots[bodyName] = slot + 1;
                // The slot is written into the shipped node before merging so user overrides can
                // be matched by body and slot, and ResetToConfig later resolves the same slot.
                shipped.SetValue(BlackHoleSettings.Slot.Key, slot.ToString(CultureInfo.InvariantCulture));
                CfgNode merged = BlackHoleSettings.ApplyUserOverrides(shipped, slot, user);
                BlackHoleDefinition def = Resolve(merged, issues);
                def.ConfigNode = shipped;
                def.Edited = !ReferenceEquals(merged, shipped);
                Definitions.Add(def);
                seen.Add(bodyName + "#" + slot);
            }

            if (user != null)
            {
                foreach (CfgNode c in user.Children)
                {
                    string name = c.GetLast(BlackHoleSettings.Body.Key)?.Trim();
                    if (c.Name != BlackHoleSettings.Schema.NodeName || string.IsNullOrEmpty(name)) continue;
                    // HashSet.Add returns false for a body and slot already present: user entries
                    // that overlay a shipped one were merged above, and a repeated user entry
                    // keeps only its first copy.
                    if (!seen.Add(name + "#" + BlackHoleSettings.SlotOf(c))) continue;  // overlay of a shipped one
                    BlackHoleDefinition def = Resolve(c, issues);
                    def.AddedInGame = true;
                    def.Edited = true;
                    Definitions.Add(def);
                }
            }

            if (Definitions.Count > 0)
            {
                Log.Info("Black holes and other objects configured: " +
                         string.Join(", ", Definitions.ConvertAll(d => d.Title).ToArray()) + ".");
            }
        }

        /// <summary>
        /// A definition from a node over its kind's defaults, held in its ranges as the window
        /// holds an edited one.
        /// </summary>
        private static BlackHoleDefinition Resolve(CfgNode node, List<ConfigIssue> issues)
        {
            BlackHoleDefinition def = BlackHoleDefinition.From(BlackHoleSettings.ResolveWithKind(node, issues));
            def.KeepPhysical();
            return def;
        }

        // === State the settings editor edits and persists ===

        public static BlackHoleDefinition Add(string body, SpaceObjectKind kind)
        {
            int slot = 0;
            // One past the highest slot in use, not the count, so gaps left by removals never
            // cause a collision; slots 0 and 2 give 3.
            foreach (BlackHoleDefinition d in Definitions)
                if (d.BodyName == body) slot = Math.Max(slot, d.Slot + 1);
            CfgNode seed = new CfgNode(BlackHoleSettings.Schema.NodeName)
                .Add(BlackHoleSettings.Body.Key, body)
                .Add(BlackHoleSettings.Slot.Key, slot.ToString(CultureInfo.InvariantCulture))
                .Add(BlackHoleSettings.Kind.Key, kind.ToString());
            BlackHoleDefinition def = Resolve(seed, new List<ConfigIssue>());
            def.AddedInGame = true;
            def.Edited = true;
            Definitions.Add(def);
            return def;
        }

        public static void Remove(int index)
        {
            // Shipped objects cannot be removed; for them this is a no-op.
            if (Definitions[index].AddedInGame) Definitions.RemoveAt(index);
        }

        public static void ChangeKind(int index, SpaceObjectKind kind)
        {
            BlackHoleDefinition old = Definitions[index];
            // Only the place (body, slot, mass pick and normal) and the kind carry over; every
            // other setting takes the new kind's defaults. "R" formatting lets numbers round-trip
            // exactly.
            CfgNode seed = new CfgNode(BlackHoleSettings.Schema.NodeName)
                .Add(BlackHoleSettings.Body.Key, old.BodyName)
                .Add(BlackHoleSettings.Slot.Key, old.Slot.ToString(CultureInfo.InvariantCulture))
                .Add(BlackHoleSettings.Kind.Key, kind.ToString())
                .Add(BlackHoleSettings.FindByMass.Key, old.FindByMass.ToString())
                .Add(BlackHoleSettings.MinMass.Key, old.MinMass.ToString("R", CultureInfo.InvariantCulture))
                .Add(BlackHoleSettings.NormalX.Key, old.Normal.x.ToString("R", CultureInfo.InvariantCulture))
                .Add(BlackHoleSettings.NormalY.Key, old.Normal.y.ToString("R", CultureInfo.InvariantCulture))
                .Add(BlackHoleSettings.NormalZ.Key, old.Normal.z.ToString("R", CultureInfo.InvariantCulture));
            BlackHoleDefinition def = Resolve(seed, new List<ConfigIssue>());
            // The shipped node is kept so ResetToConfig can still restore the config values after
            // a kind change.
            def.ConfigNode = old.ConfigNode;
            // A procedural object is kept by the change, as Keep would.
            def.AddedInGame = old.AddedInGame || old.Procedural;
            def.Edited = true;
            Definitions[index] = def;
        }

        /// <summary>
        /// The edited, non-procedural objects turned back into user.cfg nodes,
        /// with the procedural rules as a section of their own when edited.
        /// </summary>
        public static CfgNode UserNode()
        {
            CfgNode node = new CfgNode(BlackHoleSettings.UserNodeName);
            foreach (BlackHoleDefinition d in Definitions)
                if (d.Edited && !d.Procedural) node.AddChild(d.ToUserCfg());
            // Cloned so later SetProceduralRule edits do not change a node already handed out.
            if (ProceduralEdited) node.AddChild(ProceduralNode.Clone());
            return node;
        }

        /// <summary>
        /// Sets one rule of the procedural-objects section and marks the
        /// procedural objects for planning again.
        /// </summary>
        public static void SetProceduralRule(string key, string value)
        {
            ProceduralNode.SetValue(key, value);
            ProceduralEdited = true;
            ProceduralRules = ProceduralObjects.Schema.Resolve(ProceduralNode, new List<ConfigIssue>());
            _proceduralPlanned = false;
            _proceduralChanged = UnityEngine.Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Places the procedural objects for the loaded system, replacing the
        /// previous plan's definitions.
        /// </summary>
        public static void PlanProcedural()
        {
            // Cleared before any early return, so disabling the rules also removes the objects
            // placed by the previous plan.
            Definitions.RemoveAll(d => d.Procedural);
            if (FlightGlobals.fetch == null || !ProceduralRules.Get(ProceduralObjects.Enabled))
            {
                // Marked done even though nothing is placed, so Update stops retrying while
                // planning is disabled or flight globals are absent.
                _proceduralPlanned = true;
                return;
            }

            // Outside a game scene the bodies aren't ready yet; plan later.
            if (!HighLogic.LoadedSceneIsGame || Planetarium.fetch == null) return;

            // Marked as planned before planning, so an exception thrown by the planner (caught in
            // Update) does not cause a retry every frame; the next retry waits for a rule edit or
            // a new Load.
            _proceduralPlanned = true;

            var system = new List<SystemBody>();
            foreach (CelestialBody b in FlightGlobals.Bodies)
            {
                if (b == null) continue;
                // A root body gets an empty parent and zero orbital elements.
                bool hasOrbit = b.orbit != null && b.referenceBody != null && b.referenceBody != b;
                system.Add(new SystemBody
                {
                    Name = b.bodyName,
                    Parent = hasOrbit ? b.referenceBody.bodyName : string.Empty,
                    IsStar = IsStar(b),
                    Radius = b.Radius,
                    SemiMajorAxis = hasOrbit ? b.orbit.semiMajorAxis : 0,
                    Eccentricity = hasOrbit ? b.orbit.eccentricity : 0,
                    OrbitNormal = hasOrbit ? OrbitNormal(b) : Double3.Zero,
                });
            }

            // The body and kind of every existing definition, for the planner.
            var existing = new HashSet<string>();
            foreach (BlackHoleDefinition d in Definitions)
                existing.Add(((d.Body != null ? d.Body.bodyName : d.BodyName) ?? string.Empty) + "|" + d.Kind);

            List<CfgNode> placed = ProceduralObjects.Plan(system, ProceduralRules, existing);
            foreach (CfgNode n in placed)
            {
                string body = n.GetLast(BlackHoleSettings.Body.Key);
                int slot = 0;
                // Objects placed earlier in this loop are already in Definitions, so two placed on
                // the same body get consecutive slots.
                foreach (BlackHoleDefinition d in Definitions)
                    if (d.BodyName == body) slot = Math.Max(slot, d.Slot + 1);
                n.SetValue(BlackHoleSettings.Slot.Key, slot.ToString(CultureInfo.InvariantCulture));
                BlackHoleDefinition def = Resolve(n, new List<ConfigIssue>());
                def.Procedural = true;
                Definitions.Add(def);
            }

            Log.Info(string.Format("Procedural objects: {0} placed ({1}).", placed.Count,
                string.Join(", ", placed.ConvertAll(n => n.GetLast(BlackHoleSettings.Body.Key) + " " + n.GetLast(BlackHoleSettings.Kind.Key)).ToArray())));
        }

        /// <summary>
        /// Orbit normal in the planetarium's frame from two positions a quarter
        /// orbit apart.
        /// </summary>
        private static Double3 OrbitNormal(CelestialBody b)
        {
            double ut = Planetarium.GetUniversalTime();
            // A quarter period apart keeps the two positions well off parallel; a non-positive or
            // infinite period falls back to one day (86400 s).
            double dt = b.orbit.period > 0 && !double.IsInfinity(b.orbit.period) ? 0.25 * b.orbit.period : 86400;
            Vector3d r0 = b.getTruePositionAtUT(ut) - b.referenceBody.getTruePositionAtUT(ut);
            Vector3d r1 = b.getTruePositionAtUT(ut + dt) - b.referenceBody.getTruePositionAtUT(ut + dt);
            Vector3d n = Vector3d.Cross(r0, r1);
            // Parallel or zero position vectors give no usable cross product.
            if (n.sqrMagnitude < 1e-30) return Double3.Zero;                 // degenerate: no normal
            // The inverse rotation takes the world-space normal into the planetarium frame; the
            // disk code applies Planetarium.Rotation forward to get back.
            Vector3d local = QuaternionD.Inverse(Planetarium.Rotation) * n.normalized;
            return new Double3(local.x, local.y, local.z);
        }

        public static CelestialBody BodyNamed(string name)
        {
            if (string.IsNullOrEmpty(name) || FlightGlobals.fetch == null) return null;
            List<CelestialBody> bodies = FlightGlobals.Bodies;
            for (int i = 0; i < bodies.Count; i++)
                if (bodies[i] != null && bodies[i].bodyName == name) return bodies[i];
            return null;
        }

        /// <summary>
        /// Converts a procedural object into a persisted user object (written to
        /// user.cfg like any other edit), so the next rescan leaves it alone.
        /// </summary>
        public static void Keep(int index)
        {
            BlackHoleDefinition d = Definitions[index];
            if (!d.Procedural) return;
            d.Procedural = false;
            d.AddedInGame = true;     // always written
            d.Edited = true;
        }

        public static bool ProceduralEdited;
        private static bool _proceduralPlanned;
        public static SettingsValues ProceduralRules = ProceduralObjects.Schema.Resolve(null, new List<ConfigIssue>());
        public static CfgNode ProceduralNode = new CfgNode(ProceduralObjects.Schema.NodeName);
        private static float _proceduralChanged = -1f;

        public static void ResetToConfig(int index)
        {
            BlackHoleDefinition d = Definitions[index];
            // A fresh definition has Edited and AddedInGame unset, so UserNode drops it from
            // user.cfg.
            if (d.ConfigNode == null) return;       // added in-game: remove it instead
            BlackHoleDefinition fresh = Resolve(d.ConfigNode, new List<ConfigIssue>());
            fresh.ConfigNode = d.ConfigNode;
            Definitions[index] = fresh;
        }

        public static DiskState StateOf(BlackHoleDefinition hole)
            => DiskState.Configured(hole.DiskInner, hole.DiskOuter, hole.DiskThickness, hole.Jets, hole.JetLength);

        private static Camera[] _cameras = new Camera[32];

        /// <summary>
        /// Plans the procedural objects when due and maintains a
        /// BlackHoleRenderer on the game's scaled-space camera.
        /// </summary>
        public static void Update(SpaceRenderSettings profile, bool allowed)
        {
            // The 0.3 s wait after the last rule edit debounces replanning: a run of quick
            // SetProceduralRule calls replans once, not on every call.
            if (!_proceduralPlanned && UnityEngine.Time.realtimeSinceStartup > _proceduralChanged + 0.3f &&
                FlightGlobals.fetch != null && FlightGlobals.Bodies != null && FlightGlobals.Bodies.Count > 0)
            {
                try { PlanProcedural(); }
                catch (Exception ex) { Log.Exception("Planning procedural objects failed", ex); }
            }
            // Planning runs before this return because procedural objects may be the only
            // definitions there are.
            if (Definitions.Count == 0) return;

            // Look through every camera for the scaled-space one.
            int count = Camera.allCamerasCount;
            if (_cameras.Length < count) _cameras = new Camera[count * 2];
            count = Camera.GetAllCameras(_cameras);
            for (int i = 0; i < count; i++)
            {
                Camera cam = _cameras[i];
                if (cam == null || cam.name != ScaledCameraName) continue;
                bool on = allowed && profile.BlackHoles;
                BlackHoleRenderer r = cam.GetComponent<BlackHoleRenderer>();
                if (r == null)
                {
                    if (!on) return;
                    r = cam.gameObject.AddComponent<BlackHoleRenderer>();
                    Log.Info("Black hole renderer attached to " + cam.name + ".");
                }
                if (r.enabled != on) r.enabled = on;
                return;
            }
        }
    }

    /// <summary>
    /// Accretion-disk drag on vessels at flight: each loaded vessel within a disk
    /// gets the disk's gas drag, applied to each of its parts, with a turbulent
    /// push and spin on top.
    /// </summary>
    internal static class DiskDragDriver
    {
        /// <summary>
        /// Entering needs weight above 0.05 and leaving needs weight below 0.01; the gap keeps the
        /// readout from flickering at the disk's edge.
        /// </summary>
        private const double EnterWeight = 0.05;
        private const double LeaveWeight = 0.01;

        /// <summary>
        /// Buffeting: the drag on a body caught in the disk jitters with noise
        /// from DiskTurbulence — a linear push and a small angular kick, both
        /// scaled by the disk's buffeting and the vessel's depth in the gas.
        /// </summary>
        private const double BuffetAccel = 4;
        private const double BuffetSpin = 0.12;

        private static bool _caught;
        private static bool _failed;
        private static ScreenMessage _readout;
        private static float _nextReadout;
        private const float ReadoutInterval = 0.5f;

        public static void FixedUpdate()
        {
            // Once an exception has been caught, drag stays off for the rest of the session.
            if (_failed) return;
            if (!HighLogic.LoadedSceneIsFlight) return;
            List<BlackHoleDefinition> defs = BlackHoles.Definitions;
            if (defs.Count == 0) return;
            Engine engine = Engine.Instance;
            if (engine == null || !engine.Settings.Get(CoreSettings.Enabled)) return;

            try
            {
                Vessel active = FlightGlobals.ActiveVessel;
                DiskDragResult best = default(DiskDragResult);
                BlackHoleDefinition bestHole = null;
                double bestRadius = 0;
                double ut = Planetarium.GetUniversalTime();

                for (int di = 0; di < defs.Count; di++)
                {
                    BlackHoleDefinition hole = defs[di];
                    if (!hole.DiskDrag || !hole.Enabled || !hole.IsBlackHole || hole.Pulsar) continue;
                    CelestialBody body = hole.Body;
                    if (body == null) continue;
                    DiskState state = BlackHoles.StateOf(hole);
                    if (state.Presence <= 0) continue;

                    double horizon = hole.HorizonMeters(body);
                    Vector3d worldSpin = (Planetarium.Rotation * hole.Normal.normalized).normalized;
                    Double3 n = new Double3(worldSpin.x, worldSpin.y, worldSpin.z);
                    double sign = hole.Spin < 0 ? -1 : 1;

                    List<Vessel> vessels = FlightGlobals.VesselsLoaded;
                    for (int i = 0; i < vessels.Count; i++)
                    {
                        Vessel v = vessels[i];
                        // Packed vessels have no rigidbodies to push, and only vessels whose main
                        // body is the hole's body are tested.
                        if (v == null || v.packed || v.mainBody != body) continue;

                        Vector3d p = v.CoMD - body.position;
                        Vector3d vel = v.obt_velocity;     // absolute: the flow frame is the inertial frame
                        DiskDragResult drag = DiskDrag.Compute(new Double3(p.x, p.y, p.z), new Double3(vel.x, vel.y, vel.z),
                            n, sign, body.gravParameter, horizon, state.Inner, state.Outer, state.Thickness,
                            hole.DiskDragTimescale, hole.DiskDragMaxAccel * state.Presence);
                        if (drag.Weight <= 0) continue;

                        // Only the active vessel feeds the readout; when it is in no disk, best
                        // keeps weight 0, which ends a catch.
                        if (v == active)
                        {
                            best = drag;
                            bestHole = hole;
                            bestRadius = p.magnitude / horizon;
                        }

                        // The modulo keeps the seed in int range; vid and vid + 1 give the linear
                        // and angular noise separate seeds, and the angular one samples time at
                        // 0.8×.
                        int vid = (int)(v.persistentId % 100000);
                        double gust = hole.DiskBuffeting * drag.Weight;
                        Double3 lin = DiskTurbulence.Sample(ut, vid) * (BuffetAccel * gust);
                        Double3 ang = DiskTurbulence.Sample(ut * 0.8, vid + 1) * (BuffetSpin * gust);
                        Vector3 jitter = new Vector3((float)(drag.Acceleration.X + lin.X),
                                                     (float)(drag.Acceleration.Y + lin.Y),
                                                     (float)(drag.Acceleration.Z + lin.Z));
                        Vector3 torque = new Vector3((float)ang.X, (float)ang.Y, (float)ang.Z);
                        Vector3 com = v.CoM;
                        List<Part> parts = v.parts;
                        for (int k = 0; k < parts.Count; k++)
                        {
                            Rigidbody rb = parts[k].rb;
                            if (rb == null) continue;
                            // ForceMode.Acceleration ignores mass, so every part gets the same
                            // linear push whatever its mass; the cross term adds a tangential push
                            // growing with distance from the centre of mass, like a rigid spin-up,
                            // so with torque magnitude 0.12 a part 10 m out gets 1.2 m/s².
                            rb.AddForce(jitter + Vector3.Cross(torque, rb.worldCenterOfMass - com), ForceMode.Acceleration);
                        }
                    }
                }

                UpdateReadout(active, bestHole, best, bestRadius);
            }
            catch (Exception ex)
            {
                _failed = true;
                ClearReadout();
                Log.Exception("Applying accretion disk drag failed; disk drag is off for this session", ex);
            }
        }

        private static void UpdateReadout(Vessel active, BlackHoleDefinition hole, DiskDragResult drag, double radius)
        {
            if (!_caught && drag.Weight > EnterWeight)
            {
                _caught = true;
                _nextReadout = 0;
                Log.Info($"{active.vesselName} entered {hole.BodyName}'s accretion disk at {radius:F1} horizon radii, " +
                         $"{drag.RelativeSpeed:N0} m/s relative to the gas, pulled at {drag.Acceleration.Length / 9.81:F2} g.");
            }
            else if (_caught && drag.Weight < LeaveWeight)
            {
                _caught = false;
                ClearReadout();
                ScreenMessages.PostScreenMessage("Out of the accretion disk", 3f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }

            // Unscaled time keeps the readout on a 0.5 s cadence regardless of time warp.
            if (!_caught || UnityEngine.Time.unscaledTime < _nextReadout) return;
            _nextReadout = UnityEngine.Time.unscaledTime + ReadoutInterval;
            ClearReadout();
            // Each message lasts 1.25 s, longer than the interval, so there is no gap between
            // messages; ClearReadout removes the previous one first so they never stack.
            _readout = ScreenMessages.PostScreenMessage(
                $"Caught in the accretion disk: pulled at {drag.Acceleration.Length / 9.81:F1} g, " +
                $"{drag.RelativeSpeed:N0} m/s off the gas flow. Thrust to break free.",
                ReadoutInterval * 2.5f, ScreenMessageStyle.UPPER_CENTER);
        }

        private static void ClearReadout()
        {
            if (_readout == null) return;
            ScreenMessages.RemoveMessage(_readout);
            _readout = null;
        }
    }

    /// <summary>
    /// The light a disk adds to the active vessel: hot light from the near face
    /// and a dim warm fill from the far face, gated by the gas toward the vessel.
    /// Two real, shadowless directional lights tracking the vessel each frame,
    /// so the disk lights vessels and EVA kerbals at any distance.
    /// </summary>
    internal static class DiskLight
    {
        /// <summary>
        /// The culling mask limits both lights to layers 0 and 17.
        /// </summary>
        private const int LitLayers = (1 << 0) | (1 << 17);

        private const float KeyStrength = 1.6f;
        private const float FillStrength = 0.9f;

        private static Light _key;
        private static Light _fill;

        public static void Update(bool allowed)
        {
            Vessel v = allowed && HighLogic.LoadedSceneIsFlight ? FlightGlobals.ActiveVessel : null;
            BlackHoleDefinition hole = v != null ? HoleOf(v.mainBody) : null;
            CelestialBody body = hole != null ? hole.Body : null;
            // When hole is null, body is null too, so hole.DiskLight is only read for a found
            // hole.
            if (body == null || hole.DiskLight <= 0) { SetEnabled(false); return; }

            double horizon = hole.HorizonMeters(body);
            Vector3d toVessel = v.CoMD - body.position;
            double r = toVessel.magnitude / horizon;
            // A vessel at the hole's centre gives r = 0, which would blow up the inverse-square
            // term.
            if (r <= 0) { SetEnabled(false); return; }

            DiskState state = BlackHoles.StateOf(hole);
            // Hot near face ~ (rin/r)^2, capped at full strength.
            double key = hole.DiskLight * state.Presence * state.Brightness * KeyStrength
                       * Math.Min(1, Math.Pow(state.Inner * 2 / r, 2));
            // Warm far fill gated by the gas density at the vessel.
            Vector3d worldSpin = (Planetarium.Rotation * hole.Normal.normalized).normalized;
            Double3 n = new Double3(worldSpin.x, worldSpin.y, worldSpin.z);
            double slab = DiskDrag.Density(new Double3(toVessel.x, toVessel.y, toVessel.z), n, horizon,
                                           state.Inner, state.Outer, state.Thickness);
            // A fifth of the key is added so the fill rises with the near face even outside the
            // gas.
            double fill = hole.DiskLight * state.Presence * FillStrength * slab + 0.2 * key;
            // Lights are created only once they would be visible.
            if (key < 0.01 && fill < 0.01) { SetEnabled(false); return; }
            EnsureLights();

            // Unity lights point down their +Z: along the hole→vessel line for
            // the key, reversed for the fill.
            Vector3 axis = ((Vector3)toVessel).normalized;
            _key.transform.rotation = Quaternion.LookRotation(axis);
            _key.color = DiskColor(hole, hole.PeakTemperature);
            _key.intensity = (float)key;
            _fill.transform.rotation = Quaternion.LookRotation(-axis);
            // The radius is held just outside the inner edge (1.01×) before the temperature is
            // taken, and the result is floored at 1700 K for the fill colour.
            double interior = Relativity.AccretionDisk.ShakuraSunyaevTemperature(Math.Max(r, hole.DiskInner * 1.01), hole.DiskInner, hole.PeakTemperature);
            _fill.color = DiskColor(hole, Math.Max(interior, 1700));
            _fill.intensity = (float)fill;
            SetEnabled(true);
        }

        private static BlackHoleDefinition HoleOf(CelestialBody body)
        {
            return body == null ? null : BlackHoleRenderer.HoleOn(body);
        }

        private static UnityEngine.Color DiskColor(BlackHoleDefinition hole, double kelvin)
        {
            // Colour temperature is capped at 25000 K.
            Rgb c = ColorTemperature.ToLinearRec709(Math.Min(kelvin, 25000));
            // Rec. 709 luma weights.
            double luma = 0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B;
            double s = hole.ColorSaturation;
            // s = 1 keeps the colour, s = 0 gives grey, s > 1 oversaturates; negative channels are
            // clipped to 0.
            Rgb sat = new Rgb(Math.Max(0, luma + (c.R - luma) * s), Math.Max(0, luma + (c.G - luma) * s), Math.Max(0, luma + (c.B - luma) * s));
            // Colour only: normalize to unit peak, brightness is in intensity.
            double peak = Math.Max(sat.MaxComponent, 1e-6);
            return new UnityEngine.Color((float)(sat.R / peak), (float)(sat.G / peak), (float)(sat.B / peak));
        }

        private static void EnsureLights()
        {
            if (_key == null) _key = CreateLight("KSPVE Disk Key Light");
            if (_fill == null) _fill = CreateLight("KSPVE Disk Fill Light");
        }

        private static Light CreateLight(string name)
        {
            GameObject go = new GameObject(name);
            Light l = go.AddComponent<Light>();
            l.type = LightType.Directional;
            l.shadows = LightShadows.None;
            l.cullingMask = LitLayers;
            l.renderMode = LightRenderMode.ForcePixel;
            // Created disabled; Update enables them only after direction, colour and intensity are
            // set.
            l.enabled = false;
            return l;
        }

        private static void SetEnabled(bool on)
        {
            if (_key != null && _key.enabled != on) _key.enabled = on;
            if (_fill != null && _fill.enabled != on) _fill.enabled = on;
        }
    }
}
