using KSPVE.Pure.Config;
using KSPVE.Pure.Numerics;

namespace KSPVE.Pure.Space
{
    // One dark ring cut through a disk.
    public readonly struct DiskGap
    {
        public readonly double Radius;   // centre
        public readonly double Width;    // full width of the dark ring
        public readonly double Depth;    // 0 to 1

        /// <summary>
        /// Stores values as given. DiskGaps.Fill is what keeps width positive and depth within 0 to
        /// 1.
        /// </summary>
        public DiskGap(double radius, double width, double depth)
        {
            Radius = radius;
            Width = width;
            Depth = depth;
        }
    }

}
