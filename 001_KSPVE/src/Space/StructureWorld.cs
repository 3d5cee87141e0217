/*
 * Keeps the list of particle structures in play and keeps their particle sets current. Load
 * rebuilds the list from game config nodes, layers per-structure edits from the user file on top,
 * and adds structures that were created in flight. UserNode writes the master switch and every
 * edited structure back out. Add, Remove, ResetToConfig and ResetAll change the list. Update,
 * called repeatedly, regenerates each enabled structure through ContextFor when its version has
 * changed, or when the refresh time has passed and game time has moved. Instances and Enabled are
 * static and shared by all callers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using KSPVE.Core;
using KSPVE.Pure;
using KSPVE.Pure.Config;
using KSPVE.Pure.Numerics;
using KSPVE.Pure.Space.Particles;
using UnityEngine;
using Structures = KSPVE.Pure.Space.Particles.Structures;

namespace KSPVE.Space
{
    internal static class StructureWorld
    {
        public const string NodeName = "KSPVE_STRUCTURE";

        /// <summary>
        /// Each instance holds a live Config, the FromConfig parsed from game data (which is absent
        /// for structures added in game), and the Edited and AddedInGame flags that UserNode,
        /// Remove and the reset methods read.
        /// </summary>
        public static readonly List<StructureInstance> Instances = new List<StructureInstance>();
        public static bool Enabled = true;
        /// <summary>
        /// The minimum real-time gap, in seconds, between regenerations of a structure whose
        /// version has not changed.
        /// </summary>
        private const float RefreshSeconds = 0.4f;

        public static void Load(List<ConfigIssue> issues)
        {
            // Starts from scratch, with the switch on, before the user file gets a chance to turn
            // it off.
            Instances.Clear();
            Enabled = true;

            CfgNode user = null;
            try
            {
                // If reading fails, user stays null and only the structures from game config load.
                user = KspConfig.LoadUserNodes().Find(n => n.Name == StructureSettings.UserNodeName);
            }
            catch (Exception ex)
            {
                Log.Exception("Reading structure tweaks from user.cfg failed; using the configs as they are", ex);
            }

            // Enabled changes only when the value parses as a bool; any other text leaves it true.
            if (user != null && bool.TryParse(user.GetLast("enabled")?.Trim(), out var on))
                Enabled = on;

            // The slot number decides which tweak of a body's list is which.
            var slots = new Dictionary<string, int>();
            var configured = new HashSet<string>();

            foreach (ConfigNode gameData in GameDatabase.Instance.GetConfigNodes(NodeName))
            {
                CfgNode node = KspConfig.ToCfg(gameData);
                string bodyName = node.GetLast("body")?.Trim();
                if (string.IsNullOrEmpty(bodyName))
                    continue;

                // Slots count per body in config order. The first node for a body gets 0 and the
                // second gets 1. The slot is written into the node so that the parsed config
                // carries it.
                int slot = slots.TryGetValue(bodyName, out int s) ? s : 0;
                slots[bodyName] = slot + 1;
                node.SetValue("slot", slot.ToString(CultureInfo.InvariantCulture));

                StructureConfig from = StructureSettings.Parse(node, issues);
                // The live Config is a clone, so edits never touch FromConfig, which ResetToConfig
                // copies back.
                var instance = new StructureInstance { Config = from.Clone(), FromConfig = from };

                // A matching user node replaces the whole config; it is not merged field by field.
                CfgNode editedChild = UserChild(user, bodyName, slot);
                if (editedChild != null)
                {
                    instance.Config = StructureSettings.Parse(editedChild, issues);
                    instance.Edited = true;
                }

                Instances.Add(instance);
                // Records each body#slot key that is taken, so a user node with the same key is
                // not added a second time below.
                configured.Add(bodyName + "#" + slot);
            }

            // Instances added in flight carry no config, their node in user.cfg is self-contained.
            if (user != null)
                foreach (CfgNode child in user.Children)
                {
                    if (child.Name != NodeName)
                        continue;
                    StructureConfig sc = StructureSettings.Parse(child, issues);
                    // Skips user nodes with no body. Add returns false for a key that is already
                    // taken, so nodes that matched a config structure, and duplicates, are skipped
                    // too.
                    if (string.IsNullOrEmpty(sc.Body) || !configured.Add(sc.Body + "#" + sc.Slot))
                        continue;
                    Instances.Add(new StructureInstance { Config = sc, AddedInGame = true, Edited = true });
                }

            if (Instances.Count > 0)
                Log.Info("Particle structures: " + string.Join(", ", Instances.ConvertAll(i => i.Title).ToArray()) + ".");
        }

        private static CfgNode UserChild(CfgNode user, string body, int slot)
        {
            if (user == null)
                return null;
            foreach (CfgNode child in user.Children)
            {
                if (child.Name != NodeName || child.GetLast("body")?.Trim() != body)
                    continue;
                // A user node without a parsable slot matches only slot 0; one with a slot must
                // match it exactly. For example, a node with body but no slot edits the body's
                // first configured structure.
                if (!int.TryParse(child.GetLast("slot")?.Trim(), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int s) ? slot == 0 : s == slot)
                    return child;
            }
            return null;
        }

        /// <summary>
        /// Always a node, so that it replaces the last one saved: the master switch has to survive
        /// a restart just like an edited body, and a structure reset or removed must not come back.
        /// </summary>
        public static CfgNode UserNode()
        {
            // Writes "True" or "False", which bool.TryParse in Load reads back.
            CfgNode root = new CfgNode(StructureSettings.UserNodeName).Add("enabled", Enabled ? "True" : "False");
            // Only edited instances are saved. Unedited ones are rebuilt from game config on the
            // next Load.
            foreach (StructureInstance i in Instances)
                if (i.Edited)
                    root.AddChild(StructureSettings.ToNode(i.Config));
            return root;
        }

        public static StructureInstance Add(string body, StructureKind kind)
        {
            // The new slot is one past the highest slot used for this body, so slots 0 and 2 give
            // 3. Gaps are never reused.
            int slot = 0;
            foreach (StructureInstance i in Instances)
                if (i.Config.Body == body)
                    slot = Math.Max(slot, i.Config.Slot + 1);

            var config = new StructureConfig { Body = body, Kind = kind, Slot = slot };
            // Applies the first preset of the requested kind. If there is none, the config keeps
            // its defaults.
            foreach (StructureSettings.Preset p in StructureSettings.Presets)
                if (p.Kind == kind)
                {
                    StructureSettings.Apply(p, config);
                    break;
                }

            var instance = new StructureInstance { Config = config, AddedInGame = true, Edited = true };
            Instances.Add(instance);
            return instance;
        }

        public static void Remove(StructureInstance instance)
        {
            // Structures that come from game config cannot be removed, only reset, so the call
            // does nothing for them.
            if (!instance.AddedInGame)
                return;
            Instances.Remove(instance);
        }

        public static void ResetToConfig(StructureInstance instance)
        {
            // A structure added in game has no config to return to and is left as it is.
            if (instance.FromConfig == null)
                return;
            instance.Config = instance.FromConfig.Clone();
            instance.Edited = false;
            // Bumping Version makes Update regenerate the structure on its next pass, whatever the
            // timing.
            instance.Version++;
        }

        public static void ResetAll()
        {
            // Drops the added structures, then resets the rest so that none is Edited. A following
            // UserNode then holds only the switch.
            Instances.RemoveAll(i => i.AddedInGame);
            foreach (StructureInstance i in Instances)
                ResetToConfig(i);
            Enabled = true;
        }

        public static CelestialBody StarFor(StructureConfig config, CelestialBody body)
        {
            List<CelestialBody> bodies = FlightGlobals.Bodies;
            // A named light source wins when a body with that name exists.
            if (!string.IsNullOrEmpty(config.LightSource))
            {
                for (int i = 0; i < bodies.Count; i++)
                    if (bodies[i] != null && bodies[i].bodyName == config.LightSource)
                        return bodies[i];
            }

            CelestialBody b = body.referenceBody;
            // Otherwise it walks up the reference chain to the first star or self-referencing
            // root. The b != body check and the 64-step cap stop the walk if the chain loops back.
            for (int depth = 0; b != null && b != body && depth < 64; b = b.referenceBody, depth++)
                if (BlackHoles.IsStar(b) || b.referenceBody == b)
                    return b;

            return Planetarium.fetch == null ? null : Planetarium.fetch.Sun;
        }

        // The geometry the generators want: the star in the body's frame.
        public static StructureContext ContextFor(StructureInstance instance, double ut)
        {
            CelestialBody body = instance.Body;
            StructureConfig config = instance.Config;
            var ctx = new StructureContext
            {
                Ut = ut,
                BodyMu = body.gravParameter,
                BodyRadius = body.Radius
            };

            CelestialBody star = StarFor(config, body);
            // A star found equal to the body itself, or no star at all, leaves the context without
            // star geometry.
            if (star != null && star != body)
            {
                // Positions relative to the star at ut−1 s and ut+1 s give a central-difference
                // velocity. For example, x going from 100 to 104 gives 2 m/s.
                Vector3d fromStar = body.getTruePositionAtUT(ut) - star.getTruePositionAtUT(ut);
                Vector3d before = body.getTruePositionAtUT(ut - 1.0) - star.getTruePositionAtUT(ut - 1.0);
                Vector3d after = body.getTruePositionAtUT(ut + 1.0) - star.getTruePositionAtUT(ut + 1.0);

                ctx.HasStar = true;
                ctx.StarMu = star.gravParameter;
                ctx.StarRadius = star.Radius;
                ctx.StarTemperature = config.N("starTemperature");
                ctx.BodyFromStar = new Double3(fromStar.x, fromStar.y, fromStar.z);
                ctx.BodyVelocity = new Double3((after - before).x / 2.0, (after - before).y / 2.0, (after - before).z / 2.0);
            }
            else
            {
                ctx.HasStar = false;
            }

            // A normal whose squared length is below 1e-12 falls back to up, so that normalized
            // never divides by near zero.
            Vector3d normal = new Vector3d(config.N("normalX"), config.N("normalY"), config.N("normalZ"));
            if (normal.sqrMagnitude < 1e-12)
                normal = Vector3d.up;

            // The normalized normal is rotated by Planetarium.Rotation before it is stored as the
            // axis.
            Vector3d inertial = Planetarium.Rotation * normal.normalized;
            ctx.Axis = new Double3(inertial.x, inertial.y, inertial.z);
            return ctx;
        }

        public static void Update()
        {
            if (!Enabled || Instances.Count == 0 || FlightGlobals.fetch == null || Planetarium.fetch == null)
                return;

            double ut = Planetarium.GetUniversalTime();
            // Real time since startup drives the refresh throttle, independent of game time.
            float now = Time.realtimeSinceStartup;
            foreach (StructureInstance instance in Instances)
            {
                if (!instance.Config.Enabled || instance.Body == null)
                    continue;
                // Skips a structure whose version is unchanged when under 0.4 s of real time has
                // passed or game time has not moved. A paused game therefore regenerates only
                // after a version bump.
                if (instance.GeneratedVersion == instance.Version && (now - instance.GeneratedAt < RefreshSeconds || ut == instance.GeneratedUt))
                    continue;
                try
                {
                    instance.Context = ContextFor(instance, ut);
                    Structures.Generate(instance.Config, instance.Context, instance.Set);
                    // This bookkeeping runs only after Generate succeeds, so a failed attempt
                    // leaves the previous values in place.
                    instance.GeneratedUt = ut;
                    instance.GeneratedAt = now;
                    instance.GeneratedVersion = instance.Version;
                }
                catch (Exception ex)
                {
                    // A field that fails once fails every frame; drop the structure, say why, stay alive.
                    Log.Exception("Making the particles of " + instance.Title + " failed; it is switched off", ex);
                    // Once disabled, the check at the top of the loop skips the structure until
                    // its config is enabled again or replaced by a reset.
                    instance.Config.Enabled = false;
                }
            }
        }
    }
}
