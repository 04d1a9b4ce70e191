/*
 * Shows production tasks filtered by department and status, and lets the user start or complete
 * one. LoadAsync is called by a filter change, the refresh command, and each successful start or
 * complete. It maps the "all" choices to no filter, asks the API, and refills Tasks only if no
 * later load has begun. The first load starts in the constructor.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Services;

namespace FurnitureCrm.Desktop.ViewModels
{
    public class TasksViewModel : ViewModelBase
    {
        private readonly ApiService _apiService;
        private bool _isLoading;
        private System.Collections.ObjectModel.ObservableCollection<ProductionTask> _tasks = new System.Collections.ObjectModel.ObservableCollection<ProductionTask>();
        /// <summary>
        /// DepartmentCatalog.All is the no-filter value; it is turned into null before the request.
        /// </summary>
        private string _departmentFilter = DepartmentCatalog.All;
        private string _statusFilter = "all";
        private string _statusText = "";

        /// <summary>
        /// Filled once at construction, without the management entry.
        /// </summary>
        public string[] DepartmentFilters { get; } =
            DepartmentCatalog.Instance.FilterCodes(withManagement: false);
        /// <summary>
        /// Codes, not labels; "all" is sent as no status filter.
        /// </summary>
        public string[] StatusFilters { get; } = new[]
        {
            "all", "pending", "in_progress", "completed", "blocked", "issue"
        };

        public TasksViewModel(ApiService apiService)
        {
            _apiService = apiService;
            RefreshCommand = new RelayCommand(async _ => await LoadAsync());
            StartCommand = new RelayCommand<ProductionTask>(async task => await StartAsync(task));
            CompleteCommand = new RelayCommand<ProductionTask>(async task => await CompleteAsync(task));
            _ = LoadAsync();
        }

        public System.Collections.ObjectModel.ObservableCollection<ProductionTask> Tasks
        {
            get => _tasks;
            set => SetProperty(ref _tasks, value);
        }

        public string DepartmentFilter
        {
            get => _departmentFilter;
            set
            {
                // Unlike the stock list there is no initialization gate: any real change reloads
                // at once, without awaiting.
                if (SetProperty(ref _departmentFilter, value))
                    _ = LoadAsync();
            }
        }

        public string StatusFilter
        {
            get => _statusFilter;
            set
            {
                if (SetProperty(ref _statusFilter, value))
                    _ = LoadAsync();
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
        public ICommand StartCommand { get; }
        public ICommand CompleteCommand { get; }

        private async Task LoadAsync()
        {
            var load = StartLoad();
            try
            {
                IsLoading = true;
                StatusText = "⏳ Загрузка заданий...";

                // Example: department All and status "blocked" request dept null and status
                // "blocked".
                string? dept = DepartmentFilter == DepartmentCatalog.All ? null : DepartmentFilter;
                string? status = StatusFilter == "all" ? null : StatusFilter;

                var data = await _apiService.GetTasksAsync(dept, status);
                if (!IsLatestLoad(load)) return;

                // Refilled in place so bindings to Tasks stay valid. Each filter change starts a
                // new load without cancelling the previous one; only the latest fills the list.
                Tasks.Clear();
                foreach (var t in data)
                    Tasks.Add(t);

                StatusText = $"✅ Загружено {Tasks.Count} заданий";
            }
            catch (Exception ex)
            {
                // The list keeps its previous contents and the status line is cleared.
                StatusText = "";
                await DialogService.ShowErrorAsync(DialogService.MainIdentifier, "Ошибка загрузки заданий:\n" + ex.Message, "Ошибка");
            }
            finally
            {
                // As in the stock list, only the latest load clears IsLoading, so an earlier one
                // finishing first leaves the indicator on.
                if (IsLatestLoad(load)) IsLoading = false;
            }
        }

        private async Task StartAsync(ProductionTask? task)
        {
            if (task == null) return;
            try
            {
                // The reload runs only after the server accepted the change. LoadAsync handles its
                // own errors, so the catch below reports a failed start.
                await _apiService.StartTaskAsync(task.Id);
                await LoadAsync();
            }
            catch (Exception ex)
            {
                await DialogService.ShowErrorAsync(DialogService.MainIdentifier, "Ошибка начала задания:\n" + ex.Message, "Ошибка");
            }
        }

        private async Task CompleteAsync(ProductionTask? task)
        {
            if (task == null) return;
            try
            {
                // Same order as starting: send, then reload. A null task from the command
                // parameter is ignored above.
                await _apiService.CompleteTaskAsync(task.Id);
                await LoadAsync();
            }
            catch (Exception ex)
            {
                await DialogService.ShowErrorAsync(DialogService.MainIdentifier, "Ошибка завершения задания:\n" + ex.Message, "Ошибка");
            }
        }
    }
}
