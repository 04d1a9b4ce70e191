using System.Text.Json;

namespace FurnitureCrm.Core.Services;

/// <summary>
/// The user's local settings, kept as JSON in the application-data folder. Load always gives a
/// fresh copy of the latest saved state, including a save that is not yet written to disk.
/// </summary>
public static class SettingsService
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static readonly object Sync = new();
    private static readonly Timer WriteTimer = new(_ => Flush());

    /// <summary>The latest state as JSON; null until the first Load or Save.</summary>
    private static string? _current;
    private static bool _dirty;

    /// <summary>Raised by every Save, on the caller's thread.</summary>
    public static event EventHandler? SettingsChanged;

    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FurnitureCrm", "settings.json");

    static SettingsService()
    {
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Flush();
    }

    public static AppSettings Load()
    {
        lock (Sync)
        {
            _current ??= ReadFile();
            return Normalize(Deserialize(_current));
        }
    }

    /// <summary>
    /// immediate: true writes the file before returning; false writes it a moment later, so a
    /// run of quick changes costs one write.
    /// </summary>
    public static void Save(AppSettings settings, bool immediate)
    {
        lock (Sync)
        {
            _current = JsonSerializer.Serialize(settings, Json);
            _dirty = true;
            if (immediate) Flush();
            else WriteTimer.Change(TimeSpan.FromSeconds(2), Timeout.InfiniteTimeSpan);
        }
        SettingsChanged?.Invoke(null, EventArgs.Empty);
    }

    private static void Flush()
    {
        lock (Sync)
        {
            if (!_dirty || _current == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, _current);
                _dirty = false;
            }
            catch (IOException)
            {
                // Диск недоступен — настройки остаются в памяти до следующего сохранения.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    private static string ReadFile()
    {
        try
        {
            if (File.Exists(FilePath)) return File.ReadAllText(FilePath);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        return "{}";
    }

    private static AppSettings Deserialize(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(json, Json) ?? new AppSettings();
        }
        catch (JsonException)
        {
            // A damaged file starts over from the defaults.
            return new AppSettings();
        }
    }

    /// <summary>Fills parts that a hand-edited or older file leaves out.</summary>
    private static AppSettings Normalize(AppSettings settings)
    {
        settings.Login ??= new LoginSettings();
        settings.MainWindow ??= new WindowBoundsSettings();
        settings.Backup ??= new BackupSettings();
        settings.OrdersTable ??= new OrdersTableSettings();
        if (settings.OrdersTable.Columns == null || settings.OrdersTable.Columns.Count == 0)
            settings.OrdersTable.Columns = OrdersTableSettings.DefaultColumns();
        return settings;
    }
}

public class AppSettings
{
    /// <summary>The server root chosen on this computer (see AppEnvironment).</summary>
    public string? ServerUrl { get; set; }

    public LoginSettings Login { get; set; } = new();
    public WindowBoundsSettings MainWindow { get; set; } = new();
    public BackupSettings Backup { get; set; } = new();
    public OrdersTableSettings OrdersTable { get; set; } = new();
}

public class LoginSettings
{
    public string? Username { get; set; }

    /// <summary>Encrypted for the current Windows user by the login screen.</summary>
    public string? Password { get; set; }

    public bool RememberMe { get; set; }
}

/// <summary>
/// Zero size and null position mean "as the window's XAML says".
/// </summary>
public class WindowBoundsSettings
{
    public double Width { get; set; }
    public double Height { get; set; }
    public double? Left { get; set; }
    public double? Top { get; set; }
}

public class BackupSettings
{
    public bool Enabled { get; set; }

    /// <summary>Null means LocalBackupService.DefaultFolder.</summary>
    public string? Folder { get; set; }

    public DateTime? LastCheckUtc { get; set; }
    public DateTime? LastSuccessUtc { get; set; }

    /// <summary>Text of the last failure; cleared by a successful run.</summary>
    public string? LastError { get; set; }
}

public class OrdersTableSettings
{
    /// <summary>In display order; hidden columns are kept too.</summary>
    public List<ColumnSetting> Columns { get; set; } = DefaultColumns();

    public static List<ColumnSetting> DefaultColumns() => new()
    {
        new ColumnSetting { PropertyName = "Id", Header = "№", Width = 60 },
        new ColumnSetting { PropertyName = "ClientName", Header = "Клиент", Width = 180 },
        new ColumnSetting { PropertyName = "ClientPhone", Header = "Телефон", Width = 130 },
        new ColumnSetting { PropertyName = "Description", Header = "Описание", Width = 220 },
        new ColumnSetting { PropertyName = "Status", Header = "Статус", Width = 120 },
        new ColumnSetting { PropertyName = "ManagerName", Header = "Менеджер", Width = 140 },
        new ColumnSetting { PropertyName = "EstimatedAmount", Header = "Сумма", Width = 100 },
        new ColumnSetting { PropertyName = "Prepayment", Header = "Предоплата", Width = 100 },
        new ColumnSetting { PropertyName = "AcceptedDate", Header = "Принят", Width = 100 },
        new ColumnSetting { PropertyName = "Deadline", Header = "Срок", Width = 100 },
        new ColumnSetting { PropertyName = "ClientAddress", Header = "Адрес", Width = 200, IsVisible = false },
        new ColumnSetting { PropertyName = "Material", Header = "Материал", Width = 150, IsVisible = false },
        new ColumnSetting { PropertyName = "Notes", Header = "Примечания", Width = 200, IsVisible = false },
    };
}

/// <summary>
/// One column of the orders table: the Order property it shows, its header, width and whether it
/// is shown.
/// </summary>
public class ColumnSetting
{
    public string PropertyName { get; set; } = string.Empty;
    public string Header { get; set; } = string.Empty;
    public double Width { get; set; } = 120;
    public bool IsVisible { get; set; } = true;
}
