/*
 * Drives the employee list screen. It loads employees from ApiService, filtered by department and
 * by whether inactive ones are included. The list reloads when either filter changes, after an add
 * or edit dialog returns true, and after an employee's active state is toggled. Each load takes a
 * token from StartLoad and checks it with IsLatestLoad after the request; a load that fails the
 * check leaves the list and IsLoading untouched. Load errors clear the status line and appear in a
 * DialogService dialog.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Services;
using FurnitureCrm.Desktop.Views;

namespace FurnitureCrm.Desktop.ViewModels
{
    public class EmployeesViewModel : ViewModelBase
    {
        private readonly ApiService _apiService;

        /// <summary>
        /// LoadAsync clears and refills this same instance; nothing in this class calls the setter.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<EmployeeOut> _employees = new();
        /// <summary>
        /// DepartmentCatalog.All is the no-filter choice; LoadAsync sends it as a null department.
        /// </summary>
        private string _departmentFilter = DepartmentCatalog.All;
        private bool _includeInactive;
        private bool _isLoading;
        private string _statusText = "";

        // Варианты фильтра по отделам
        public string[] DepartmentFilters { get; } = DepartmentCatalog.Instance.FilterCodes(true);

        public System.Collections.ObjectModel.ObservableCollection<EmployeeOut> Employees
        {
            get => _employees;
            set => SetProperty(ref _employees, value);
        }

        public string DepartmentFilter
        {
            get => _departmentFilter;
            set
            {
                // Reloads only when the value actually changed, since SetProperty returns false
                // for the same value; the returned task is not awaited, so rapid changes can start
                // overlapping loads, of which only the latest fills the list.
                if (SetProperty(ref _departmentFilter, value))
                    LoadAsync();
            }
        }

        public bool IncludeInactive
        {
            get => _includeInactive;
            set
            {
                // Follows the same pattern as DepartmentFilter: a reload starts only on a real
                // change and is not awaited.
                if (SetProperty(ref _includeInactive, value))
                    LoadAsync();
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public string StatusText
        {
            get => _statusText;
            set => SetProperty(ref _statusText, value);
        }

        public ICommand RefreshCommand { get; }
        public ICommand AddCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand ToggleActiveCommand { get; }

        public EmployeesViewModel(ApiService apiService)
        {
            _apiService = apiService;

            RefreshCommand = new RelayCommand(async _ => await LoadAsync());
            AddCommand = new RelayCommand(_ => AddEmployee());
            EditCommand = new RelayCommand<EmployeeOut>(employee => EditEmployee(employee));
            ToggleActiveCommand = new RelayCommand<EmployeeOut>(async employee => await ToggleActiveAsync(employee));

            // Starts the first load from the constructor without waiting for it.
            LoadAsync();
        }

        private async Task LoadAsync()
        {
            // Token for this load. It is compared with IsLatestLoad after the request and again in
            // finally.
            var load = StartLoad();
            try
            {
                IsLoading = true;
                StatusText = "⏳ Загрузка сотрудников...";

                // Используем GetEmployeesAsync(department, includeInactive)
                string? dept = DepartmentFilter == DepartmentCatalog.All ? null : DepartmentFilter;
                // For example, with All selected the call gets a null department; any other value,
                // such as a workshop code, is passed through unchanged.
                var employees = await _apiService.GetEmployeesAsync(dept, IncludeInactive);
                // A load that is no longer the latest stops here without touching the list or the
                // status text.
                if (!IsLatestLoad(load)) return;

                // Refilled in place, so anything bound to Employees keeps the same collection
                // instance.
                Employees.Clear();
                foreach (var e in employees)
                {
                    Employees.Add(e);
                }

                // The count comes from the refilled collection; 12 employees returned gives
                // "Загружено 12 сотрудников".
                StatusText = $"✅ Загружено {Employees.Count} сотрудников";
            }
            catch (Exception ex)
            {
                // Cleared so the loading text does not stay on screen after a failure.
                StatusText = "";
                await DialogService.ShowErrorAsync(DialogService.MainIdentifier,
                    $"Ошибка загрузки сотрудников:\n{ex.Message}",
                    "Ошибка");
            }
            finally
            {
                // Only the latest load clears the flag, so an older load finishing late does not
                // hide the indicator for one still running.
                if (IsLatestLoad(load)) IsLoading = false;
            }
        }

        private void AddEmployee()
        {
            // The owner is the application's first window. The list reloads only when ShowDialog
            // returns true, so a cancelled dialog changes nothing.
            var window = new EmployeeEditWindow(_apiService)
            {
                Owner = System.Windows.Application.Current.Windows[0]
            };

            if (window.ShowDialog() == true)
            {
                _ = LoadAsync();
            }
        }

        private void EditEmployee(EmployeeOut? employee)
        {
            // A null command parameter is ignored.
            if (employee == null) return;

            var window = new EmployeeEditWindow(_apiService, employee)
            {
                Owner = System.Windows.Application.Current.Windows[0]
            };

            if (window.ShowDialog() == true)
            {
                _ = LoadAsync();
            }
        }

        private async Task ToggleActiveAsync(EmployeeOut? employee)
        {
            if (employee == null) return;

            try
            {
                // The call is chosen from the row's IsActive as last loaded: an active employee is
                // deactivated, an inactive one is activated. A full reload then shows the new
                // state instead of the row being edited locally.
                if (employee.IsActive)
                {
                    await _apiService.DeactivateEmployeeAsync(employee.Id);
                }
                else
                {
                    await _apiService.ActivateEmployeeAsync(employee.Id);
                }

                await LoadAsync();
            }
            catch (Exception ex)
            {
                // LoadAsync shows its own load errors, so this dialog covers failures of the
                // activate or deactivate call.
                await DialogService.ShowErrorAsync(DialogService.MainIdentifier,
                    $"Ошибка изменения статуса сотрудника:\n{ex.Message}",
                    "Ошибка");
            }
        }
    }
}
