/*
 * Names three contrail states: none, short-lived or persistent.
 */
namespace KSPVE.Pure.Atmospherics
{
    public enum ContrailKind { None, ShortLived, Persistent }
}
