/*
 * Keeps the shared LicenseState in line with the stored license and with the server's verdict. At
 * startup it loads the stored state, then reloads it whenever a file watcher reports changes to
 * the license file, and marks the license unlicensed when the file is deleted. Two unawaited loops
 * call the server, once after 30 seconds and then about daily, through ValidateAsync. A confirmed
 * rejection starts a seven-day grace clock saved with the license. When the clock runs out,
 * ExpireGrace deletes the file and sets the status to unlicensed. Reloads are queued behind one
 * semaphore, and a validation is skipped when another is already running.
 */
using DorroNix.Shared;

namespace DorroNix.Service;

public class Worker : BackgroundService
{
    private readonly LicenseState _state;
    private readonly ILogger<Worker> _logger;
    /// <summary>
    /// Reloads wait their turn on this lock, while validations use the next lock only to skip when
    /// one is already running.
    /// </summary>
    private readonly SemaphoreSlim _reloadLock = new(1, 1);
    private readonly SemaphoreSlim _validateLock = new(1, 1);
    private const int GraceDays = 7;

    public Worker(LicenseState state, ILogger<Worker> logger)
    {
        _state = state;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Bounded retry for initial load
        StoredState? initialState = null;
        // Up to 5 load attempts with 4 pauses of 500 ms between them, so at most about 2 seconds
        // are spent before giving up.
        for (int i = 0; i < 5; i++)
        {
            initialState = TokenStore.LoadOrNull();
            if (initialState != null) break;
            if (i < 4)
                await Task.Delay(500, stoppingToken).ConfigureAwait(false);
        }

        // If every attempt returned null, the status is left as LicenseState already holds it
        // until a watcher event or a validation changes it.
        if (initialState != null)
        {
            _state.Status = ResolveStatus(initialState);
            _logger.LogInformation("License state: {Status}", _state.Status);
        }

        // The directory is created first because FileSystemWatcher throws if the directory to
        // watch does not exist.
        var licenseDir = Path.GetDirectoryName(TokenStore.FilePath)!;
        Directory.CreateDirectory(licenseDir);

        // Scope the watcher to license.dat
        var watcher = new FileSystemWatcher(licenseDir, Path.GetFileName(TokenStore.FilePath))
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            EnableRaisingEvents = true
        };
        try
        {
            // Watcher events are raised on thread-pool threads. The returned tasks are discarded,
            // and each handler catches its own failures.
            watcher.Changed += (_, _) => _ = ReloadFromDiskAsync(stoppingToken);
            watcher.Created += (_, _) => _ = ReloadFromDiskAsync(stoppingToken);
            watcher.Renamed += (_, _) => _ = ReloadFromDiskAsync(stoppingToken);
            watcher.Deleted += (_, _) => _ = HandleDeletedAsync(stoppingToken);

            // Start background timers now that licenseDir exists
            _ = StartupValidateAsync(stoppingToken);
            _ = RunDailyChecksAsync(stoppingToken);

            // Block until cancelled, then dispose the watcher
            await Task.Delay(Timeout.InfiniteTimeSpan, stoppingToken).ConfigureAwait(false);
        }
        finally { watcher.Dispose(); }
    }

    private async Task StartupValidateAsync(CancellationToken ct)
    {
        try
        {
            // The first server check waits 30 seconds after the watcher starts.
            await Task.Delay(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
            await ValidateAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { /* shutting down */ }
    }

    private async Task RunDailyChecksAsync(CancellationToken ct)
    {
        try
        {
            // Stagger: random delay 1-8 hours before first daily check
            var rng = new Random();
            // NextDouble is in [0, 1), so the first check falls between 1 and 8 hours later; a
            // draw of 0.5 gives 4.5 hours.
            var initialDelay = TimeSpan.FromHours(1 + rng.NextDouble() * 7);
            await Task.Delay(initialDelay, ct).ConfigureAwait(false);

            while (!ct.IsCancellationRequested)
            {
                await ValidateAsync(ct).ConfigureAwait(false);

                // 20-28 hour jittered interval
                var nextDelay = TimeSpan.FromHours(20 + rng.NextDouble() * 8);
                // Each later check comes 20 to 28 hours after the previous one finished; a draw of
                // 0.25 gives 22 hours.
                await Task.Delay(nextDelay, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { /* shutting down */ }
    }

    private async Task ValidateAsync(CancellationToken ct)
    {
        // A timeout of zero returns at once. If the startup and daily checks overlap, the second
        // one returns without checking, and because that return comes before the try block, it
        // never releases a lock it did not take.
        bool lockTaken = await _validateLock.WaitAsync(0, ct).ConfigureAwait(false);
        if (!lockTaken)
        {
            // Another validate is in progress — skip this one
            return;
        }

        try
        {
            var stored = TokenStore.LoadOrNull();
            // Only a stored Licensed state is sent to the server. Expired or unlicensed state is
            // never re-checked here.
            if (stored == null || stored.Status != LicenseStatus.Licensed)
                return; // Nothing licensed to validate

            _logger.LogDebug("Checking license with server...");
            // There are three outcomes: true means the server accepted, false means it rejected,
            // and null means no usable answer was received.
            bool? valid = await ActivationClient.CheckAsync(
                stored.Email, stored.LicenseKey, stored.DeviceFingerprint, ct).ConfigureAwait(false);

            if (valid == true)
            {
                // Server confirmed — restore full validity and clear any in-progress grace
                bool wasInGrace = stored.GraceStarted != null;
                // Saving changes the license file, so the watcher will raise an event and reload
                // the status from the saved state.
                stored.LastVerified = DateTime.UtcNow;
                stored.GraceStarted = null;
                TrySave(stored);

                if (wasInGrace)
                    _logger.LogInformation("License validated — grace period cleared.");
                else
                    _logger.LogDebug("License validated by server.");
            }
            else if (valid == false)
            {
                // Server explicitly rejected the license. Only start the grace clock
                // on a confirmed rejection — never on a transient network error.
                if (stored.GraceStarted == null)
                {
                    // The grace start is recorded only on the first rejection. Later rejections
                    // measure elapsed time from this same moment.
                    stored.GraceStarted = DateTime.UtcNow;
                    TrySave(stored);
                    _logger.LogWarning("Server rejected license — grace period started ({Days}-day window).", GraceDays);
                }

                // For example, a grace start 8 days ago gives 8 ≥ 7, so the license expires; a
                // start 3.5 days ago logs 3.5 days remaining.
                var elapsed = DateTime.UtcNow - stored.GraceStarted.Value;
                if (elapsed.TotalDays >= GraceDays)
                {
                    // Deleting the file inside ExpireGrace also raises the watcher's Deleted
                    // event, which sets the same unlicensed status.
                    ExpireGrace();
                }
                else
                {
                    _logger.LogWarning(
                        "License unverifiable — {Remaining:F1} day(s) remaining in grace period.",
                        GraceDays - elapsed.TotalDays);
                }
            }
            else
            {
                // Network/server/parse error (valid == null) — no clock change, no action.
                // If a grace was already running from a previous confirmation and has since
                // expired on a later check, we still honour it here.
                if (stored.GraceStarted != null)
                {
                    // Even without a server answer, a grace period that has already run past seven
                    // days is still enforced.
                    var elapsed = DateTime.UtcNow - stored.GraceStarted.Value;
                    if (elapsed.TotalDays >= GraceDays)
                    {
                        ExpireGrace();
                        return;
                    }
                }
                _logger.LogDebug("Server unreachable — license state preserved.");
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation is expected during shutdown
        }
        catch (Exception ex)
        {
            // Non-cancellation failures: log, but NEVER touch GraceStarted.
            // The clock may only move on a confirmed Valid==false from the server.
            _logger.LogWarning(ex, "ValidateAsync failed; license state preserved.");
        }
        finally
        {
            // Reached only when the lock was taken, so each WaitAsync that succeeds is paired with
            // exactly one Release.
            _validateLock.Release();
        }
    }

    /// <summary>
    /// The in-memory status is set to unlicensed even when the file cannot be deleted, so pipe
    /// clients see the expiry either way.
    /// </summary>
    private void ExpireGrace()
    {
        _logger.LogWarning("License grace period of {Days} days has expired — deactivating keyboard.", GraceDays);
        // Delete license.dat to remove stale credentials
        try
        {
            if (File.Exists(TokenStore.FilePath))
                File.Delete(TokenStore.FilePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not delete license.dat during grace expiry.");
        }
        _state.Status = LicenseStatus.Unlicensed;
        _logger.LogInformation("License state: Unlicensed (grace expired)");
    }

    /// <summary>License file deleted — deactivate immediately.</summary>
    private async Task HandleDeletedAsync(CancellationToken ct)
    {
        try
        {
            // Small delay to let any in-flight rename settle
            await Task.Delay(500, ct).ConfigureAwait(false);

            // The existence check runs after the delay, so a delete immediately followed by a new
            // file, such as a replace, does not deactivate the license.
            if (!File.Exists(TokenStore.FilePath))
            {
                _state.Status = LicenseStatus.Unlicensed;
                _logger.LogInformation("License state: Unlicensed (license.dat removed)");
            }
        }
        catch (OperationCanceledException) { /* shutting down */ }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "HandleDeletedAsync failed; license state preserved.");
        }
    }

    /// <summary>
    /// Re-read license.dat from disk and update the in-memory state.
    /// Uses a semaphore to serialise concurrent calls (e.g. the watcher firing
    /// several events for a single write).
    /// </summary>
    private async Task ReloadFromDiskAsync(CancellationToken ct)
    {
        // Unlike ValidateAsync, this waits for the lock, so bursts of watcher events for one write
        // run one after another instead of being dropped.
        await _reloadLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // LoadOrNull returns null when the file is absent.
            var stored = TokenStore.LoadOrNull();
            // An event can arrive while the file is briefly absent or unreadable. The current
            // status is kept, and only the Deleted handler deactivates.
            if (stored == null)
            {
                // File absent but we got a Changed/Created/Renamed event — possibly a
                // transient write. Leave the in-memory state alone; the Deleted event
                // handler takes care of deactivating on an explicit delete.
                return;
            }

            // ResolveStatus can delete the file as a side effect when the grace period has run
            // out.
            _state.Status = ResolveStatus(stored);
            _logger.LogInformation("License state: {Status}", _state.Status);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Service stopping — swallow
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not reload license state; keeping current state.");
        }
        finally
        {
            _reloadLock.Release();
        }
    }

    /// <summary>
    /// Resolves the actual status from stored state, accounting for grace expiry.
    /// </summary>
    private LicenseStatus ResolveStatus(StoredState stored)
    {
        // The check applies only to a Licensed state with a grace start. For example, a start 7.2
        // days ago resolves to Unlicensed, while a start 6 days ago stays Licensed.
        if (stored.Status == LicenseStatus.Licensed && stored.GraceStarted != null)
        {
            var elapsed = DateTime.UtcNow - stored.GraceStarted.Value;
            if (elapsed.TotalDays >= GraceDays)
            {
                ExpireGrace();
                return LicenseStatus.Unlicensed;
            }
        }

        return stored.Status;
    }

    /// <summary>
    /// Best-effort save that logs but never throws.
    /// </summary>
    private void TrySave(StoredState stored)
    {
        // A failed save leaves the file unchanged, so the recorded verification time or grace
        // start is lost until the next successful save.
        try { TokenStore.Save(stored); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not persist license state update.");
        }
    }
}
