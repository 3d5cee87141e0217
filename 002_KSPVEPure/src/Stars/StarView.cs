/*
 * Selects one of three star views: Eye, HAlpha or Euv.
 */
using KSPVE.Pure.Numerics;

namespace KSPVE.Pure.Stars
{
    public enum StarView { Eye, HAlpha, Euv }
}
