namespace PhotoSafe.Core.Catalog;

/// <summary>A catalog change that did not find the row it was meant for.</summary>
public sealed class CatalogException(string message) : Exception(message);
