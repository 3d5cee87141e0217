using KSPVE.Pure.Numerics;

namespace KSPVE.Pure.Stars
{
    /// <summary>
    /// Outside is zero and therefore the default zone.
    /// </summary>
    public enum CmeZone { Outside, Sheath, Cloud }

    public struct CmeSample
    {
        public CmeZone Zone;
        public double Fraction;
        public double Offset;
        public double LeadRadius;
        public double LeadSpeed;
    }

    /// <summary>
    /// A struct, so assignment copies it, including Id.
    /// </summary>
    public struct CmeShell
    {
        public Double3 Dir;
        public double Apex;
        public double HalfWidth;
        public double Seed;
        public double Core;
        public long Id;
    }
}
