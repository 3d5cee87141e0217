/*
 * Generates a star's surface activity on demand from a seed and a time, with no stored history. A
 * magnetic-cycle model (CyclePosition, Shape, Level, MeanLatitude) sets the rate and latitude of
 * sunspot regions. Regions are created per one-day slot and filaments per five-day slot, and each
 * slot is cached under one shared lock. EventsOf expands a region into its flares and flare-driven
 * CMEs, and Collect merges these with erupting filaments and injected CMEs. Snapshot reads all of
 * these at one instant and keeps the most important spots, loops, filaments and CME shells as seen
 * from a viewer direction.
 */
using System;
using System.Collections.Generic;
using KSPVE.Pure.Numerics;

namespace KSPVE.Pure.Stars
{
    /// <summary>
    /// Stochastic stellar surface activity: sunspot regions, flares, filaments and CMEs.
    ///
    /// Everything derives deterministically from the time slot containing a request, so
    /// any past or future epoch is queryable and reproducible.
    /// </summary>
    public sealed class StarActivity
    {
        /// <summary>
        /// Seconds per day; every time in this class is in seconds.
        /// </summary>
        const double Day = 86400.0;

        // Candidate time slots.  Regions persist for weeks, so short slots give effectively
        // uniform emergence while being completely independent of one another.
        const double SlotRegions = 1.0 * Day;
        /// <summary>
        /// Filament slots are five days long, so FilamentSlot scales its daily rate by five before
        /// dividing it among the candidates.
        /// </summary>
        const double SlotFilaments = 5.0 * Day;
        /// <summary>
        /// Ids are built as slot * 8 + candidate, so the candidate counts must stay below 8 to keep
        /// Ids distinct.
        /// </summary>
        const int RegionCandidates = 6;
        const int FilamentCandidates = 3;
        /// <summary>
        /// Equals the 100-day cap on region lifetime in RegionSlot, so scanning back this far from
        /// a time finds every region that can still be alive.
        /// </summary>
        const double MaxRegionLife = 100.0 * Day;
        /// <summary>
        /// Equals the cap on filament life in FilamentSlot; Collect relies on it to find every
        /// filament whose end falls inside its window.
        /// </summary>
        const double MaxFilamentLife = 90.0 * Day;
        const double Deg = Math.PI / 180.0;

        /// <summary>
        /// Sets how far Shape leans: its peak falls where phase^0.678 = 0.5, that is near phase
        /// 0.36, so the rise is shorter than the decline.
        /// </summary>
        const double ShapeExponent = 0.678;
        const double RegionRate = 1.2;
        /// <summary>
        /// Flare fluxes are drawn between these two bounds. Eruptiveness, CME speed and flare glow
        /// are all measured as log ratios to FlareMinFlux.
        /// </summary>
        const double FlareMinFlux = 1.0e-6;
        const double FlareMaxFlux = 3.0e-3;
        const double FlareIndex = 0.8;

        /// <summary>
        /// Every random draw is keyed on _profile.Seed, so two instances built from the same
        /// profile produce identical activity.
        /// </summary>
        readonly StarProfile _profile;
        /// <summary>
        /// Guards all five caches and the injected list. Methods that hold it call RegionSlot and
        /// EventsOf, which take it again; C# Monitor locks are reentrant, so this nesting cannot
        /// deadlock.
        /// </summary>
        readonly object _gate = new object();
        /// <summary>
        /// Regions per one-day slot index. The whole dictionary is cleared once it holds more than
        /// 20000 slots, and dropped slots are rebuilt identically on the next request.
        /// </summary>
        readonly Dictionary<long, List<ActiveRegion>> _regionSlots = new Dictionary<long, List<ActiveRegion>>();
        readonly Dictionary<long, List<StarFilament>> _filamentSlots = new Dictionary<long, List<StarFilament>>();
        /// <summary>
        /// Flares and CMEs per region Id, filled lazily by EventsOf and cleared wholesale above
        /// 40000 entries.
        /// </summary>
        readonly Dictionary<long, RegionEvents> _events = new Dictionary<long, RegionEvents>();
        readonly List<Cme> _injected = new List<Cme>();
        /// <summary>
        /// Result of the last Collect call made by CmesAt, tagged with its bucket key, window age
        /// and injected count.
        /// </summary>
        List<Cme> _cmeCache;
        /// <summary>
        /// long.MinValue never matches a real bucket key, so setting it forces CmesAt to rebuild
        /// its cache.
        /// </summary>
        long _cmeKey = long.MinValue;
        double _cmeAge = 0.0;
        /// <summary>
        /// -1 can never equal a list count, so the first CmesAt call always builds the cache.
        /// </summary>
        int _cmeInjected = -1;

        /// <summary>
        /// The events of one region: its flares sorted by time, and the CMEs that some of those
        /// flares launched.
        /// </summary>
        sealed class RegionEvents
        {
            public readonly List<StarFlare> Flares = new List<StarFlare>();
            public readonly List<Cme> Cmes = new List<Cme>();
        }

        public StarActivity(StarProfile profile)
        {
            // A null profile is rejected at once because every other method reads from it.
            _profile = profile ?? throw new ArgumentNullException(nameof(profile));
        }

        public StarProfile Profile { get => _profile; }

        public double EquatorialPeriod { get => _profile.EquatorialRotationPeriod; }

        // ------------------------------------------------------------------ cycle

        /// <summary>Cycle position as a fractional count of completed magnetic cycles.</summary>
        public double CyclePosition(double ut)
        {
            // Example: with CyclePeriod = 100 and CyclePhase = 0.25, ut = 150 gives 1.75, which is
            // cycle 1 at phase 0.75.
            return ut / _profile.CyclePeriod + _profile.CyclePhase;
        }

        public long CycleIndex(double ut)
        {
            // Math.Floor is used rather than a cast so that negative times fall into negative
            // cycles instead of rounding toward zero.
            return (long)Math.Floor(CyclePosition(ut));
        }

        /// <summary>Phase within the current cycle, 0 at minimum, 1 at maximum.</summary>
        public double Phase(double ut)
        {
            double p = CyclePosition(ut);
            // Taking the fractional part with Floor keeps the phase in [0, 1) even for negative
            // positions.
            return p - Math.Floor(p);
        }

        // Smooth bump with finite support: zero at both minima, rising faster than it decays.
        public static double Shape(double phase)
        {
            // Values outside the open interval return zero, so the bump has finite support.
            if (phase <= 0.0 || phase >= 1.0) return 0.0;
            // Example: phase 0.5 gives sin(pi * 0.625), about 0.924, which squares to about 0.85.
            double s = Math.Sin(Math.PI * Math.Pow(phase, ShapeExponent));
            return s * s;
        }

