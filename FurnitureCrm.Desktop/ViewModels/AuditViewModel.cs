/*
 * Shows up to 200 audit log entries from the API, filtered by a date range and an employee, and
 * loads the active employees to pick that filter from. The constructor starts the employee load
 * and the first audit load without awaiting either. After that, LoadAsync runs again on each
 * change to FromDate, ToDate or SelectedEmployee, and on RefreshCommand. Each load reads the
 * filter values at the moment it starts. Errors from either load are shown as an error dialog on
 * the main dialog host.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;

namespace FurnitureCrm.Desktop.ViewModels;

public class AuditViewModel : ViewModelBase
{
    private readonly ApiService _apiService;

    public AuditViewModel(ApiService apiService)
    {
        _apiService = apiService;
        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
        _ = LoadEmployeesAsync();
        _ = LoadAsync();
    }

    public ObservableCollection<AuditLogEntry> Entries { get; } = new();
    public ObservableCollection<EmployeeOut> Employees { get; } = new();

    private DateTime? _fromDate;
    public DateTime? FromDate
    {
        get => _fromDate;
        // Reloads only when SetProperty reports a real change, so assigning the same date again
        // does not call the API.
        set { if (SetProperty(ref _fromDate, value)) _ = LoadAsync(); }
    }

    private DateTime? _toDate;
    public DateTime? ToDate
    {
        get => _toDate;
        set { if (SetProperty(ref _toDate, value)) _ = LoadAsync(); }
    }

    private EmployeeOut? _selectedEmployee;
    public EmployeeOut? SelectedEmployee
    {
        get => _selectedEmployee;
        // The query gets SelectedEmployee?.Id, so clearing the selection reloads with a null
        // employee id.
        set { if (SetProperty(ref _selectedEmployee, value)) _ = LoadAsync(); }
    }

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    private string _statusText = "";
    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public ICommand RefreshCommand { get; }

    private async Task LoadEmployeesAsync()
    {
        try
        {
            var employees = await _apiService.GetEmployeesAsync(isActive: true);
            // Clearing before the refill makes a repeated call replace the list instead of
            // appending to it.
            Employees.Clear();
            foreach (var e in employees) Employees.Add(e);
        }
        catch (Exception ex)
        {
            await Services.DialogService.ShowErrorAsync(Services.DialogService.MainIdentifier,
                $"Ошибка загрузки сотрудников:\n{ex.Message}", "Ошибка");
        }
    }

    /// <summary>
    /// Each filter change starts a new load without cancelling the one already running. Only the
    /// latest load fills Entries and clears IsLoading.
    /// </summary>
    private async Task LoadAsync()
    {
        // The token from StartLoad is checked after the await. A load overtaken by a newer one
        // returns before touching Entries, and its finally leaves IsLoading to the newer load.
        var load = StartLoad();
        try
        {
            IsLoading = true;
            StatusText = "⏳ Загрузка журнала аудита...";
            var entries = await _apiService.GetAllAuditAsync(
                limit: 200,
                fromDate: FromDate,
                toDate: ToDate,
                employeeId: SelectedEmployee?.Id);
            if (!IsLatestLoad(load)) return;
            Entries.Clear();
            foreach (var e in entries)
                Entries.Add(e);
            StatusText = $"✅ Загружено {Entries.Count} записей";
        }
        catch (Exception ex)
        {
            StatusText = "";
            await Services.DialogService.ShowErrorAsync(Services.DialogService.MainIdentifier,
                $"Ошибка загрузки журнала аудита:\n{ex.Message}", "Ошибка");
        }
        finally
        {
            if (IsLatestLoad(load)) IsLoading = false;
        }
    }
}
