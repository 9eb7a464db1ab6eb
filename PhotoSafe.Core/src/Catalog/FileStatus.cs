/*
 * Lists each catalog row's state, stored by member name in the Status column.
 */
namespace PhotoSafe.Core.Catalog;

public enum FileStatus
{
    Pending,
    Verified,
    Failed,
    Duplicate,
}
