/*
 * Four log levels, ordered from Debug up to Error.
 */
namespace KSPVE.Pure
{
    public enum LogLevel { Debug, Info, Warning, Error }
}
