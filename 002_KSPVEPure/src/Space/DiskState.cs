/*
 * Carries an immutable snapshot of a disk's presence, extents, lensing shape, mask band,
 * brightness, jets and extra effects. ShapeInner and ShapeOuter fall back to Inner and Outer when
 * they are left as NaN. Configured builds a fully present disk at unit brightness with every
 * optional effect zeroed.
 */
using KSPVE.Pure.Numerics;

namespace KSPVE.Pure.Space
{
    // The lens's idea of the disk: how present it is, its extents, its shape and its jets.
    public readonly struct DiskState
    {
        public readonly double Presence;
        public readonly double Inner;
        public readonly double Outer;
        public readonly double Thickness;
        public readonly double ShapeInner;               // what the lensing warps by, Inner unless given
        public readonly double ShapeOuter;
        public readonly double MaskInner;                // 0 without a mask
        public readonly double MaskOuter;
        public readonly double MaskSoftness;
        public readonly double Brightness;
        public readonly double Jets;
        public readonly double JetLength;
        public readonly double Spiral;
        public readonly double JetHeads;
        public readonly double LaunchFlash;

        /// <summary>
        /// NaN marks a shape radius as not given, so an explicit 0 is kept as a real value; this
        /// also applies when a caller passes NaN directly.
        /// </summary>
        public DiskState(double presence, double inner, double outer, double thickness, double brightness,
            double jets, double jetLength, double spiral = 0, double jetHeads = 0, double launchFlash = 0,
            double shapeInner = double.NaN, double shapeOuter = double.NaN,
            double maskInner = 0, double maskOuter = 0, double maskSoftness = 0)
        {
            Presence = presence;
            Inner = inner;
            Outer = outer;
            Thickness = thickness;
            // The fallback copies the inner argument itself, so Inner and ShapeInner are equal
            // unless a different shape radius is passed.
            ShapeInner = double.IsNaN(shapeInner) ? inner : shapeInner;
            ShapeOuter = double.IsNaN(shapeOuter) ? outer : shapeOuter;
            MaskInner = maskInner;
            MaskOuter = maskOuter;
            MaskSoftness = maskSoftness;
            Brightness = brightness;
            Jets = jets;
            JetLength = jetLength;
            Spiral = spiral;
            JetHeads = jetHeads;
            LaunchFlash = launchFlash;
        }

        /// <summary>
        /// Presence and brightness are both 1. Spiral, jet heads, launch flash and mask are all 0,
        /// and the shape follows inner and outer through the NaN defaults.
        /// </summary>
        public static DiskState Configured(double inner, double outer, double thickness, double jets, double jetLength)
            => new(1, inner, outer, thickness, 1, jets, jetLength);
    }
}
