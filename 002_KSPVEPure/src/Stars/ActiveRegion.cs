namespace KSPVE.Pure.Stars
{
    /// <summary>
    /// A sunspot group over its life; Snapshot draws it as a SpotGroup and its loops. Angles in
    /// radians, times in seconds, area in millionths of a hemisphere.
    /// </summary>
    public struct ActiveRegion
    {
        public long Id;
        public double Emerge;
        public double Life;
        public double Latitude;
        public double Longitude0;
        public double AreaMsh;
        public double Tilt;
        public double Polarity;
        public int Cycle;
        public double Seed;

        /// <summary>0 at emergence, 1 at the end of its life.</summary>
        public double AgeFraction(double ut)
        {
            return (ut - Emerge) / Life;
        }

        /// <summary>Strength over life: 0 outside [0, 1], a rise to 1 over the first tenth, then
        /// a linear decay, as a group's area decays.</summary>
        public static double Envelope(double age)
        {
            if (age <= 0.0 || age >= 1.0) return 0.0;
            return age < 0.1 ? age / 0.1 : (1.0 - age) / 0.9;
        }
    }
}
