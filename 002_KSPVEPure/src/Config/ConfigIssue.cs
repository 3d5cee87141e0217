/*
 * Records one config problem as a severity, a path and a message; ToString joins them as the
 * severity, a space, the path, a colon and the message.
 */
namespace KSPVE.Pure.Config
{
    /// <summary>
    /// A problem found while reading config. Path is "NODE_NAME/key".
    /// </summary>
    public sealed class ConfigIssue
    {
        private readonly IssueSeverity _severity;
        private readonly string _path;
        private readonly string _message;

        public ConfigIssue(IssueSeverity severity, string path, string message)
        {
            _severity = severity;
            _path = path;
            _message = message;
        }

        public override string ToString()
        {
            return _severity + " " + _path + ": " + _message;
        }
    }
}
