namespace Roost.Data.Services;

/// <summary>
/// Why a new Context is being created: an ordinary attachment stores the file identity,
/// an ambiguity recovery does not.
/// </summary>
internal enum ContextCreationIntent
{
    OrdinaryAttachment,
    /// <summary>
    /// Creates the Context without recording the file identity.
    /// </summary>
    AmbiguityRecovery
}
