using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.ViewModels;

namespace FurnitureCrm.Desktop.Views;

/// <summary>
/// Asks for the CRM server's web address — on first launch, and later when the
/// user switches to another server.
///
/// The address is checked against the server's public company info before it
/// is accepted; when the check fails the user may still save it unchecked.
///
/// When <c>isChange</c> is true the server is already chosen and the user may
/// back out; after saving, the app restarts to connect to the new server.
/// </summary>
public partial class ServerSetupWindow : Window, INotifyPropertyChanged
{
    /// <summary>How long the address check waits before the server counts as unreachable.</summary>
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(6);

    private readonly bool _isChange;
    private string _url;
    private string _status = "";
    private bool _statusIsError;
    private bool _isBusy;
    private bool _showBypass;

    public ServerSetupWindow(string initialUrl, bool isChange)
    {
        InitializeComponent();
        DataContext = this;

        _isChange = isChange;
        _url = initialUrl;

        Heading = isChange ? "Смена сервера" : "Адрес сервера мастерской";
        SubText = isChange
            ? "Программа подключится к другому серверу — с другой базой данных. После сохранения она перезапустится."
            : "Впервые на этом компьютере. Введите адрес сервера вашей мастерской — его выдал администратор при подключении.";
        ContinueLabel = isChange ? "Сохранить" : "Подключиться";

        // Both commands are disabled while busy, so a second click cannot start a parallel check
        // or save.
        ContinueCommand = new RelayCommand(async _ => await ContinueAsync(false), _ => IsNotBusy);
        BypassCommand = new RelayCommand(async _ => await ContinueAsync(true), _ => IsNotBusy);
        // Cancel is only shown when changing servers. A false result leaves the stored address
        // untouched.
        CancelCommand = new RelayCommand(_ =>
        {
            DialogResult = false;
            Close();
        });
    }

    public string Heading { get; }
    public string SubText { get; }
    public string ContinueLabel { get; }
    public bool ShowCancel => _isChange;

    public string Url
    {
        get => _url;
        set { _url = value; OnPropertyChanged(); }
    }

    public string Status
    {
        get => _status;
        private set { _status = value; OnPropertyChanged(); }
    }

    public bool StatusIsError
    {
        get => _statusIsError;
        private set { _statusIsError = value; OnPropertyChanged(); }
    }

    public bool ShowBypass
    {
        get => _showBypass;
        private set { _showBypass = value; OnPropertyChanged(); }
    }

    public bool IsNotBusy => !_isBusy;

    public ICommand ContinueCommand { get; }
    public ICommand BypassCommand { get; }
    public ICommand CancelCommand { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    private async Task ContinueAsync(bool skipCheck)
    {
        // Null means the input is blank or not an http(s) address. Nothing is checked or saved
        // then.
        var normalized = Normalize(Url);
        if (normalized == null)
        {
            SetStatus("Введите адрес сервера, например crm.вашамастерская.ru", isError: true);
            return;
        }

        // The normalized form is written back so the box shows exactly what will be stored.
        Url = normalized;
        SetBusy(true);
        // The bypass button reappears only after a failed check.
        ShowBypass = false;

        try
        {
            if (!skipCheck)
            {
                SetStatus("Проверяем подключение…", isError: false);
                var company = await TryFetchAsync(normalized);
                // A server that answers without a company name counts as a failure too.
                if (company == null || string.IsNullOrWhiteSpace(company.CompanyName))
                {
                    SetStatus(
                        "Не удалось подключиться по этому адресу. Проверьте адрес и подключение к интернету — " +
                        "или сохраните его без проверки, если уверены, что он верный.",
                        isError: true);
                    ShowBypass = true;
                    return;
                }

                SetStatus($"Найден сервер: «{company.CompanyName}»", isError: false);
            }

            // The address must be stored before the new process starts, so that it connects to the
            // new server.
            AppEnvironment.ConfiguredServerUrl = normalized;

            if (_isChange)
            {
                // A different server holds a different database, so the app
                // restarts to connect to it from scratch.
                MessageBox.Show(
                    "Адрес сохранён. Сейчас программа перезапустится, чтобы подключиться к новому серверу.",
                    "Смена сервера", MessageBoxButton.OK, MessageBoxImage.Information);

                // MainModule can be null. The app then only shuts down and has to be started by
                // hand.
                var exe = Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrEmpty(exe))
                {
                    Process.Start(exe);
                }

                // This path closes the app without setting DialogResult.
                System.Windows.Application.Current.Shutdown();
                return;
            }

            DialogResult = true;
            Close();
        }
        finally
        {
            // This runs on every exit path, including the early return after a failed check.
            SetBusy(false);
        }
    }

    /// <summary>
    /// Fetches the public company info, giving up after a short timeout so a
    /// dead address cannot leave the window spinning.
    /// </summary>
    private static async Task<FurnitureCrm.Core.Models.CompanyInfo?> TryFetchAsync(string url)
    {
        try
        {
            // The client is built for the candidate address, not for the currently configured
            // server.
            var api = new ApiService(url);
            var fetch = api.GetPublicCompanyAsync();
            // If the delay finishes first, the method returns null after CheckTimeout (6 s). The
            // fetch keeps running, and its result or exception is ignored.
            var finished = await Task.WhenAny(fetch, Task.Delay(CheckTimeout));
            return finished == fetch ? await fetch : null;
        }
        catch
        {
            // Any failure, including an address the client rejects, counts as unreachable.
            return null;
        }
    }

    /// <summary>
    /// Accepts a host with or without a scheme and returns the canonical base
    /// URL, or null when the input cannot be a server address.
    /// </summary>
    private static string? Normalize(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;

        var text = input.Trim();
        // A bare host gets https. Plain http must be typed with its scheme.
        if (!text.Contains("://")) text = "https://" + text;

        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || (uri.Scheme != "http" && uri.Scheme != "https")
            || string.IsNullOrEmpty(uri.Host))
        {
            return null;
        }

        return (uri.GetLeftPart(UriPartial.Authority) + uri.AbsolutePath).TrimEnd('/');
    }

    private void SetStatus(string text, bool isError)
    {
        Status = text;
        StatusIsError = isError;
    }

    private void SetBusy(bool busy)
    {
        _isBusy = busy;
        OnPropertyChanged(nameof(IsNotBusy));
        // This makes CanExecute re-evaluate now rather than on the next input event.
        CommandManager.InvalidateRequerySuggested();
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