        /// <summary>Per-cycle amplitude, reproducing the scatter of cycle strengths.</summary>
        public double CycleAmplitude(long cycle)
        {
            // Fixed per cycle number, because the draw is keyed only on seed and cycle. A unit
            // draw in [0, 1) gives amplitudes from 0.6 up to 1.4.
            return 0.6 + (0.8 * StarRandom.Unit(_profile.Seed, cycle, 1));
        }

        /// <summary>Probability weight of the north hemisphere for a group of a cycle.</summary>
        public double NorthShare(long cycle)
        {
            // For a unit draw in [0, 1), the share ranges from 0.38 to 0.62 around an even split.
            return 0.5 + (0.12 * ((2.0 * StarRandom.Unit(_profile.Seed, cycle, 2)) - 1.0));
        }

        /// <summary>
        /// Scales the star's Activity by the strength of the current cycle and by its shape. The
        /// 0.02 floor keeps some activity at minimum: a cycle of amplitude 1 at minimum gives
        /// Activity * 0.02.
        /// </summary>
        public double Level(double ut)
        {
            return _profile.Activity * CycleAmplitude(CycleIndex(ut)) * (0.02 + (0.98 * Shape(Phase(ut))));
        }

        /// <summary>Mean active latitude: sunspots migrate from around 30 degrees at the start
        /// of a cycle to around 8 degrees at the end.</summary>
        public static double MeanLatitude(double phase)
        {
            // Clamping makes phases outside [0, 1] act as the nearest end of the cycle.
            double p = Math.Min(Math.Max(phase, 0.0), 1.0);
            // Phase 0 gives 30 degrees and phase 1 gives 8 degrees. Phase 0.5 gives 8 + 22 *
            // 0.5^1.3, about 16.9 degrees. The result is in radians.
            return (8.0 + (22.0 * Math.Pow(1.0 - p, 1.3))) * Deg;
        }

        // --------------------------------------------------------------- sunspots

        List<ActiveRegion> RegionSlot(long slot)
        {
            // Region slots are built under _gate so that concurrent callers see one cached list
            // per slot.
            lock (_gate) {
                if (_regionSlots.TryGetValue(slot, out var cached))
                    return cached;
                // Clearing everything is a crude bound on memory. Correctness does not depend on
                // it, because a slot rebuilds identically from its seed.
                if (_regionSlots.Count > 20000)
                    _regionSlots.Clear();

                var regions = new List<ActiveRegion>();
                double origin = slot * SlotRegions;
                // The rate is read at the middle of the slot, so one level applies to every
                // candidate in it.
                double rate = RegionRate * Level(origin + (0.5 * SlotRegions));
                // The daily rate is spread over six independent trials. Example: Level 0.5 gives a
                // rate of 0.6 and a probability of 0.1 per candidate, so about 0.6 regions per
                // day.
                double probability = Math.Min(1.0, rate * (SlotRegions / Day) / RegionCandidates);
                for (int i = 0; i < RegionCandidates; i++) {
                    // Each candidate gets its own generator keyed on slot and index. Its draws
                    // therefore do not depend on whether other candidates were accepted.
                    var rng = new StarRandom(_profile.Seed, slot, i, 11);
                    // The acceptance draw is the first draw on the candidate's generator, so every
                    // later property is drawn only for accepted candidates.
                    if (rng.Next() > probability)
                        continue;

                    // Emergence is placed uniformly within the slot.
                    double emerge = origin + (rng.Next() * SlotRegions);
                    double phase = Phase(emerge);
                    long cycle = CycleIndex(emerge);

                    // Near minimum the active belts straddle the turn-over: groups born just
                    // after minimum belong to the cycle that is about to begin.
                    double adjusted = phase;
                    double pick = rng.Next();
                    // The reassignment chance grows linearly toward the edge of the cycle.
                    // Example: phase 0.93 gives (0.07 / 0.14) * 0.5 = 0.25, and a reassigned group
                    // then gets a phase below 0.02 of the next cycle, so it sits at high latitude.
                    if (phase > 0.86 && pick < (phase - 0.86) / 0.14 * 0.5) {
                        cycle += 1;
                        adjusted = 0.02 * rng.Next();
                    } else if (phase < 0.1 && pick < (0.1 - phase) / 0.1 * 0.5) {
                        // Mirror case: phase 0.05 gives a 0.25 chance of moving to the previous
                        // cycle, with a late phase between 0.97 and 1.0 and so a low latitude.
                        cycle -= 1;
                        adjusted = 0.97 + (0.03 * rng.Next());
                    }

                    // The hemisphere follows the share of the cycle the group was assigned to,
                    // which after the adjustment above may differ from the calendar cycle.
                    bool north = rng.Next() < NorthShare(cycle);
                    // Uses the adjusted phase, so reassigned groups take the latitude of the cycle
                    // they now belong to.
                    double meanLat = MeanLatitude(adjusted);
                    // The spread is 18% of the mean plus 2 degrees. Taking the absolute value
                    // folds negative draws back into the same hemisphere before the sign is
                    // applied from north.
                    double latitude = Math.Abs(meanLat + (rng.Gauss() * (0.18 * meanLat + (2.0 * Deg))));
                    // The clamp keeps every group between 2 and 40 degrees from the equator.
                    latitude = Math.Min(Math.Max(latitude, 2.0 * Deg), 40.0 * Deg);

                    // Sizes span small ephemeral groups (8 MSh) up to giants (3000 MSh); the
                    // lifetime in days grows with the area.
                    double area = Math.Min(Math.Max(rng.LogNormal(80.0, 1.0), 8.0), 3000.0);
                    // Lifetime in days is area / 10, clamped to 1.5..100. Area 300 gives 30 days,
                    // and anything of 1000 MSh or more gives the 100-day cap.
                    double lifetime = Math.Min(Math.Max(area / 10.0, 1.5), 100.0);

                    // Joy's law: the tilt of the bipole axis grows with latitude.
                    double tilt = (0.38 * latitude) + (rng.Gauss() * 3.0 * Deg);
                    // Example: 20 degrees latitude gives a mean tilt of 7.6 degrees before noise.
                    // The clamp keeps it between -5 and 40 degrees.
                    tilt = Math.Min(Math.Max(tilt, -5.0 * Deg), 40.0 * Deg);

                    // Polarity is +1 for a northern group in an even cycle and flips with either
                    // hemisphere or cycle parity. Seed is the last draw, which keeps per-region
                    // rendering noise stable.
                    regions.Add(new ActiveRegion {
                        Id = (slot * 8) + i,
                        Emerge = emerge,
                        Life = lifetime * Day,
                        Latitude = north ? latitude : -latitude,
                        Longitude0 = rng.Next() * 2.0 * Math.PI,
                        AreaMsh = area,
                        Tilt = tilt,
                        Polarity = (north ? 1.0 : -1.0) * ((cycle & 1L) == 0 ? 1.0 : -1.0),
                        Cycle = (int)cycle,
                        Seed = rng.Next()
                    });
                }
                // An empty list is cached too, so a quiet slot is not rolled again.
                _regionSlots[slot] = regions;
                return regions;
            }
        }

