/*
 * The OS families DetectOs reports; any other system counts as Linux.
 */
namespace Shared.Debug
{
    public enum OperatingSystem
    {
        Windows,
        Linux,
        MacOs
    }
}
