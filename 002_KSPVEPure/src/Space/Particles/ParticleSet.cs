using System;
using KSPVE.Pure.Numerics;

namespace KSPVE.Pure.Space.Particles
{
    /// <summary>A growable array of particles; only the first Count entries of Items are live.</summary>
    public sealed class ParticleSet
    {
        public StructureParticle[] Items = new StructureParticle[0];
        public int Count { get; private set; }

        /// <summary>Empties the set and keeps its capacity.</summary>
        public void Clear() => Count = 0;

        /// <summary>Makes room for at least <paramref name="capacity"/> particles.</summary>
        public void Ensure(int capacity)
        {
            if (Items.Length < capacity)
            {
                Array.Resize(ref Items, capacity);
            }
        }

        public void Add(Double3 position, double radius, Double3 reflect, Double3 emit, double opacity, float softness)
        {
            // Doubles when full, so a long run of adds costs amortised constant time.
            if (Count == Items.Length)
            {
                Ensure(Math.Max(8, Count * 2));
            }

            Items[Count++] = new StructureParticle
            {
                Position = position, Radius = radius, Reflect = reflect, Emit = emit, Opacity = opacity, Softness = softness
            };
        }
    }
}