        /// <summary>
        /// Longitude advances linearly from Longitude0 at emergence, at the rate
        /// StellarRotation.Howard gives for the region's latitude, so time before Emerge
        /// extrapolates backward.
        /// </summary>
        public double RegionLongitude(ActiveRegion r, double ut)
        {
            // Nothing wraps the angle, so the result can grow well beyond 2 pi.
            return r.Longitude0 + (StellarRotation.Howard(r.Latitude, EquatorialPeriod) * (ut - r.Emerge));
        }

        /// <summary>
        /// Regions alive at the requested time.
        /// </summary>
        public List<ActiveRegion> RegionsAt(double ut)
        {
            // Regions are returned in slot order and then candidate order, which is also ascending
            // Id order. Snapshot's pair seeding depends on this.
            var result = new List<ActiveRegion>();
            // A region alive at ut emerged no more than MaxRegionLife earlier, so its slot is at
            // or after this one.
            long from = (long)Math.Floor((ut - MaxRegionLife) / SlotRegions);
            long to = (long)Math.Floor(ut / SlotRegions);
            for (long slot = from; slot <= to; slot++) {
                foreach (var r in RegionSlot(slot)) {
                    // Both ends of the interval are inclusive: a region counts as alive at exactly
                    // Emerge and at exactly Emerge + Life.
                    if (ut < r.Emerge)
                        continue;
                    if (ut > r.Emerge + r.Life)
                        continue;
                    result.Add(r);
                }
            }
            return result;
        }

        // ---------------------------------------------------------------- events

        RegionEvents EventsOf(ActiveRegion r)
        {
            // Events are cached per region Id, so repeated flare and CME queries return the same
            // object lists.
            lock (_gate) {
                if (_events.TryGetValue(r.Id, out var cached))
                    return cached;
                if (_events.Count > 40000)
                    _events.Clear();

                var result = new RegionEvents();
                // Keyed on the region Id alone, so a region's events never depend on which query
                // first asked for them.
                var rng = new StarRandom(_profile.Seed, r.Id, 0, 23);

                // Flare productivity grows with the area of the group and with the activity
                // of the star.
                double productivity = 12.0 * Math.Pow(r.AreaMsh / 100.0, 0.9) * Math.Sqrt(Math.Max(_profile.Activity, 0.0));
                // The count comes from rng.Poisson with productivity as its parameter.
                int flares = rng.Poisson(productivity);
                for (int i = 0; i < flares; i++) {
                    // Launches fall between 5% and 75% of the region's life for a unit draw in [0,
                    // 1), never in its first or last stage.
                    double launch = r.Emerge + (r.Life * (0.05 + (0.7 * rng.Next())));
                    // Pareto-like distribution between 1e-6 and 3e-3 (C1 to X30); the floor
                    // keeps the flux finite at the boundary.
                    double flux = Math.Min(FlareMinFlux * Math.Pow(Math.Max(1.0 - rng.Next(), 1e-9), -1.0 / FlareIndex), FlareMaxFlux);
                    // The flare is placed at the region's longitude at launch time, and any CME
                    // from it starts there too.
                    double longitude = RegionLongitude(r, launch);
                    result.Flares.Add(new StarFlare { RegionId = r.Id, Time = launch, Flux = flux, Latitude = r.Latitude, Longitude = longitude });

                    // Eruptive CMEs are strongly favoured by large flares, but far from
                    // guaranteed: X-flares without CMEs are common, and so are weakly
                    // accompanied CMEs for C-class events.
                    double eruptiveness = Math.Min(Math.Max(0.04 + (0.42 * Math.Log10(flux / FlareMinFlux)), 0.0), 0.95);
                    eruptiveness *= _profile.CmeRate;
                    // This draw is made for every flare, even when eruptiveness is zero. That
                    // keeps the number of draws per flare fixed, so changing CmeRate never shifts
                    // the later flares of the region. The region's Id above bit 32 and the
                    // flare's index below it give each CME an Id of its own.
                    if (rng.Next() < eruptiveness)
                        result.Cmes.Add(MakeCme((r.Id << 32) + i, launch, r.Latitude, longitude, flux, "Active region", r.Cycle));
                }
                // Launch times are drawn out of order, so the flares are sorted after all draws
                // are made; the sort does not change which draws each flare received.
                result.Flares.Sort((a, b) => a.Time.CompareTo(b.Time));

                _events[r.Id] = result;
                return result;
            }
        }

