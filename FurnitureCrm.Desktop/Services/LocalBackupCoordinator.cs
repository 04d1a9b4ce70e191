/*
 * Schedules local backups through LocalBackupService. Start runs one pass about five seconds later
 * and then one every three hours on a dispatcher timer, and RunAsync can also be called directly
 * with force. Progress is reported through RunningChanged, and completed runs that were not
 * skipped through Finished.
 */
using System;
using System.Threading.Tasks;
using FurnitureCrm.Core.Services;

namespace FurnitureCrm.Desktop.Services;

public class LocalBackupCoordinator : IDisposable
{
    public static readonly TimeSpan Interval = TimeSpan.FromHours(3);

    private readonly LocalBackupService _service;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private bool _disposed;
    /// <summary>
    /// Counts overlapping runs, such as a timer tick during a forced run, so IsRunning stays true
    /// until the last run ends.
    /// </summary>
    private int _activeCalls;

    public LocalBackupCoordinator(ApiService apiService)
    {
        _service = new LocalBackupService(apiService);
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = Interval };
        _timer.Tick += async (_, _) => await RunAsync(force: false);
    }

    public bool IsRunning => _activeCalls > 0;

    public event EventHandler? RunningChanged;
    public event EventHandler<LocalBackupResult>? Finished;

    public void Start()
    {
        _timer.Start();
        _ = RunAfterDelayAsync();
    }

    private async Task RunAfterDelayAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(5));
        if (_disposed) return;
        await RunAsync(force: false);
    }

    public async Task<LocalBackupResult> RunAsync(bool force)
    {
        _activeCalls++;
        RunningChanged?.Invoke(this, EventArgs.Empty);
        try
        {
            var result = await _service.RunAsync(force);
            // A skipped result raises no Finished event but is still returned to the caller.
            if (!result.Skipped)
                Finished?.Invoke(this, result);
            return result;
        }
        finally
        {
            _activeCalls--;
            RunningChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Dispose()
    {
        // The flag only stops the delayed startup run from going ahead; stopping the timer ends
        // the periodic ticks.
        _disposed = true;
        _timer.Stop();
    }
}
