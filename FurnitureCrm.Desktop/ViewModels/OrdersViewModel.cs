/*
 * Shows the order list and reloads it from the API whenever the search text or status filter
 * changes. It opens the order edit window for creating or editing and reloads after the dialog is
 * confirmed. Loads may overlap, so each load takes a token from StartLoad and after awaiting uses
 * IsLatestLoad to decide whether it may touch the list and the loading flag. It subscribes to the
 * static SettingsService.SettingsChanged and passes it on as ColumnsChanged. Dispose removes that
 * handler; while the handler is attached, the static event keeps this view model reachable.
 */
using System;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Views;
using FurnitureCrm.Desktop.Services;

namespace FurnitureCrm.Desktop.ViewModels
{
    public class OrdersViewModel : ViewModelBase, IDisposable
    {
        private readonly ApiService _apiService;
        private readonly string _currentUserRole;

        private ObservableCollection<Order> _orders = new();
        private bool _isLoading;
        private string _searchText = "";
        private string _selectedStatusFilter = "all";
        private Order? _selectedOrder;
        private bool _disposed;

        /// <summary>
        /// "all" is the no-filter entry: LoadOrdersAsync sends a null status for it.
        /// </summary>
        public string[] StatusFilters { get; } = {
            "all", "new", "in_progress", "ready", "delivered", "completed"
        };

        public OrdersViewModel(ApiService apiService, string currentUserRole)
        {
            _apiService = apiService;
            _currentUserRole = currentUserRole;

            // Команды
            LoadOrdersCommand = new RelayCommand(async _ => await LoadOrdersAsync());
            RefreshCommand = new RelayCommand(async _ => await LoadOrdersAsync());
            // Enabled only while AccessControl grants "orders.edit". WPF re-asks this on
            // RequerySuggested, so a rights change takes effect without rebuilding the command.
            CreateOrderCommand = new RelayCommand(_ => CreateOrder(),
                _ => FurnitureCrm.Desktop.Services.AccessControl.Instance.Can("orders.edit"));
            // The binding parameter is cast with as, so anything other than an Order becomes null
            // and EditOrder does nothing.
            EditOrderCommand = new RelayCommand(order => EditOrder(order as Order));

            FurnitureCrm.Core.Services.SettingsService.SettingsChanged += OnSettingsChanged;

            // Загружаем данные
            _ = LoadOrdersAsync();
        }

        public ObservableCollection<Order> Orders
        {
            get => _orders;
            set => SetProperty(ref _orders, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                if (SetProperty(ref _searchText, value))
                {
                    // Every keystroke starts a new load with no debounce, so overlapping requests
                    // can finish out of order; only the latest load fills the list.
                    _ = LoadOrdersAsync(); // Автоматический поиск при вводе
                }
            }
        }

        public string SelectedStatusFilter
        {
            get => _selectedStatusFilter;
            set
            {
                if (SetProperty(ref _selectedStatusFilter, value))
                {
                    _ = LoadOrdersAsync(); // Перезагружаем при смене фильтра
                }
            }
        }

        public Order? SelectedOrder
        {
            get => _selectedOrder;
            set => SetProperty(ref _selectedOrder, value);
        }

        /// <summary>
        /// Computed from IsLoading and Orders.Count and announced manually in LoadOrdersAsync,
        /// since setting IsLoading does not announce it.
        /// </summary>
        public string StatusText
        {
            get
            {
                if (IsLoading) return "⏳ Загрузка заказов...";
                return $"✅ Загружено {Orders.Count} заказов";
            }
        }

        public string AppVersion
        {
            get
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return version != null ? $"v{version.ToString(3)}" : "";
            }
        }

        // Команды
        public ICommand LoadOrdersCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand CreateOrderCommand { get; }
        public ICommand EditOrderCommand { get; }

        public async Task LoadOrdersAsync()
        {
            // The token is taken before the first await, so a load started while this one waits
            // counts as newer.
            var load = StartLoad();
            try
            {
                IsLoading = true;
                OnPropertyChanged(nameof(StatusText));

                // "all" and a blank or whitespace-only search become null, so the API receives no
                // filter for them.
                var status = SelectedStatusFilter == "all" ? null : SelectedStatusFilter;
                var search = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText;

                var orders = await _apiService.GetOrdersAsync(status, search);
                // A superseded load returns here and its result is discarded without touching the
                // list.
                if (!IsLatestLoad(load)) return;

                // The same collection is cleared and refilled rather than replaced, so bindings to
                // Orders keep their source.
                Orders.Clear();
                foreach (var order in orders)
                {
                    Orders.Add(order);
                }

            }
            catch (Exception ex)
            {
                // An error leaves the previous orders in place; the latest load's finally block
                // still resets IsLoading and the status text.
                await DialogService.ShowErrorAsync(DialogService.MainIdentifier,
                    $"Ошибка загрузки заказов:\n{ex.Message}", "Ошибка");
            }
            finally
            {
                // Only the latest load clears IsLoading, so an older load that finishes first does
                // not hide the loading state of a newer one still running.
                if (IsLatestLoad(load))
                {
                    IsLoading = false;
                    OnPropertyChanged(nameof(StatusText));
                }
            }
        }

        public event EventHandler? ColumnsChanged;

        private void CreateOrder()
        {
            var dialog = new OrderEditWindow(_apiService, null, _currentUserRole)
            {
                Owner = Application.Current.Windows[0]
            };

            if (dialog.ShowDialog() == true)
            {
                // The reload uses the current filter and search, so the new order appears only if
                // it matches them.
                _ = LoadOrdersAsync();
            }
        }

        private void EditOrder(Order? order)
        {
            if (order == null) return;

            var dialog = new OrderEditWindow(_apiService, order, _currentUserRole)
            {
                Owner = Application.Current.Windows[0]
            };

            if (dialog.ShowDialog() == true)
            {
                _ = LoadOrdersAsync();
            }
        }

        private void OnSettingsChanged(object? sender, EventArgs e) =>
            ColumnsChanged?.Invoke(this, EventArgs.Empty);

        public void Dispose()
        {
            // After the first call, repeated calls do nothing, so the handler is never removed
            // twice.
            if (_disposed) return;
            _disposed = true;
            FurnitureCrm.Core.Services.SettingsService.SettingsChanged -= OnSettingsChanged;
        }
    }
}