        /// <summary>
        /// All CME properties come from a generator keyed on the CME Id, so the same CME rebuilds
        /// identically each time Collect runs.
        /// </summary>
        Cme MakeCme(long id, double time, double lat, double lon, double flareFlux, string source, int cycle)
        {
            var rng = new StarRandom(_profile.Seed, id, 0, 31);
            // A flux below the floor, such as the 0.0 passed for filament eruptions, is raised to
            // the floor, giving a ratio of 1 and the slowest median speed.
            double ratio = Math.Max(flareFlux, FlareMinFlux) / FlareMinFlux;
            // The median speed grows as ratio^0.22. Example: ratio 100 gives about 2.75 * 380000,
            // or roughly 1.05e6. The result is clamped to 250000..3200000.
            double speed = Math.Min(Math.Max(rng.LogNormal(380000.0 * Math.Pow(ratio, 0.22), 0.3), 250000.0), 3200000.0);
            // Faster CMEs are wider: a speed of 500000 gives a median of 25 degrees. The clamp is
            // 15..60 degrees before conversion to radians.
            double halfWidth = Math.Min(Math.Max(rng.LogNormal(25.0 * Math.Pow(speed / 500000.0, 0.4), 0.4), 15.0), 60.0) * Deg;
            // Eruptions are deflected toward the equator on their way out.
            double launchLat = lat * 0.6;
            // The drag scatters around the profile's value and stays within 0.2 to 5 times it.
            double drag = Math.Min(Math.Max(rng.LogNormal(_profile.Drag, 0.5), _profile.Drag * 0.2), _profile.Drag * 5.0);
            // Helicity follows the hemisphere and alternates with the cycle.
            double helicity = (lat >= 0.0 ? 1.0 : -1.0) * ((cycle & 1) == 0 ? 1.0 : -1.0);
            var cme = new Cme {
                Id = id,
                LaunchTime = time,
                Latitude = launchLat,
                Longitude = lon,
                LaunchSpeed = speed,
                HalfWidth = halfWidth,
                Drag = drag,
                WindSpeed = _profile.WindSpeed,
                StarRadius = 6.957e8,
                FlareFlux = flareFlux,
                Helicity = -helicity,
                AxisAngle = ((rng.Next() * 2.0) - 1.0) * (Math.PI * 0.5),
                Impact = ((rng.Next() * 2.0) - 1.0) * 0.8,
                CloudField = (6.0 + (9.0 * Math.Min(speed / 1.0e6, 2.0))) * 1e-9,
                Source = source,
            };
            // The object returned by Prepare, not the raw initializer, is what callers and caches
            // hold.
            return cme.Prepare();
        }

        /// <summary>Flares with launch times inside [from, to].</summary>
        public List<StarFlare> FlaresBetween(double from, double to)
        {
            // Each region is scanned from its own slot, and its flares come from the EventsOf
            // cache.
            var result = new List<StarFlare>();
            // Starts MaxRegionLife before from, so regions that emerged earlier but are still
            // flaring inside the window are included.
            long a = (long)Math.Floor((from - MaxRegionLife) / SlotRegions);
            long b = (long)Math.Floor(to / SlotRegions);
            for (long slot = a; slot <= b; slot++) {
                foreach (var r in RegionSlot(slot)) {
                    // Skips regions whose life does not overlap [from, to] before forcing their
                    // events to be built.
                    if (r.Emerge > to || r.Emerge + r.Life < from)
                        continue;
                    foreach (var f in EventsOf(r).Flares)
                        if (f.Time >= from && f.Time <= to)
                            result.Add(f);
                }
            }
            // Flares from different regions interleave in time, so the merged list is sorted
            // again.
            result.Sort((x, y) => x.Time.CompareTo(y.Time));
            return result;
        }

        // ------------------------------------------------------------ filaments

        List<StarFilament> FilamentSlot(long slot)
        {
            // The same lock and cache pattern as RegionSlot, with a smaller bound of 8000 slots.
            lock (_gate) {
                if (_filamentSlots.TryGetValue(slot, out var cached))
                    return cached;
                if (_filamentSlots.Count > 8000)
                    _filamentSlots.Clear();

                var filaments = new List<StarFilament>();
                double origin = slot * SlotFilaments;

                // Filament channels mostly form poleward of the active belts, drifting up to
                // about 65 degrees over the cycle; the rest sit at mid and low latitudes.
                double ph = Phase(origin);
                // The rate is never zero, even on a quiet star. Example: Level 1 gives 0.35 per
                // day and a per-candidate probability of 0.35 * 5 / 3, about 0.58. Level 0 gives
                // 0.21 per day and 0.35 per candidate.
                double rate = 0.35 * (0.6 + (0.4 * Math.Min(Level(origin), 1.5)));
                double probability = Math.Min(1.0, rate * (SlotFilaments / Day) / FilamentCandidates);
                for (int i = 0; i < FilamentCandidates; i++) {
                    // The stream tag 41 keeps filament draws apart from region draws made for the
                    // same slot and index.
                    var rng = new StarRandom(_profile.Seed, slot, i, 41);
                    if (rng.Next() > probability)
                        continue;

                    double lat;
                    double pick = rng.Next();
                    // Branch shares are 45% polar crown, 35% between 20 and 45 degrees, and 20%
                    // near the equator.
                    if (pick < 0.45)
                        lat = ((40.0 + (25.0 * ph)) + (rng.Gauss() * 5.0)) * Deg;
                    else if (pick < 0.8)
                        lat = (20.0 + (25.0 * rng.Next())) * Deg;
                    else
                        lat = rng.Gauss() * 12.0 * Deg;
                    // The clamp matters mostly for the polar-crown branch, whose Gaussian tail can
                    // pass 80 degrees late in the cycle.
                    lat = Math.Min(Math.Max(lat, -80.0 * Deg), 80.0 * Deg);
                    // Only the first two branches need a random hemisphere. The equatorial branch
                    // already has a symmetric sign from its Gaussian draw.
                    if (pick < 0.8 && rng.Next() < 0.5)
                        lat = -lat;

                    // Filaments live for weeks to a few months.
                    double life = rng.LogNormal(35.0, 0.5) * Day;
                    // Life is held between 6 and 90 days. The upper bound is what lets FilamentsAt
                    // and Collect scan back only MaxFilamentLife.
                    life = Math.Min(Math.Max(life, 6.0 * Day), MaxFilamentLife);
                    // Erupts is decided when the filament is created. Collect then applies a
                    // separate CmeRate draw to decide whether a CME is launched.
                    filaments.Add(new StarFilament {
                        Id = slot * 8 + i,
                        Start = origin + (rng.Next() * SlotFilaments),
                        Life = life,
                        Latitude = lat,
                        Longitude0 = rng.Next() * 2.0 * Math.PI,
                        HalfLength = 0.06 + (0.5 * Math.Pow(rng.Next(), 1.5)),
                        Height = 0.025 + (0.05 * rng.Next()),
                        Tilt = rng.Gauss() * 12.0 * Deg,
                        Erupts = rng.Next() < 0.35,
                        Seed = rng.Next()
                    });
                }
                _filamentSlots[slot] = filaments;
                return filaments;
            }
        }

        /// <summary>
        /// Like RegionLongitude, but uses StellarRotation.Snodgrass and counts time from the
        /// filament's Start.
        /// </summary>
        public double FilamentLongitude(StarFilament f, double ut)
        {
            return f.Longitude0 + (StellarRotation.Snodgrass(f.Latitude, EquatorialPeriod) * (ut - f.Start));
        }

