/*
 * Eight space object kinds, from black holes to galaxies.
 */
namespace KSPVE.Pure.Space
{
    public enum SpaceObjectKind
    {
        BlackHole,
        NeutronStar,
        ProtoplanetaryDisk,
        DebrisDisk,
        AsteroidBelt,
        Nebula,
        Comet,
        Galaxy,
    }
}
