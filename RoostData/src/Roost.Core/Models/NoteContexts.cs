namespace Roost.Core.Models;

/// <summary>Well-known context ids that no stored <see cref="RoostContext"/> uses.</summary>
public static class NoteContexts
{
    /// <summary>The transient Workspace context of read-only browse views, such as a version preview.</summary>
    public static readonly Guid Browse = new("6b1d2f0e-8c4a-4e7b-9a53-0b7e5c2d9f41");
}