        /// <summary>
        /// lead keeps filaments in the result for that many seconds after their End. Snapshot uses
        /// a quarter day.
        /// </summary>
        public List<StarFilament> FilamentsAt(double ut, double lead = 0.0)
        {
            var result = new List<StarFilament>();
            // Slots are scanned back MaxFilamentLife before ut.
            long from = (long)Math.Floor((ut - MaxFilamentLife) / SlotFilaments);
            long to = (long)Math.Floor(ut / SlotFilaments);
            for (long slot = from; slot <= to; slot++) {
                foreach (var f in FilamentSlot(slot)) {
                    if (ut < f.Start)
                        continue;
                    if (ut > f.End + lead)
                        continue;
                    result.Add(f);
                }
            }
            return result;
        }

        /// <summary>Eruptive filaments produce a CME when the filament is destabilised near
        /// the end of its life.</summary>
        Cme FilamentCme(StarFilament f)
        {
            // The CME starts where the filament sits at the moment it ends.
            double lon = FilamentLongitude(f, f.End);
            // The Id passed to MakeCme is offset from the filament Id, and a flare flux of 0.0
            // gives the slowest speed distribution. The cycle is taken at the eruption time, not
            // at the filament's start.
            return MakeCme(1000000000L + f.Id, f.End, f.Latitude, lon, 0.0, "Filament eruption", (int)CycleIndex(f.End));
        }

        // ------------------------------------------------------------------- API

        /// <summary>Queues a CME for launch at its LaunchTime; propagation, hit testing and
        /// snapshots all treat it like any procedural event.</summary>
        public void Inject(Cme cme)
        {
            // The CME is marked as injected and stored as returned by Prepare. Resetting _cmeKey
            // forces the next CmesAt call to rebuild even inside the same bucket.
            lock (_gate) {
                cme.Injected = true;
                _injected.Add(cme.Prepare());
                _cmeKey = long.MinValue;
            }
        }

        /// <summary>
        /// Removes every injected CME and invalidates the CmesAt cache. Procedural events are
        /// unaffected.
        /// </summary>
        public void ClearInjected()
        {
            lock (_gate) {
                _injected.Clear();
                _cmeKey = long.MinValue;
            }
        }

        /// <summary>CMEs launched in the trailing window, cached per ten-minute bucket.</summary>
        public List<Cme> CmesAt(double ut, double maxAge)
        {
            // Ten-minute buckets let many frames within one bucket reuse a single Collect call.
            const double bucket = 600.0;
            // Example: ut = 1000 gives key 1, and so does any ut from 600 up to just below 1200.
            long key = (long)Math.Floor(ut / bucket);
            lock (_gate) {
                // A smaller maxAge than the cached one still hits the cache, because the cached
                // window is a superset. A larger one, a new bucket, or a change in the injected
                // count forces a rebuild.
                if (key != _cmeKey || maxAge > _cmeAge || _cmeInjected != _injected.Count || _cmeCache == null) {
                    // The window runs from at least an hour before the start of the bucket to
                    // its end. It therefore contains [ut - maxAge, ut] for every ut in the
                    // bucket. For example, ut = 1000 gives the window [600 - age, 1200].
                    double to = (key + 1) * bucket;
                    // The window is at least an hour deep, so short maxAge queries share one wider
                    // cache.
                    double age = Math.Max(maxAge, 3600.0);
                    // The window starts at the bucket's start minus age, so [ut - maxAge, ut] fits
                    // inside it for every ut in the bucket.
                    _cmeCache = Collect(to - bucket - age, to);
                    _cmeKey = key;
                    _cmeAge = age;
                    _cmeInjected = _injected.Count;
                }
                // Returns a new list each call, so callers may modify it without touching the
                // cache.
                var result = new List<Cme>();
                foreach (var cme in _cmeCache)
                    if (cme.LaunchTime <= ut && cme.LaunchTime >= ut - maxAge)
                        result.Add(cme);
                return result;
            }
        }

        public List<Cme> CmesBetween(double from, double to)
        {
            // Bypasses the CmesAt cache and runs a fresh Collect for any window, still under the
            // lock because Collect reads the slot caches and the injected list.
            lock (_gate) return Collect(from, to);
        }

        /// <summary>
        /// Expects _gate to be held by the caller. Both ends of the window are inclusive.
        /// </summary>
        List<Cme> Collect(double from, double windowEnd)
        {
            var result = new List<Cme>();

            // Procedural CMEs appear only when the profile enables them and Activity is positive.
            // Injected CMEs are added below either way.
            if (_profile.Cmes && _profile.Activity > 0.0) {
                // Same back-scan as FlaresBetween, so regions that emerged up to MaxRegionLife
                // before the window still contribute.
                long a = (long)Math.Floor((from - MaxRegionLife) / SlotRegions);
                long b = (long)Math.Floor(windowEnd / SlotRegions);
                for (long slot = a; slot <= b; slot++) {
                    foreach (var r in RegionSlot(slot)) {
                        if (r.Emerge > windowEnd || r.Emerge + r.Life < from)
                            continue;
                        foreach (var cme in EventsOf(r).Cmes)
                            if (cme.LaunchTime >= from && cme.LaunchTime <= windowEnd)
                                result.Add(cme);
                    }
                }

                // A filament ending inside the window started at most MaxFilamentLife earlier, so
                // no eruption is missed.
                long c = (long)Math.Floor((from - MaxFilamentLife) / SlotFilaments);
                long d = (long)Math.Floor(windowEnd / SlotFilaments);
                for (long slot = c; slot <= d; slot++) {
                    foreach (var f in FilamentSlot(slot)) {
                        if (!f.Erupts || f.End < from || f.End > windowEnd)
                            continue;
                        // The draw is fixed per filament, so raising CmeRate only adds eruptions
                        // and never replaces ones already admitted.
                        if (StarRandom.Unit(_profile.Seed, f.Id, 0, 43) >= _profile.CmeRate)
                            continue;
                        result.Add(FilamentCme(f));
                    }
                }
            }

            // Injected CMEs are filtered by the same inclusive window.
            foreach (var cme in _injected)
                if (cme.LaunchTime >= from && cme.LaunchTime <= windowEnd)
                    result.Add(cme);

            // Region, filament and injected CMEs are merged into one list ordered by launch time.
            // Snapshot walks this list from newest to oldest.
            result.Sort((x, y) => x.LaunchTime.CompareTo(y.LaunchTime));
            return result;
        }

        // ---------------------------------------------------------------- snapshot

