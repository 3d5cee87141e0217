/*
 * Writes, at most once per run, a tab-separated table of every celestial body's physical, orbital
 * and rotation values to a file. TryWrite checks the options flag and that the body list is
 * loaded, then sets a static latch before calling Write. A failed write is therefore logged once
 * and never retried. Write builds the whole text in memory and saves it in a single call. Every
 * number goes through R, so it round-trips exactly and always uses a period as the decimal
 * separator.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using KSPVE.Core;
using KSPVE.Pure;

namespace KSPVE.Dev
{
    internal static class BodyDump
    {
        /// <summary>
        /// Shared by every call for the life of the process. Once it is set, TryWrite returns at
        /// once, even if the write threw.
        /// </summary>
        private static bool _done;

        public static void TryWrite(LaunchOptions options)
        {
            if (_done || options == null || !options.DumpBodies)
                return;
            // The bodies are not loaded yet, so return without setting the latch and let a later
            // call try again.
            if (FlightGlobals.fetch == null || FlightGlobals.Bodies == null || FlightGlobals.Bodies.Count == 0)
                return;
            // Set before writing, so that an exception in Write cannot make each later call retry
            // and log again.
            _done = true;

            try
            {
                Write();
            }
            catch (Exception ex)
            {
                Log.Exception("Writing the body dump failed", ex);
            }
        }

        private static void Write()
        {
            var sb = new StringBuilder();
            // The header has 16 columns. Each row below must append the same number of fields,
            // separated by 15 tabs.
            sb.AppendLine("name\tparent\tgravParameter_m3s2\tradius_m\tsemiMajorAxis_m\teccentricity\t" +
                          "inclination_deg\tLAN_deg\targumentOfPeriapsis_deg\tmeanAnomalyAtEpoch_rad\tepoch_s\tUT_s\t" +
                          "rotationPeriod_s\trotates\ttidallyLocked\tinitialRotation_deg");

            // Read once, so every row carries the same universal time.
            double ut = Planetarium.GetUniversalTime();
            foreach (CelestialBody body in FlightGlobals.Bodies)
            {
                if (body == null) continue;
                Orbit o = body.orbit;
                // A body with no orbit or no reference body gets an empty parent column.
                string parent = (o != null && o.referenceBody != null) ? o.referenceBody.bodyName : string.Empty;

                sb.Append(body.bodyName).Append('\t').Append(parent).Append('\t')
                  .Append(R(body.gravParameter)).Append('\t').Append(R(body.Radius)).Append('\t');

                // A body with no orbit of its own (the sun) leaves these columns empty.
                if (o == null || o.referenceBody == null || o.referenceBody == body)
                    sb.Append("\t\t\t\t\t\t\t");
                else
                    sb.Append(R(o.semiMajorAxis)).Append('\t').Append(R(o.eccentricity)).Append('\t')
                      .Append(R(o.inclination)).Append('\t').Append(R(o.LAN)).Append('\t')
                      .Append(R(o.argumentOfPeriapsis)).Append('\t').Append(R(o.meanAnomalyAtEpoch)).Append('\t')
                      .Append(R(o.epoch)).Append('\t');

                // The time and rotation columns are written for every body, including the one
                // whose orbit columns were left empty.
                sb.Append(R(ut)).Append('\t').Append(R(body.rotationPeriod)).Append('\t')
                  .Append(body.rotates ? '1' : '0').Append('\t').Append(body.tidallyLocked ? '1' : '0').Append('\t')
                  .Append(R(body.initialRotation)).AppendLine();
            }

            // Creates the folder first, because WriteAllText throws when the directory does not
            // exist.
            Directory.CreateDirectory(Path.GetDirectoryName(Paths.BodyDumpPath));
            File.WriteAllText(Paths.BodyDumpPath, sb.ToString());
            // The count is the length of the whole list, so it includes any null entries skipped
            // above.
            Log.Info("Wrote " + FlightGlobals.Bodies.Count + " bodies to " + Paths.BodyDumpPath + ".");
        }

        private static string R(double v)
        {
            // The "R" format parses back to the same double. The invariant culture keeps the
            // decimal point fixed whatever the user's locale.
            return v.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
