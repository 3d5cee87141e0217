using System;
using System.Collections.Generic;
using KSPVE.Core;
using KSPVE.Pure.Config;
using KSPVE.Pure.Numerics;
using KSPVE.Pure.Stars;
using UnityEngine;

namespace KSPVE.Stars
{
    /// <summary>
    /// Stars as parameterised emitters: one <see cref="StarEntry"/> per star body, built from the "KSPVE_STARS" configs
    /// and the body's own metadata.
    /// </summary>
    internal static class StarWorld
    {
        public const string NodeName = "KSPVE_STARS";

        private static readonly Dictionary<string, CfgNode> Nodes = new Dictionary<string, CfgNode>(StringComparer.Ordinal);
        private static readonly Dictionary<string, StarEntry> Entries = new Dictionary<string, StarEntry>(StringComparer.Ordinal);
        private static StarProfile _default = new StarProfile();
        /// <summary>
        /// One astronomical unit in metres, used until a home orbit sets the reference.
        /// </summary>
        private static double _reference = 1.495978707e11;

        /// <summary>The shared wind the space weather consults — stable identity.</summary>
        public static readonly StarWindSource Source = new StarWindSource();

        public static double ReferenceDistance => _reference;

        /// <summary>Gathers the star configs from every loaded mod, then the user node.</summary>
        public static void Load(List<ConfigIssue> issues)
        {
            // Everything is reset so a reload does not carry stars or settings over from an
            // earlier load.
            Nodes.Clear(); Entries.Clear(); Source.Clear();
            _default = new StarProfile();
            StarSettings.Reset();
            try
            {
                foreach (ConfigNode configNode in GameDatabase.Instance.GetConfigNodes(NodeName))
                {
                    CfgNode node = KspConfig.ToCfg(configNode);
                    // Settings from every mod's node are read in load order, so the last one wins
                    // until the user node overrides.
                    StarSettings.Read(node);
                    foreach (CfgNode child in node.Children)
                    {
                        // Each DEFAULT layers onto the previous one, so defaults also merge across
                        // mods.
                        if (child.Name == "DEFAULT") _default = StarProfile.From(child, _default);
                        else if (child.Name == "STAR")
                        {
                            string body = child.GetLast("body");
                            // A STAR without a body is reported and skipped; the other STARs still
                            // load.
                            if (string.IsNullOrWhiteSpace(body)) { issues?.Add(new ConfigIssue(IssueSeverity.Error, "KSPVE_STARS/STAR", "a STAR needs a body")); continue; }
                            body = body.Trim();
                            // Same body across mods: overlay them in load order.
                            Nodes[body] = Nodes.TryGetValue(body, out CfgNode existing) ? CfgNode.Overlay(existing, child) : child;
                        }
                    }
                }
                foreach (CfgNode node in KspConfig.LoadUserNodes())
                    if (node.Name == StarSettings.UserNode) StarSettings.Read(node);
            }
            catch (Exception ex)
            {
                // On failure, the nodes and settings read so far stay in place.
                Log.Exception("Reading KSPVE_STARS failed", ex);
            }
            // Installed even when reading failed, so the space weather always has this source.
            Pure.SpaceWeather.SpaceWeather.Source = Source;
        }

        /// <summary>A star: <c>isStar</c>, or a scaled-space body carrying a sun shader controller.</summary>
        public static bool IsStar(CelestialBody b) =>
            b != null && (b.isStar ||
                          (b.scaledBody != null && b.scaledBody.GetComponentInChildren<SunShaderController>() != null));

        /// <summary>The nearest star ancestor along <c>referenceBody</c>; if there is none, the system's sun.</summary>
        public static CelestialBody StarOf(CelestialBody body)
        {
            var b = body;
            // The depth cap stops a cyclic referenceBody chain from looping forever.
            for (int depth = 0; b != null && depth < 64; b = b.referenceBody, depth++)
            {
                if (IsStar(b)) return b;
                // The root references itself or nothing, so stop there.
                if (b.referenceBody == null || ReferenceEquals(b.referenceBody, b)) break;
            }
            return Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
        }

        /// <summary>The star's entry, built on first use (the seed is stable per star so the pattern survives reloads).</summary>
        public static StarEntry Entry(CelestialBody star)
        {
            if (star == null || !IsStar(star)) return null;
            // Cached by name. Body is reassigned so the entry holds the instance the caller
            // passed.
            if (Entries.TryGetValue(star.bodyName, out var existing)) { existing.Body = star; return existing; }

            var profile = _default.Clone();
            profile.Body = star.bodyName;
            bool seeded = false, phased = false;
            if (Nodes.TryGetValue(star.bodyName, out CfgNode sub))
            {
                profile = StarProfile.From(sub, profile);
                seeded = sub.GetLast("seed") != null;
                phased = sub.GetLast("cyclePhase") != null;
            }
            // Period: the configured rotationPeriodDays wins; otherwise the body's own rotationPeriod if it rotates.
            if ((sub == null || sub.GetLast("rotationPeriodDays") == null) &&
                star.rotates && Math.Abs(star.rotationPeriod) > 60.0)
                profile.EquatorialRotationPeriod = Math.Abs(star.rotationPeriod);
            // Unconfigured seed and phase come from the name, so they are the same on every load.
            if (!seeded) profile.Seed = StableHash(star.bodyName);
            // Only when the body has no STAR node. A STAR without cyclePhase keeps the default's
            // phase. Example: hash 123456 gives phase 0.456.
            if (!phased && sub == null) profile.CyclePhase = (StableHash(star.bodyName + "#phase") % 1000) / 1000.0;
            var entry = new StarEntry { Body = star, Profile = profile, Activity = new StarActivity(profile) };
            entry.Wind = new StarWind(entry.Activity, _reference);
            Entries[star.bodyName] = entry;
            Source.Set(star.bodyName, entry.Wind);
            // 3.15576e7 seconds is a Julian year, so the cycle is logged in years.
            Log.Info($"Star {star.bodyName}: {profile.Temperature:0} K, activity {profile.Activity:0.##}, cycle {profile.CyclePeriod / 3.15576e7:0.#} years, phase {profile.CyclePhase:0.00}, seed {profile.Seed}.");
            return entry;
        }

