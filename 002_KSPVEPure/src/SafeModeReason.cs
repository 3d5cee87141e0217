/*
 * Why safe mode is on: not at all, forced, or after a crashed session.
 */
namespace KSPVE.Pure
{
    public enum SafeModeReason
    {
        None,
        ForcedByLaunchOption,
        PreviousSessionCrashedWithErrors,
    }
}
