namespace PhotoSafe.Core.Catalog;

// The "did we already have this exact file?" key - same path, size and modified time means same
// file, so we skip it on a rerun. Value type (record struct) so it's cheap in the big HashSet.
public readonly record struct FileKey(string PhonePath, long SizeBytes, string ModifiedUtc);
