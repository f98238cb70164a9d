/*
 * Automatic update scheduling applies only to installs that are not store-managed.
 */
namespace NoteRoost.Services;

internal static class AutomaticUpdateSchedulerFactory
{
    internal static bool ShouldSchedule(InstallationChannelService channel) =>
        !channel.IsStoreManaged;
}
