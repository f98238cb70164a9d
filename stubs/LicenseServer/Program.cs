// Runs the license-server stand-in until Ctrl+C: dotnet run --project stubs/LicenseServer [-- PORT]
using NoteRoost.Stubs.LicenseServer;

var port = args.Length > 0 && int.TryParse(args[0], out var requested) ? requested : 0;
await using var server = RefusingLicenseServer.Start(port);
Console.WriteLine($"License-server stand-in on {server.BaseAddress}: refuses every request.");
Console.WriteLine($"  NOTEROOST_TRIAL_CLAIM_URL={server.TrialClaimUrl}");
Console.WriteLine($"  NOTEROOST_LICENSE_API_BASE_URL={server.LicenseApiBaseUrl}");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
await stop.Task;