        /// <summary>The merged profile as configured (the default if no config names the body).</summary>
        public static StarProfile Configured(string bodyName)
        {
            var p = _default.Clone();
            p.Body = bodyName;
            return Nodes.TryGetValue(bodyName, out CfgNode sub) ? StarProfile.From(sub, p) : p;
        }

        public static IEnumerable<StarEntry> All => Entries.Values;

        /// <summary>Records the reference distance and rebuilds every star's wind against it.</summary>
        public static void SetReference(double distance)
        {
            // The negated test also rejects NaN. Distances up to 1,000 km, or within a metre of
            // the current one, change nothing.
            if (!(distance > 1_000_000) || Math.Abs(distance - _reference) < 1) return;
            _reference = distance;
            Pure.SpaceWeather.SpaceWeather.ReferenceDistance = distance;
            foreach (var e in Entries.Values)
            {
                e.Wind = new StarWind(e.Activity, _reference);
                // Replaces the source's wind so the space weather consults the rebuilt one.
                Source.Set(e.Body.bodyName, e.Wind);
            }
        }

        /// <summary>Takes the home body's (or its parent's) orbit around its star as the reference distance.</summary>
        public static void UpdateReference()
        {
            if (FlightGlobals.fetch == null) return;
            CelestialBody home = FlightGlobals.GetHomeBody();
            if (home == null || home.orbit == null) return;
            var b = home;
            // Climbs until the parent is a star, so a home moon uses its planet's orbit.
            for (int depth = 0; b != null && b.referenceBody != null && !ReferenceEquals(b.referenceBody, b) && depth < 64; b = b.referenceBody, depth++)
            {
                if (IsStar(b.referenceBody)) { SetReference(b.orbit.semiMajorAxis); return; }
            }
        }

        /// <summary>The star's north axis and equatorial x/z, from its rotation axis and <c>rotationPeriod</c> sign, in world space.</summary>
        public static void Basis(CelestialBody star, out Vector3 x, out Vector3 y, out Vector3 z)
        {
            Vector3d axis = star.RotationAxis;
            if (axis.sqrMagnitude < 1e-12) axis = Vector3d.up;
            Vector3d yd = axis.normalized;
            // Near the forward axis the projection below would collapse. Above 0.95, about 18
            // degrees, the helper switches to right.
            Vector3d aux = Math.Abs(Vector3d.Dot(yd, Vector3d.forward)) > 0.95 ? Vector3d.right : Vector3d.forward;
            // Removes the axis component, so x is perpendicular to y.
            Vector3d xd = (aux - yd * Vector3d.Dot(aux, yd)).normalized;
            Vector3d zd = Vector3d.Cross(yd, xd).normalized;
            // A negative rotationPeriod flips z, mirroring the frame's handedness.
            if (star.rotationPeriod < 0) zd = -zd;
            // The axes are built in planetarium space, then rotated into world space.
            QuaternionD rotation = Planetarium.Rotation;
            x = (Vector3)(rotation * xd); y = (Vector3)(rotation * yd); z = (Vector3)(rotation * zd);
        }

        /// <summary>A world-space offset expressed in the star-fixed frame, as model-ready doubles.</summary>
        public static Double3 ToModel(CelestialBody star, Vector3d worldOffset)
        {
            // Each component is the dot product with one axis, which projects the offset onto the
            // star frame.
            Basis(star, out Vector3 x, out Vector3 y, out Vector3 z);
            return new Double3(
                worldOffset.x * x.x + worldOffset.y * x.y + worldOffset.z * x.z,
                worldOffset.x * y.x + worldOffset.y * y.y + worldOffset.z * y.z,
                worldOffset.x * z.x + worldOffset.y * z.y + worldOffset.z * z.z);
        }

        /// <summary>The wind at a body, in the star's frame — what the space weather consults.</summary>
        public static Pure.SpaceWeather.SolarWindState WindAt(CelestialBody body, double ut, out CelestialBody star)
        {
            star = StarOf(body);
            // Without a star or body, a quiet wind at the reference distance is returned.
            if (star == null || body == null) return Pure.SpaceWeather.SolarWindState.Quiet(Pure.SpaceWeather.SpaceWeather.ReferenceDistance, Pure.SpaceWeather.SpaceWeather.ReferenceDistance);
            Double3 p = ToModel(star, body.position - star.position);
            // A body at the star's centre, such as the star itself, is placed one reference
            // distance out along x, so the model never sees zero radius.
            if (p.Length < 1.0) p = new Double3(Pure.SpaceWeather.SpaceWeather.ReferenceDistance, 0, 0);
            return Pure.SpaceWeather.SpaceWeather.At(star.bodyName, p, ut);
        }

        /// <summary>FNV-1a over the name: a stable, never-zero seed so a star's pattern survives save/load.</summary>
        private static ulong StableHash(string s)
        {
            ulong hash = 1469598103934665603UL;
            // The ulong multiply wraps around, which the hash relies on.
            foreach (char c in s) hash = (hash ^ c) * 1099511628211UL;
            // The modulo and +1 keep the seed within 1 to 1000000007, never zero.
            return hash % 1000000007UL + 1UL;
        }
    }
}
