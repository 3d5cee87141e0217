namespace KSPVE.Pure
{
    /// <summary>
    /// Whether this session starts in safe mode.
    /// </summary>
    public static class SafeModePolicy
    {
        /// <summary>
        /// Forced by the launch option first; else when the previous session did not end cleanly
        /// and logged errors. An unclean end without errors, such as a killed process, is not enough.
        /// </summary>
        public static SafeModeReason Decide(bool forceSafeMode, bool previousSessionUnclean, int previousSessionErrorCount)
        {
            if (forceSafeMode) return SafeModeReason.ForcedByLaunchOption;
            if (previousSessionUnclean && previousSessionErrorCount > 0) return SafeModeReason.PreviousSessionCrashedWithErrors;
            return SafeModeReason.None;
        }
    }
}
