/*
 * Declares Arch and Filament, a StructureKind separate from the one in Space.Particles.
 * StarStructure is plain data: endpoints A and B, height and width, shape and appearance values,
 * an eruption value, a seed and a label.
 */
using KSPVE.Pure.Numerics;

namespace KSPVE.Pure.Stars
{
    public enum StructureKind { Arch, Filament }

    public struct StarStructure
    {
        public StructureKind Kind;
        public Double3 A;
        public Double3 B;
        public double Height;
        public double Width;
        public double Ribbon;
        public double Nest;
        public double Brightness;
        public double Opacity;
        public double Erupt;
        public double Seed;
        public string Label;
    }
}
