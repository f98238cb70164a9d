namespace NoteRoost.Services;

/// <summary>The installer a signed update manifest names: where to download it, its SHA-256 (hex) and its size.</summary>
public sealed record UpdateInstaller(string Url, string Sha256, long SizeBytes);
