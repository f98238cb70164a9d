// Runs the update-feed stand-in until Ctrl+C:
//   dotnet run --project stubs/UpdateFeed -- PROFILE VERSION [INSTALLER] [PORT]
// PROFILE is the disposable test profile (under the temp folder); it gets the marker file the app's test mode demands
// and the public key. Without INSTALLER it serves a small placeholder, which the app refuses at the Authenticode check.
using System.Text;
using NoteRoost.Stubs.UpdateFeed;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: UpdateFeed PROFILE VERSION [INSTALLER] [PORT]");
    return 2;
}

var profile = Path.TrimEndingDirectorySeparator(Path.GetFullPath(args[0]));
var temp = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.GetTempPath()));
if (!profile.StartsWith(temp + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
{
    Console.Error.WriteLine($"The profile must lie under {temp}, as the app's test mode requires.");
    return 2;
}

Directory.CreateDirectory(profile);
// DirectUpdateTestConfiguration.MarkerFileName and MarkerValue.
File.WriteAllText(Path.Combine(profile, ".clingnote-direct-update-test-profile"),
    "Disposable ClingNote direct-update manual-test profile. Safe to delete.");
var installer = args.Length > 2 && args[2].Length > 0
    ? File.ReadAllBytes(args[2])
    : Encoding.UTF8.GetBytes($"ClingNote {args[1]} placeholder installer from the update-feed stand-in.");
var port = args.Length > 3 && int.TryParse(args[3], out var requested) ? requested : 0;
var keyPath = Path.Combine(profile, "update-feed-test-key.spki");
await using var server = UpdateFeedServer.Start(args[1], installer, keyPath, port);

Console.WriteLine($"Update-feed stand-in on {server.BaseAddress}: ClingNote {args[1]}, {installer.Length} bytes.");
Console.WriteLine($"  NOTEROOST_DIRECT_UPDATE_TEST_MODE=1");
Console.WriteLine($"  NOTEROOST_DATA_DIRECTORY={profile}");
Console.WriteLine($"  NOTEROOST_DIRECT_UPDATE_TEST_FEED_URL={server.FeedUrl}");
Console.WriteLine($"  NOTEROOST_DIRECT_UPDATE_TEST_PUBLIC_KEY={keyPath}");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
await stop.Task;
return 0;
