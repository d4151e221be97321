/// <summary>
/// Carries a library root path as a positional record with value equality.
/// </summary>
internal record PortableExport(string LibraryRoot);
