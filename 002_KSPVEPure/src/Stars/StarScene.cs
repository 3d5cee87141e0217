using System.Collections.Generic;

namespace KSPVE.Pure.Stars
{
    /// <summary>
    /// What Snapshot sees of a star at one time: its cycle state and the spot groups, structures
    /// and CME shells admitted, most important first. The lists are created with the scene.
    /// </summary>
    public sealed class StarScene
    {
        public double Time;
        public double Activity;
        public double CyclePhase;
        public double StreamerSpread;
        public double PolarityOfCycle;
        public double FlareLevel;
        public readonly List<SpotGroup> Spots = new List<SpotGroup>();
        public readonly List<StarStructure> Structures = new List<StarStructure>();
        public readonly List<CmeShell> Shells = new List<CmeShell>();
    }
}
