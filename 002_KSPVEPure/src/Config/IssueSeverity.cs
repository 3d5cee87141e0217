/*
 * Two issue severities: Warning or Error.
 */
namespace KSPVE.Pure.Config
{
    public enum IssueSeverity { Warning, Error }
}
