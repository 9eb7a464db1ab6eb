/*
 * Lists the four outcomes of a cleanup comparison.
 */
namespace PhotoSafe.Core.Cleanup;

public enum CleanupCompare
{
    NotEntered,
    Match,
    GoogleHigher,
    GoogleLower,
}
