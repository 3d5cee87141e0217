namespace KSPVE.Pure.Stars
{
    /// <summary>
    /// A filament (a prominence on the disc) over its life; Snapshot draws it as a StarStructure
    /// of kind Filament. Angles in radians, Height in star radii.
    /// </summary>
    public struct StarFilament
    {
        public long Id;
        public double Start;
        public double Life;
        public double Latitude;
        public double Longitude0;
        public double HalfLength;
        public double Height;
        public double Tilt;
        public bool Erupts;
        public double Seed;

        public double End => Start + Life;
    }
}
