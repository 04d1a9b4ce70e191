/*
 * Runs the main window's navigation and session handling. The constructor reads the signed-in
 * user's name and role and asks the AccessControl singleton which sections and settings to expose.
 * It then wires one command per section. Each navigate method first resets the section flags so
 * exactly one is true, then builds that section's view with the shared ApiService and passes it to
 * NavigateRequested listeners. A LocalBackupCoordinator is created for every session but started
 * only with the backup.view permission, and the settings dialog receives it. Logout and an expired
 * session both end by showing a new LoginWindow and closing the application's first window.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Desktop.Services;
using FurnitureCrm.Desktop.Views;

namespace FurnitureCrm.Desktop.ViewModels;

public class MainWindowViewModel : ViewModelBase
{
    private readonly ApiService _apiService;
    private readonly LocalBackupCoordinator _backup;
    private bool _isAnalyticsActive;
    private readonly AuthResponse _authResponse;
    private bool _isTasksActive;
    private bool _isClientsActive;
    private bool _isStockActive;
    private bool _isEmployeesActive;
    private bool _isFinanceActive;
    private bool _isAuditActive;
    /// <summary>
    /// Orders is the only section flagged active before any navigation command runs;
    /// StartsWithOrders reports whether the user may actually see it.
    /// </summary>
    private bool _isOrdersActive = true;

    public MainWindowViewModel(ApiService apiService, AuthResponse authResponse)
    {
        _apiService = apiService;
        _authResponse = authResponse;

        // Only a null username falls back to the generic label; an empty string is kept.
        Username = authResponse.Username ?? "Пользователь";

        var acl = AccessControl.Instance;
        // A null or empty role shows the generic label without calling RoleName; any other code is
        // translated by AccessControl.
        UserRole = string.IsNullOrEmpty(authResponse.Role) ? "Пользователь" : acl.RoleName(authResponse.Role);
        // Exact, case-sensitive match on the role code, independent of AccessControl; it also
        // widens CanOpenSettings and is passed to SettingsWindow.
        IsAdmin = authResponse.Role == "admin";

        CanViewOrders = acl.Can("orders.view");
        CanViewClients = acl.Can("clients.view");
        CanViewStock = acl.Can("stock.view");
        CanViewFinance = acl.Can("finance.view");
        CanViewAnalytics = acl.Can("analytics.view");
        // Employees and audit visibility reuse the employees.manage and settings.system
        // permissions rather than separate view permissions.
        CanViewEmployees = acl.Can("employees.manage");
        CanViewAudit = acl.Can("settings.system");
        // Settings open if any one of the three permissions is granted, or for the admin role even
        // without them.
        CanOpenSettings = acl.Can("orders.view") || acl.Can("backup.view") || acl.Can("settings.company") || IsAdmin;

        NavigateToOrdersCommand = new RelayCommand(_ => NavigateToOrders());
        NavigateToTasksCommand = new RelayCommand(_ => NavigateToTasks());
        NavigateToClientsCommand = new RelayCommand(_ => NavigateToClients());
        NavigateToStockCommand = new RelayCommand(_ => NavigateToStock());
        NavigateToEmployeesCommand = new RelayCommand(_ => NavigateToEmployees());
        NavigateToFinanceCommand = new RelayCommand(_ => NavigateToFinance());
        NavigateToAnalyticsCommand = new RelayCommand(_ => NavigateToAnalytics());
        NavigateToAuditCommand = new RelayCommand(_ => NavigateToAudit());
        OpenSettingsCommand = new RelayCommand(_ => OpenSettings());
        // The async lambda lets LogoutAsync await the confirmation dialog without blocking the UI
        // thread.
        LogoutCommand = new RelayCommand(async _ => await LogoutAsync());

        // Removed again on logout and on the first expiry, so later SessionExpired events no
        // longer reach this instance.
        _apiService.SessionExpired += OnSessionExpired;

        // The coordinator always exists so Dispose and SettingsWindow have an instance, but its
        // Start runs only for users with backup.view.
        _backup = new LocalBackupCoordinator(apiService);
        if (acl.Can("backup.view"))
            _backup.Start();
    }

    /// <summary>
    /// Releases the backup coordinator; nothing inside this class calls it, so the owner of the
    /// view model must.
    /// </summary>
    public void Dispose() => _backup?.Dispose();

    public string Username { get; }
    public string UserRole { get; }
    public bool IsAdmin { get; }
    public bool CanViewOrders { get; }
    public bool CanViewClients { get; }
    public bool CanViewStock { get; }
    public bool CanViewFinance { get; }
    public bool CanViewAnalytics { get; }
    public bool CanViewEmployees { get; }
    public bool CanViewAudit { get; }
    public bool CanOpenSettings { get; }

    /// <summary>Раздел, в котором открывается приложение, сотрудник начинает с заказов.</summary>
    public bool StartsWithOrders => CanViewOrders;

    public bool IsOrdersActive
    {
        get => _isOrdersActive;
        set => SetProperty(ref _isOrdersActive, value);
    }

    public bool IsTasksActive
    {
        get => _isTasksActive;
        set => SetProperty(ref _isTasksActive, value);
    }

    public bool IsClientsActive
    {
        get => _isClientsActive;
        set => SetProperty(ref _isClientsActive, value);
    }

    public bool IsStockActive
    {
        get => _isStockActive;
        set => SetProperty(ref _isStockActive, value);
    }

    public bool IsEmployeesActive
    {
        get => _isEmployeesActive;
        set => SetProperty(ref _isEmployeesActive, value);
    }

    public bool IsAnalyticsActive
    {
        get => _isAnalyticsActive;
        set => SetProperty(ref _isAnalyticsActive, value);
    }

    public bool IsFinanceActive
    {
        get => _isFinanceActive;
        set => SetProperty(ref _isFinanceActive, value);
    }

    public bool IsAuditActive
    {
        get => _isAuditActive;
        set => SetProperty(ref _isAuditActive, value);
    }

    public ICommand NavigateToOrdersCommand { get; }
    public ICommand NavigateToTasksCommand { get; }
    public ICommand NavigateToClientsCommand { get; }
    public ICommand NavigateToStockCommand { get; }
    public ICommand NavigateToEmployeesCommand { get; }
    public ICommand NavigateToFinanceCommand { get; }
    public ICommand NavigateToAnalyticsCommand { get; }
    public ICommand NavigateToAuditCommand { get; }
    public ICommand OpenSettingsCommand { get; }
    public ICommand LogoutCommand { get; }

    public event EventHandler<System.Windows.UIElement>? NavigateRequested;

    /// <summary>Перед открытием настроек.</summary>
    public event EventHandler? SettingsOpening;

    /// <summary>
    /// Writes all eight flags in one call so the previous section's highlight is cleared; analytics
    /// defaults to false, so only NavigateToAnalytics needs to pass it.
    /// </summary>
    private void SetActiveSection(bool orders, bool tasks, bool clients, bool stock, bool employees,
        bool finance, bool audit, bool analytics = false)
    {
        IsAnalyticsActive = analytics;
        IsOrdersActive = orders;
        IsTasksActive = tasks;
        IsClientsActive = clients;
        IsStockActive = stock;
        IsEmployeesActive = employees;
        IsFinanceActive = finance;
        IsAuditActive = audit;
    }

    /// <summary>
    /// A fresh view is constructed on every navigation, so switching away and back does not reuse
    /// the previous view instance.
    /// </summary>
    private void NavigateToOrders()
    {
        SetActiveSection(orders: true, tasks: false, clients: false, stock: false, employees: false, finance: false, audit: false);
        var view = new OrdersView(_apiService, _authResponse.Role);
        NavigateRequested?.Invoke(this, view);
    }

    private void NavigateToTasks()
    {
        SetActiveSection(orders: false, tasks: true, clients: false, stock: false, employees: false, finance: false, audit: false);
        var view = new TasksView(_apiService);
        NavigateRequested?.Invoke(this, view);
    }

    private void NavigateToClients()
    {
        SetActiveSection(orders: false, tasks: false, clients: true, stock: false, employees: false, finance: false, audit: false);
        var view = new ClientsView(_apiService, _authResponse.Role);
        NavigateRequested?.Invoke(this, view);
    }

    private void NavigateToStock()
    {
        SetActiveSection(orders: false, tasks: false, clients: false, stock: true, employees: false, finance: false, audit: false);
        // The inventory-confirm permission is read at navigation time and handed to the view as a
        // plain flag.
        var view = new StockView(_apiService,
            AccessControl.Instance.Can("stock.inventory_confirm"));
        NavigateRequested?.Invoke(this, view);
    }

    private void NavigateToEmployees()
    {
        SetActiveSection(orders: false, tasks: false, clients: false, stock: false, employees: true, finance: false, audit: false);
        var view = new EmployeesView(_apiService);
        NavigateRequested?.Invoke(this, view);
    }

    private void NavigateToAnalytics()
    {
        SetActiveSection(orders: false, tasks: false, clients: false, stock: false, employees: false, finance: false,
            audit: false, analytics: true);
        var view = new AnalyticsView(_apiService);
        NavigateRequested?.Invoke(this, view);
    }

    private void NavigateToFinance()
    {
        SetActiveSection(orders: false, tasks: false, clients: false, stock: false, employees: false, finance: true, audit: false);
        // Same pattern as stock: finance.manage is evaluated now and passed in as a flag.
        var view = new Views.FinanceView(_apiService, AccessControl.Instance.Can("finance.manage"));
        NavigateRequested?.Invoke(this, view);
    }

    private void NavigateToAudit()
    {
        SetActiveSection(orders: false, tasks: false, clients: false, stock: false, employees: false, finance: false, audit: true);
        var view = new AuditView(_apiService);
        NavigateRequested?.Invoke(this, view);
    }

    private void OpenSettings()
    {
        // Listeners are notified before the settings window is created.
        SettingsOpening?.Invoke(this, EventArgs.Empty);
        var settingsWindow = new SettingsWindow(_backup, _apiService, IsAdmin)
        {
            Owner = Desktop.Services.WindowHelper.MainWindow
        };
        // ShowDialog blocks here until the settings window closes.
        settingsWindow.ShowDialog();
    }

    private async Task LogoutAsync()
    {
        // Nothing changes unless the user confirms the dialog.
        var confirmed = await Services.DialogService.ShowConfirmAsync(
            Services.DialogService.MainIdentifier, "Вы уверены, что хотите выйти?", "Выход");
        if (confirmed)
        {
            // Unsubscribing first stops a later expiry from opening a second login window for this
            // instance.
            _apiService.SessionExpired -= OnSessionExpired;
            new LoginWindow(_apiService).Show();
            System.Windows.Application.Current.Windows[0]?.Close();
        }
    }

    private void OnSessionExpired(object? sender, EventArgs e)
    {
        _apiService.SessionExpired -= OnSessionExpired;
        // The handler may run off the UI thread, so the work is marshalled through the dispatcher;
        // Invoke hands back the Task without awaiting it, and the method continues on the UI
        // thread after the dialog is dismissed.
        System.Windows.Application.Current.Dispatcher.Invoke(() => HandleSessionExpiredAsync());
    }

    private async Task HandleSessionExpiredAsync()
    {
        // The login window appears only after the user dismisses this error dialog.
        await Services.DialogService.ShowErrorAsync(
            Services.DialogService.MainIdentifier, "Сессия истекла, войдите снова", "Сессия истекла");
        new LoginWindow(_apiService).Show();
        System.Windows.Application.Current.Windows[0]?.Close();
    }
}
