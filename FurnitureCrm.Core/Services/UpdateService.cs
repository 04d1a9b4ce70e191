using System.Reflection;
using FurnitureCrm.Core.Models;

namespace FurnitureCrm.Core.Services;

/// <summary>
/// Client updates: asks the server for the newest client version and downloads its installer.
/// </summary>
public class UpdateService
{
    private readonly ApiService _api;
    private readonly Version _current;

    /// <param name="currentVersion">The running version; by default the program's own.</param>
    public UpdateService(ApiService api, Version? currentVersion = null)
    {
        _api = api;
        _current = currentVersion ?? Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
    }

    /// <summary>
    /// The offer when the server has a newer version than the running one, otherwise null. Throws
    /// when the server can't be asked.
    /// </summary>
    public async Task<UpdateInfo?> CheckForUpdateAsync()
    {
        var info = await _api.GetLatestClientVersionAsync();
        if (info == null || !Version.TryParse(info.Version, out var offered)) return null;
        return offered > _current ? info : null;
    }

    /// <summary>
    /// Downloads the installer into the temp folder, reporting 0–100, and returns its path.
    /// </summary>
    public async Task<string> DownloadUpdateAsync(UpdateInfo info, IProgress<double> progress)
    {
        var url = new Uri(new Uri(_api.BaseUrl + "/"), info.DownloadUrl);
        var name = string.IsNullOrWhiteSpace(info.FileName)
            ? $"FurnitureCrmSetup-{info.Version}.exe"
            : Path.GetFileName(info.FileName);
        var path = Path.Combine(Path.GetTempPath(), name);

        using var http = new HttpClient();
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;

        progress.Report(0);
        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var target = File.Create(path))
        {
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                if (total > 0) progress.Report(done * 100.0 / total.Value);
            }
        }
        progress.Report(100);
        return path;
    }
}
