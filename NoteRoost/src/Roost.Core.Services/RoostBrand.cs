using NoteRoost.Services;

namespace Roost.Core.Services;

/// <summary>The product name the notes app shows in its own captions.</summary>
public static class RoostBrand
{
    public const string NotesAppName = NoteRoostProductInfo.ProductName;
}
