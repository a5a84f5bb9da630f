using Velopack;

namespace CalbeRen.App;

/// <summary>
/// Updates for the installed build (Velopack): checks the release feed, downloads a newer release in
/// the background, and applies it on request or silently when the app exits.
/// </summary>
public sealed class UpdateService
{
    // Created on first use: App builds this service before VelopackApp has run.
    private UpdateManager? _manager;
    private VelopackAsset? _pending;

    public event Action<string>? UpdateReady;

    public string? PendingVersion => _pending?.Version.ToString();

    private UpdateManager Manager => _manager ??= new UpdateManager(PortableUpdateService.FeedBases[0]);

    /// <summary>True once a newer release is downloaded; false when not installed by Velopack or up to date.</summary>
    public async Task<bool> CheckAsync()
    {
        if (!Manager.IsInstalled) return false;
        var info = await Manager.CheckForUpdatesAsync().ConfigureAwait(false);
        if (info is null) return false;
        await Manager.DownloadUpdatesAsync(info).ConfigureAwait(false);
        _pending = info.TargetFullRelease;
        App.Log("update downloaded: " + PendingVersion);
        UpdateReady?.Invoke($"Version {PendingVersion} is ready. It installs when you quit DicText, or now from Check for updates.");
        return true;
    }

    /// <summary>Closes the app, applies the downloaded release and starts it again.</summary>
    public void RestartToUpdate()
    {
        if (_pending is not null) Manager.ApplyUpdatesAndRestart(_pending);
    }

    /// <summary>At exit: hands a release downloaded in this session to the updater, which applies it
    /// without UI once the app has closed. Nothing when none was downloaded.</summary>
    public void ApplyPendingOnExit()
    {
        if (_pending is null) return;
        try { Manager.WaitExitThenApplyUpdates(_pending, silent: true, restart: false); }
        catch (Exception ex) { App.Log("apply update on exit: " + ex.Message); }
    }
}
