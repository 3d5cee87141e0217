/*
 * Five nebula kinds: emission, reflection, dark, supernova remnant and pillars.
 */
namespace KSPVE.Pure.Space
{
    public enum NebulaGas
    {
        Emission,
        Reflection,
        Dark,
        SupernovaRemnant,
        Pillars,
    }
}
