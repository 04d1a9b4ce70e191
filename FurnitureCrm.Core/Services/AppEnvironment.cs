namespace FurnitureCrm.Core.Services;

/// <summary>
/// Which server this copy of the program talks to: the address chosen on this computer, kept in
/// the settings file.
/// </summary>
public static class AppEnvironment
{
    /// <summary>The server root for ApiService; empty until an address is chosen.</summary>
    public static string ApiBaseUrl => ConfiguredServerUrl ?? "";

    /// <summary>
    /// The address chosen on this computer. Setting it writes the settings file at once, since the
    /// program may restart right after.
    /// </summary>
    public static string? ConfiguredServerUrl
    {
        get => SettingsService.Load().ServerUrl is { Length: > 0 } url ? url : null;
        set
        {
            var settings = SettingsService.Load();
            settings.ServerUrl = value;
            SettingsService.Save(settings, immediate: true);
        }
    }

    /// <summary>Appended to the main window title; this build marks nothing there.</summary>
    public static string TitleSuffix => "";
}