        /// <summary>Unit vector and tangent frame for a surface point.</summary>
        public static void Tangents(double lat, double lon, out Double3 position, out Double3 east, out Double3 north)
        {
            // Latitude and longitude are in radians. The y axis points to the north pole.
            double cl = Math.Cos(lat);
            double sl = Math.Sin(lat);
            double c = Math.Cos(lon);
            double s = Math.Sin(lon);
            // Longitude 0 on the equator gives (1, 0, 0), and longitude pi/2 gives (0, 0, 1).
            position = new Double3(cl * c, sl, cl * s);
            // The derivative of position with respect to longitude, divided by cos(lat), so it
            // stays a unit vector.
            east = new Double3(-s, 0.0, c);
            // The derivative of position with respect to latitude. Together with east and position
            // it forms an orthonormal frame.
            north = new Double3(-sl * c, cl, -sl * s);
        }

        /// <summary>
        /// Builds an observed scene.
        ///
        /// Items are admitted by importance: their size and brightness, weighted by how they
        /// face the viewer.
        /// </summary>
        public StarScene Snapshot(double ut, Double3 toViewer, int maxSpots = 24, int maxStructures = 20, int maxShells = 3, bool includeFilaments = true)
        {
            // Scene-wide values are taken at ut: the activity level, the phase, and below it the
            // streamer spread and cycle polarity.
            var scene = new StarScene { Time = ut, Activity = Level(ut), CyclePhase = Phase(ut) };
            // The spread follows the cycle shape scaled by its amplitude, with amplitude capped at
            // 1.2 and the result capped at 1.
            scene.StreamerSpread = Math.Min(1.0, Shape(Phase(ut)) * Math.Min(CycleAmplitude(CycleIndex(ut)), 1.2));
            scene.PolarityOfCycle = (CycleIndex(ut) & 1L) == 0 ? 1.0 : -1.0;

            // A zero viewer vector falls back to +Z rather than normalizing a zero vector.
            var view = toViewer.Length > 0.0 ? toViewer.Normalized() : Double3.UnitZ;
            // Candidates are stored with negative importance as the key, so an ascending sort puts
            // the most important first.
            var spots = new List<KeyValuePair<double, SpotGroup>>();
            var structures = new List<KeyValuePair<double, StarStructure>>();

            // Only the last day of flares is needed, because glow and post-flare arcades fade well
            // within that time.
            var flares = FlaresBetween(ut - Day, ut);
            // Regions that produced loops are kept here for the pairwise interconnecting loops
            // built below.
            var groups = new List<(ActiveRegion r, Double3 dir, double half, double strength, double flare)>();

            if (_profile.Spots || _profile.Prominences) {
                foreach (var r in RegionsAt(ut)) {
                    double age = r.AgeFraction(ut);
                    double env = ActiveRegion.Envelope(age);
                    // Regions at the faint ends of their envelope, or whose scaled area is under 6
                    // MSh, are skipped entirely: no spots, loops or arcades.
                    if (env < 0.03) continue;
                    if (r.AreaMsh * env < 6.0) continue;

                    double lon = RegionLongitude(r, ut);
                    Tangents(r.Latitude, lon, out var dir, out var east, out var north);

                    double area = r.AreaMsh * env;
                    // Bipole half-spacing grows with the square root of area and widens from 60%
                    // to full size over the first 30% of the region's age. Example: area 100 at
                    // full size gives b = 0.045 and half = 0.0225.
                    double b = 0.045 * Math.Sqrt(r.AreaMsh / 100.0) * (0.6 + (0.4 * Math.Min(1.0, age / 0.3)));
                    double half = 0.5 * b;
                    double polarity = r.Latitude >= 0.0 ? 1.0 : -1.0;
                    double horiz = Math.Cos(r.Tilt);
                    // Tilt is mirrored between hemispheres, so Joy's-law tilt has the same sense
                    // toward the equator in both.
                    double vert = polarity * Math.Sin(r.Tilt);
                    // The bipole axis lies in the tangent plane and is mostly east-west, tipped by
                    // the tilt.
                    var axis = ((east * horiz) - (north * vert)).Normalized();

                    // Flare brightening inside the active region, from the most recent flares.
                    double glow = 0.0;
                    double recent = 0.0;
                    double recentAt = 0.0;
                    foreach (var f in flares) {
                        if (f.RegionId != r.Id || f.Time > ut) continue;
                        double d = ut - f.Time;
                        // Glow decays with a 2400-second time constant and reaches full strength
                        // for fluxes of about 1e-4 and above. A flux at the floor gives log10(2) /
                        // 2, about 0.15. The strongest value among this region's flares is kept.
                        double g = Math.Exp(-d / 2400.0) * Math.Min(1.0, Math.Log10((f.Flux / FlareMinFlux) + 1.0) / 2.0);
                        glow = Math.Max(glow, g);
                        // Tracks the largest flare in the last 16 hours, which drives the
                        // post-flare arcade below.
                        if (f.Flux > recent && d < 57600.0) { recent = f.Flux; recentAt = f.Time; }
                    }

                    // Radius grows with the square root of area. Example: area 100 gives about
                    // 0.0105, in the unit-sphere units of dir.
                    double spotRadius = Math.Sqrt(1.1e-6 * area);
                    if (_profile.Spots) {
                        var spotGroup = new SpotGroup {
                            Dir = dir,
                            Axis = axis,
                            HalfSeparation = half,
                            UmbraRadius = 0.42 * spotRadius,
                            FaculaRadius = (2.6 * spotRadius) + (0.7 * half) + 0.01,
                            Strength = env,
                            Flare = glow,
                            Seed = r.Seed,
                            Polarity = r.Polarity,
                            AreaMsh = area,
                            Age = age,
                        };
                        // The +0.3 keeps groups slightly past the limb in the running. Ranking
                        // weight then runs from 0.5 for hidden groups up to 1.15 at disc centre.
                        double visibility = Math.Max(Double3.Dot(dir, view) + 0.3, 0.0);
                        spots.Add(new KeyValuePair<double, SpotGroup>(-area * (0.5 + (0.5 * visibility)), spotGroup));
                    }

                    if (_profile.Prominences) {
                        // Closed coronal loops joining the two polarities.
                        int loops = area > 200.0 ? 3 : area > 50.0 ? 2 : 1;
                        // Loop draws are seeded by region Id, so the loops keep their shape from
                        // frame to frame.
                        var lrng = new StarRandom(_profile.Seed, r.Id, 0, 53);
                        for (int k = 0; k < loops; k++) {
                            // The first loop is centred and at full height. The others are offset
                            // north or south by up to 0.6 of the half-spacing and are lower.
                            double off = k == 0 ? 0.0 : (lrng.Next() - 0.5) * 1.2 * half;
                            double height = k == 0 ? 1.0 : 0.55 + (0.5 * lrng.Next());
                            var shift = north * off;
                            // Each loop is slanted against the bipole axis; toward the limb its
                            // footpoints turn across the line of sight.
                            double slant = k == 0 ? (lrng.Next() - 0.5) * 1.4 : (lrng.Next() - 0.5) * 2.4;
                            var across = (axis * Math.Cos(slant) + Double3.Cross(dir, axis) * Math.Sin(slant)).Normalized();
                            // polar is 0 at disc centre and 1 at the limb.
                            double polar = 1.0 - Math.Abs(Double3.Dot(dir, view));
                            var side = Double3.Cross(dir, view);
                            if (side.Length > 1e-3) {
                                side = side.Normalized();
                                // side is flipped to point the same way as across, so blending
                                // them cannot cancel out.
                                if (Double3.Dot(side, across) < 0.0)
                                    side = -side;
                                // No blend up to polar 0.15, rising linearly to a maximum of 0.85
                                // from polar 0.65 onward.
                                double mix = 0.85 * Math.Min(Math.Max((polar - 0.15) / 0.5, 0.0), 1.0);
                                across = ((across * (1.0 - mix)) + (side * mix)).Normalized();
                            }
                            // The footpoints are placed symmetrically about the shifted centre and
                            // projected back onto the sphere.
                            var p = (dir + shift + (across * half)).Normalized();
                            var q = (dir + shift - (across * half)).Normalized();
                            var separation = (p - q).Length;
                            var arch = new StarStructure {
                                Kind = StructureKind.Arch,
                                A = p,
                                B = q,
                                Height = Math.Max(0.5 * separation * (0.9 + (0.5 * lrng.Next())) * height, 0.012),
                                Width = 0.010 + (0.006 * lrng.Next()),
                                Ribbon = 0.09 * separation * (0.6 + lrng.Next()),
                                Nest = 1.0,
                                Brightness = ((0.5 + (0.5 * Math.Min(1.0, area / 400.0))) * (0.6 + (0.4 * env))) + (0.5 * glow),
                                Opacity = 0.6,
                                Erupt = 0.0,
                                Seed = r.Seed + k,
                                Label = "Loops"
                            };
                            structures.Add(new KeyValuePair<double, StarStructure>(-Importance(arch, view, 1.0), arch));
                        }

                        // Hot post-flare arcade just after the strongest recent flare.
                        if (recent >= 1.0e-5) {
                            double since = ut - recentAt;
                            // The arcade grows over 4 hours. It stays at full strength for 8 hours
                            // and then fades linearly to zero by 16 hours, which matches the
                            // window tracked above.
                            double fade = Math.Min(since / 14400.0, 1.0);
                            double decay = since < 28800.0 ? 1.0 : Math.Max(0.0, 1.0 - ((since - 28800.0) / 28800.0));
                            if (decay > 0.0) {
                                double span = 1.6 * b;
                                // Footpoints straddle the region north-south, across the mostly
                                // east-west bipole axis.
                                var p = (dir + (north * (0.5 * span))).Normalized();
                                var q = (dir - (north * (0.5 * span))).Normalized();
                                var arcade = new StarStructure {
                                    Kind = StructureKind.Arch,
                                    A = p,
                                    B = q,
                                    Height = (0.4 + (0.6 * fade)) * 0.6 * span,
                                    Width = 0.004,
                                    Ribbon = (0.7 * half) + 0.02,
                                    Nest = 5.0,
                                    Brightness = (0.8 + (0.4 * Math.Min(1.0, Math.Log10(recent / 1.0e-5)))) * decay,
                                    Opacity = 0.5,
                                    Seed = r.Seed + 99.0,
                                    Label = "Post-flare arcade"
                                };
                                structures.Add(new KeyValuePair<double, StarStructure>(-Importance(arcade, view, 1.5), arcade));
                            }
                        }

                        // Only regions that reach this point, that is with prominences enabled,
                        // take part in interconnecting loops.
                        groups.Add((r, dir, half, env, glow));
                    }
                }

                // Coronal loops connecting pairs of nearby active regions.
                for (int i = 0; i < groups.Count; i++) {
                    // groups follows RegionsAt's ascending Id order, so a always has the smaller
                    // Id and the pair seeds stay the same from frame to frame.
                    for (int j = i + 1; j < groups.Count; j++) {
                        var a = groups[i];
                        var b = groups[j];
                        double c = Double3.Dot(a.dir, b.dir);
                        // The dot product is clamped to [-1, 1] so rounding cannot push Acos out
                        // of its domain.
                        double angle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, c)));
                        // Pairs are linked only at separations between 0.09 and 0.95 radians.
                        if (angle < 0.09 || angle > 0.95)
                            continue;
                        // A fixed per-pair draw drops some eligible pairs, and drops the same
                        // pairs in every frame.
                        if (StarRandom.Unit(_profile.Seed, a.r.Id, b.r.Id, 61) > 0.85)
                            continue;
                        var span = (a.dir - b.dir).Length;
                        var pairRng = new StarRandom(_profile.Seed, a.r.Id, b.r.Id, 62);
                        var arcade = new StarStructure {
                            Kind = StructureKind.Arch,
                            A = a.dir,
                            B = b.dir,
                            Height = Math.Min(0.6 * span * (0.8 + (0.5 * pairRng.Next())), 0.4),
                            Width = 0.020 + (0.008 * pairRng.Next()),
                            Ribbon = (0.06 * span) + 0.008,
                            Nest = 1.0,
                            Brightness = 0.55 * Math.Min(a.strength, b.strength) + 0.15,
                            Opacity = 0.4,
                            Seed = pairRng.Next() * 100.0,
                            Label = "Interconnecting loops"
                        };
                        structures.Add(new KeyValuePair<double, StarStructure>(-Importance(arcade, view, 1.2), arcade));
                    }
                }
            }

            // Only filaments that are visible right now, or that are about to lift off.
            if (_profile.Prominences && includeFilaments) foreach (var f in FilamentsAt(ut, 0.25 * Day)) {
                // After End, the longitude is frozen at its value at End.
                double lon = FilamentLongitude(f, Math.Min(ut, f.End));
                Tangents(f.Latitude, lon, out var dir, out var east, out var north);
                var axis = (east * Math.Cos(f.Tilt)) + (north * Math.Sin(f.Tilt));
                // Removes any radial component so the axis lies in the tangent plane at dir.
                axis = (axis - (dir * Double3.Dot(axis, dir))).Normalized();
                double age = (ut - f.Start) / f.Life;
                // Brightness ramps up over the first 6% of life and down over the last 6%.
                // Example: age 0.03 gives 0.5. Past the end this goes negative, and the Math.Max
                // below clamps it.
                double fade = Math.Min(1.0, Math.Min(age / 0.06, (1.0 - age) / 0.06));

                // Rise during the final hours of an eruptive filament.
                double untilEnd = f.End - ut;
                bool rising = untilEnd < 0.0;
                if (rising && !f.Erupts) continue;
                // Lift rises linearly over the final four hours of an eruptive filament: 7200
                // seconds before End gives 0.5, and the height then grows by 1 + 2.5 * 0.25.
                double lift = f.Erupts && untilEnd < 14400.0 ? Math.Min(1.0, 1.0 - (untilEnd / 14400.0)) : 0.0;
                if (rising && f.Erupts) continue;

                var structure = new StarStructure {
                    Kind = StructureKind.Filament,
                    A = dir,
                    B = axis,
                    Height = f.Height * (1.0 + (2.5 * lift * lift)),
                    Width = 0.006,
                    Ribbon = f.HalfLength,
                    Brightness = Math.Max(fade, 0.0) * (0.55 + (0.4 * lift)),
                    Opacity = 0.9,
                    Erupt = lift * 0.4,
                    Seed = f.Seed * 100.0,
                    Label = "Filament"
                };
                // Nearly invisible filaments, such as those at the very start or end of life, are
                // dropped before ranking.
                if (structure.Brightness <= 0.02) continue;
                structures.Add(new KeyValuePair<double, StarStructure>(-Importance(structure, view, 1.0), structure));
            }

            if (_profile.Cmes || _profile.Prominences) {
                // Recomputed every frame but served by the CmesAt bucket cache.
                var shells = CmesAt(ut, Day);
                // Walks from the newest launch to the oldest, so the maxShells cap keeps the most
                // recent shells.
                for (int i = shells.Count - 1; i >= 0; i--) {
                    var cme = shells[i];
                    double d = cme.Distance(ut);
                    // Apex is the CME's Distance at ut expressed in units of StarRadius.
                    double apex = d / cme.StarRadius;
                    Tangents(cme.Latitude, cme.Longitude, out var dir, out var east, out var north);

                    // The eruption is an arch rising with the flux rope.
                    if (apex < 3.0 && _profile.Prominences) {
                        double tilt = cme.AxisAngle * 0.3;
                        var axis = ((east * Math.Cos(tilt)) + (north * Math.Sin(tilt))).Normalized();
                        // Wider CMEs spread their footpoints further, up to 0.45.
                        double spread = Math.Min(0.12 + (0.3 * cme.HalfWidth), 0.45);
                        var p = (dir + (axis * spread)).Normalized();
                        var q = (dir - (axis * spread)).Normalized();
                        // The arch height follows the apex above the surface, with a floor of
                        // 0.02.
                        double rise = Math.Max((apex - 1.0) * 0.8, 0.02);
                        var arch = new StarStructure {
                            Kind = StructureKind.Arch,
                            A = p,
                            B = q,
                            Height = rise,
                            Width = 0.012 * (1.0 + 0.5 * apex),
                            Ribbon = 0.1 + (0.08 * apex),
                            Nest = 1.0,
                            Brightness = 1.0,
                            Opacity = 0.8,
                            Erupt = 1.0 - Math.Min(1.0, (apex - 1.1) / 1.9),
                            Seed = cme.Id % 997L,
                            Label = "Eruption"
                        };
                        structures.Add(new KeyValuePair<double, StarStructure>(-Importance(arch, view, 3.0), arch));
                    }

                    // Expanding flux-rope cross-section of the shell itself.
                    if (apex > 1.5 && apex < 14.0 && _profile.Cmes && scene.Shells.Count < maxShells) {
                        scene.Shells.Add(new CmeShell {
                            Dir = dir,
                            Apex = apex,
                            HalfWidth = cme.HalfWidth,
                            Seed = cme.Id % 997L,
                            Core = 1.0,
                            Id = cme.Id,
                        });
                    }
                }
            }

            // Ascending order on negative importance puts the most important spots first. At most
            // maxSpots are kept.
            spots.Sort((a, b) => a.Key.CompareTo(b.Key));
            for (int i = 0; i < spots.Count && i < maxSpots; i++)
                scene.Spots.Add(spots[i].Value);

            structures.Sort((a, b) => a.Key.CompareTo(b.Key));
            for (int i = 0; i < structures.Count && i < maxStructures; i++) {
                // A key of zero or more means zero importance, for example a structure beyond the
                // visibility cutoff. The sorted list has nothing better after it, so the loop
                // stops.
                if (structures[i].Key >= 0.0)
                    break;
                scene.Structures.Add(structures[i].Value);
            }

            // FlareLevel reflects only spots that made it into the scene.
            foreach (var s in scene.Spots)
                scene.FlareLevel = Math.Max(scene.FlareLevel, s.Flare);

            return scene;
        }

        static double Importance(StarStructure s, Double3 view, double weight)
        {
            // Arches are judged by the midpoint of their footpoints, and filaments by their
            // position A, since B holds their axis.
            double facing = Double3.Dot(s.Kind == StructureKind.Arch ? (s.A + s.B).Normalized() : s.A, view);

            // Structures rotating out of sight are dropped entirely rather than being
            // admitted and pruned again every frame while they slide behind the limb.
            double visible = facing > -0.35 ? 1.0 : 0.0;
            // Arch size is height plus half the footpoint separation. Filament size weights height
            // four times and half-length by 0.3.
            double size = s.Kind == StructureKind.Arch ? s.Height + (0.5 * (s.A - s.B).Length) : (s.Height * 4.0) + (s.Ribbon * 0.3);
            // Boosts structures near the limb: facing 0 gives 2.5, while disc centre gives almost
            // exactly 1. Limb loops stand out against space.
            double nearCenter = 1.0 + (1.5 * Math.Exp(-facing * facing * 6.0));
            // Example: an arch of size 0.1 and brightness 1 at the limb, weighted 1.0, scores 0.15
            // * 1.3 * 2.5, about 0.49.
            return weight * visible * (size + 0.05) * (0.3 + s.Brightness) * nearCenter;
        }
    }
}
