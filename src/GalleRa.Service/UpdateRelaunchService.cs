using Microsoft.Extensions.Hosting;
using GalleRa.Core;

namespace GalleRa.Service;

/// <summary>Hosted service that brings the app back after an in-service update (see UpdateManager).</summary>
public sealed class UpdateRelaunchService : BackgroundService
{
    private UpdateManager _updates;
    public UpdateRelaunchService(UpdateManager updates) => _updates = updates;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Give the rest of the service a moment to come up first, then relaunch once.
        await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
        // Runs once per service start; a marker written later waits until the next start.
        _updates.RelaunchIfPending();
    }
}
