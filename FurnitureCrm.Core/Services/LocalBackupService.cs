namespace FurnitureCrm.Core.Services;

/// <summary>
/// Keeps copies of the server's database backup on this computer. The server makes the copy
/// itself; this service downloads it into the chosen folder and records how it went in the
/// settings (Backup.LastCheckUtc / LastSuccessUtc / LastError).
/// </summary>
public class LocalBackupService
{
    /// <summary>
    /// A run that is not forced is skipped when the folder already holds a copy newer than this.
    /// </summary>
    public static readonly TimeSpan MinimumGap = TimeSpan.FromHours(1);

    private readonly ApiService _api;

    public LocalBackupService(ApiService api)
    {
        _api = api;
    }

    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "FurnitureCrm", "Резервные копии");

    /// <summary>The folder in use: the chosen one, or the default.</summary>
    public static string ResolveFolder(BackupSettings backup) =>
        string.IsNullOrWhiteSpace(backup.Folder) ? DefaultFolder : backup.Folder;

    /// <summary>How many copies the folder holds and when the newest was written; (0, null) when
    /// it can't be read.</summary>
    public static (int Count, DateTime? NewestUtc) Inspect(string folder)
    {
        try
        {
            if (!Directory.Exists(folder)) return (0, null);
            var files = new DirectoryInfo(folder).GetFiles();
            return (files.Length, files.Length == 0 ? null : files.Max(f => f.LastWriteTimeUtc));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (0, null);
        }
    }

    /// <summary>
    /// Never throws: a failure is recorded in the settings. Without force, a run is skipped when
    /// saving is off or the folder already holds a recent copy, so a newly chosen folder is filled
    /// at once.
    /// </summary>
    public async Task<LocalBackupResult> RunAsync(bool force)
    {
        var backup = SettingsService.Load().Backup;
        var now = DateTime.UtcNow;
        var folder = ResolveFolder(backup);
        if (!force && (!backup.Enabled || now - Inspect(folder).NewestUtc < MinimumGap))
            return new LocalBackupResult { Skipped = true };

        string? error = null;
        try
        {
            var (content, serverName) = await _api.DownloadBackupAsync();
            var name = string.IsNullOrWhiteSpace(serverName)
                ? $"backup-{now:yyyyMMdd-HHmmss}.bak"
                : Path.GetFileName(serverName);
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name);
            // The same copy of the server is not written twice.
            if (!File.Exists(path))
                await File.WriteAllBytesAsync(path, content);
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }

        var settings = SettingsService.Load();
        settings.Backup.LastCheckUtc = now;
        if (error == null) settings.Backup.LastSuccessUtc = now;
        settings.Backup.LastError = error;
        SettingsService.Save(settings, true);
        return new LocalBackupResult();
    }
}

public class LocalBackupResult
{
    /// <summary>Nothing was done: saving is off or a recent copy is already there.</summary>
    public bool Skipped { get; set; }
}
