using Roost.Windows.WindowTracking;

namespace NoteRoost.Services;

/// <summary>
/// Asks each resolver for trusted path evidence.
/// </summary>
public sealed class CompositeFilePathResolver(params IExternalWindowFilePathResolver[] resolvers)
    : IExternalWindowFilePathResolver
{
    private readonly IExternalWindowFilePathResolver[] _resolvers = resolvers;

    /// <summary>
    /// Returns the first trusted path produced by the resolvers.
    /// </summary>
    public TrustedExternalFilePath? Resolve(ExternalWindowSnapshot window)
    {
        // Resolvers are asked in array order, and later ones are not called once one returns a
        // path; an empty array yields null.
        foreach (var resolver in _resolvers)
        {
            var path = resolver.Resolve(window);
            if (path is not null)
            {
                return path;
            }
        }

        return null;
    }
}
