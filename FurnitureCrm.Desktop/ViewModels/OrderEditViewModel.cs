/*
 * Backs the order editing form. The constructor takes an optional existing order: it fills the
 * bindable fields from that order, or starts a blank form dated today, and then starts background
 * loads of employees, audit history and production tasks without awaiting them. Field edits stay
 * local until SaveAsync validates the client name, phone and the two money texts, builds an Order
 * DTO and sends it to the API as an update or a create, raising Saved with the server's copy.
 * Payment-status toggles, new production tasks and printing call the API at once and do nothing
 * until the order exists. Save, toggle and add-task failures surface through ErrorMessage; the
 * tasks, audit and material-status loads swallow their failures.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Services;

namespace FurnitureCrm.Desktop.ViewModels
{
    public class OrderEditViewModel : ViewModelBase
    {
        private readonly ApiService _apiService;
        /// <summary>
        /// Null means a new order is being created; IsEditMode, Title, the command guards and the
        /// ManagerId fallback in SaveAsync all derive from this.
        /// </summary>
        private readonly Order? _originalOrder;
        private readonly string _currentUserRole;

        /// <summary>
        /// Full employee list for the manager picker, filled by LoadEmployeesAsync after
        /// construction, so it starts empty.
        /// </summary>
        public ObservableCollection<EmployeeOut> Employees { get; } = new ObservableCollection<EmployeeOut>();

        public ObservableCollection<AuditLogEntry> AuditHistory { get; } = new ObservableCollection<AuditLogEntry>();
        /// <summary>
        /// Raw status codes bound to the Status picker and sent unchanged in the saved Order; a new
        /// order starts at "new".
        /// </summary>
        public string[] StatusOptions { get; } = new string[]
        { "new", "in_progress", "ready", "delivered", "completed" };

        public ObservableCollection<ProductionTask> Tasks { get; } = new ObservableCollection<ProductionTask>();
        /// <summary>
        /// Subset of Employees whose role passes IsWorkerRole, offered when assigning a new
        /// production task.
        /// </summary>
        public ObservableCollection<EmployeeOut> AvailableMasters { get; } = new ObservableCollection<EmployeeOut>();

        public string[] TaskDepartmentOptions { get; } = DepartmentCatalog.Instance.WorkshopCodes();

        /// <summary>
        /// Defaults to the first workshop code, falling back to the "upholstery" literal only when
        /// the catalog returns no codes.
        /// </summary>
        private string _newTaskDepartment =
            DepartmentCatalog.Instance.WorkshopCodes().FirstOrDefault() ?? "upholstery";
        public string NewTaskDepartment { get => _newTaskDepartment; set => SetProperty(ref _newTaskDepartment, value); }

        private string _newTaskTitle = "";
        public string NewTaskTitle { get => _newTaskTitle; set => SetProperty(ref _newTaskTitle, value); }

        private string? _newTaskDescription;
        public string? NewTaskDescription { get => _newTaskDescription; set => SetProperty(ref _newTaskDescription, value); }

        private EmployeeOut? _newTaskAssignedMaster;
        public EmployeeOut? NewTaskAssignedMaster
        {
            get => _newTaskAssignedMaster;
            set => SetProperty(ref _newTaskAssignedMaster, value);
        }

        /// <summary>
        /// Sent as-is in the task draft and reset to 0 after each successful add.
        /// </summary>
        private int _newTaskPriority;
        public int NewTaskPriority { get => _newTaskPriority; set => SetProperty(ref _newTaskPriority, value); }

        private string _clientName = "";
        private string _clientPhone = "";
        private string? _clientAddress;
        private string? _description;
        private string? _items;
        private string? _material;
        private string? _materialStatus;
        /// <summary>
        /// Money values are held as raw text so the user can type freely; they are parsed only in
        /// SaveAsync, which rejects bad input there.
        /// </summary>
        private string? _estimatedAmountText;
        private string? _prepaymentText;
        /// <summary>
        /// Dates are DateTime? for pickers, while the Order DTO carries strings; ParseDate converts
        /// in and SaveAsync formats back as yyyy-MM-dd.
        /// </summary>
        private DateTime? _acceptedDate;
        private DateTime? _deadline;
        private string? _notes;
        private string _status = "new";
        private EmployeeOut? _selectedManager;
        private string? _prepaymentStatus;
        private string? _remainderStatus;
        private string _errorMessage = "";
        private bool _isSaving;
        private bool _isPrinting;
        /// <summary>
        /// Busy flags read by the command guards below to block a second print or add while one is
        /// running.
        /// </summary>
        private bool _isAddingTask;

        public OrderEditViewModel(ApiService apiService, Order? existingOrder, string currentUserRole)
        {
            _apiService = apiService;
            _originalOrder = existingOrder;
            _currentUserRole = currentUserRole;

            // Save is blocked while IsSaving; toggles and printing require an existing order,
            // since they address it by Id.
            SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => !IsSaving);
            CancelCommand = new RelayCommand(_ => Cancelled?.Invoke(this, EventArgs.Empty));
            // The prepayment toggle passes the API field name explicitly, while the remainder
            // toggle hardcodes its own field name inside its method.
            TogglePrepaymentStatusCommand = new RelayCommand(async _ => await TogglePrepaymentStatusAsync("prepayment_status"), _ => IsEditMode);
            ToggleRemainderStatusCommand = new RelayCommand(async _ => await ToggleRemainderStatusAsync(), _ => IsEditMode);
            AddTaskCommand = new RelayCommand(async _ => await AddTaskAsync(), _ => !_isAddingTask);
            // The command parameter selects which document to print; see PrintAsync for the
            // accepted kinds.
            PrintCommand = new RelayCommand<string>(async kind => await PrintAsync(kind), _ => IsEditMode && !_isPrinting);

            if (existingOrder != null)
            {
                // Discarded tasks let the constructor return at once; both loaders catch their own
                // exceptions, so nothing goes unobserved.
                _ = LoadAuditHistoryAsync(existingOrder.Id);
                _ = LoadTasksAsync(existingOrder.Id);
                // Permission checks decide whether the Materials and Cost sections exist at all;
                // both are get-only, so this is the only place they are set, and CanShowMaterials
                // and CanShowCost follow from their nullness.
                if (AccessControl.Instance.Can("stock.view"))
                {
                    // Tasks is passed as a callback so the materials section always reads the live
                    // collection, including tasks added later.
                    Materials = new OrderMaterialsViewModel(
                        apiService, existingOrder.Id, () => Tasks, () => ActiveWindow()!);
                    // When material needs change, the order is re-read so MaterialStatus reflects
                    // the server's recalculation.
                    Materials.NeedsChanged += async (_, _) =>
                        await RefreshMaterialStatusAsync(existingOrder.Id);
                }
                if (AccessControl.Instance.Can("analytics.view"))
                {
                    Cost = new OrderCostViewModel(apiService, existingOrder.Id);
                }
                // Assigning through the properties raises change notifications, so bindings
                // attached earlier see the loaded values.
                ClientName = existingOrder.ClientName;
                ClientPhone = existingOrder.ClientPhone;
                ClientAddress = existingOrder.ClientAddress;
                Description = existingOrder.Description;
                Items = existingOrder.Items;
                Material = existingOrder.Material;
                MaterialStatus = existingOrder.MaterialStatus;
                // Invariant culture writes a dot separator, e.g. 1500.5 becomes "1500.5", which
                // TryParseDecimal accepts again on save.
                EstimatedAmountText = existingOrder.EstimatedAmount?.ToString(CultureInfo.InvariantCulture);
                PrepaymentText = existingOrder.Prepayment?.ToString(CultureInfo.InvariantCulture);
                // Missing or unparseable dates become null, leaving the picker empty instead of
                // failing construction.
                AcceptedDate = ParseDate(existingOrder.AcceptedDate);
                Deadline = ParseDate(existingOrder.Deadline);
                Notes = existingOrder.Notes;
                Status = existingOrder.Status;
                PrepaymentStatus = existingOrder.PrepaymentStatus;
                RemainderStatus = existingOrder.RemainderStatus;
            }
            else
            {
                // A new order defaults its accepted date to today; the deadline stays empty.
                AcceptedDate = DateTime.Today;
            }

            // Employees load in both modes, since the manager picker is also used for new orders.
            _ = LoadEmployeesAsync();
        }

        private async Task LoadEmployeesAsync()
        {
            try
            {
                var list = await _apiService.GetEmployeesAsync(null, showSystem: false);
                // Both lists are cleared before refilling so a repeated load does not duplicate
                // entries.
                Employees.Clear();
                AvailableMasters.Clear();
                foreach (var emp in list)
                {
                    Employees.Add(emp);
                    // Every employee goes to the manager list, but only worker roles become
                    // assignable masters.
                    if (AccessControl.Instance.IsWorkerRole(emp.Role))
                        AvailableMasters.Add(emp);
                }
                // Pre-select the current manager by matching the employee Id
                // against the order's ManagerId.
                if (_originalOrder?.ManagerId != null)
                {
                    // If the order's ManagerId is not in the loaded list (for example, a system
                    // account excluded by showSystem: false), the selection becomes null. Saving
                    // then keeps the order's ManagerId.
                    SelectedManager = Employees.Count > 0 ? Employees.FirstOrDefault(e => e.Id == _originalOrder.ManagerId) : null;
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = "Не удалось загрузить список менеджеров: " + ex.Message;
            }
        }

        /// <summary>
        /// Replaces the Tasks contents with the server's list for the order.
        /// </summary>
        private async Task LoadTasksAsync(int orderId)
        {
            try
            {
                var tasks = await _apiService.GetOrderTasksAsync(orderId);
                Tasks.Clear();
                foreach (var t in tasks)
                    Tasks.Add(t);
            }
            catch { /* non-critical — the section just stays empty */ }
        }

        private async Task AddTaskAsync()
        {
            // A new order has no Id yet, so tasks can be added only after it has been saved.
            if (_originalOrder is null) return;
            if (string.IsNullOrWhiteSpace(NewTaskTitle))
            {
                ErrorMessage = "Укажите название задания";
                return;
            }

            // The title is trimmed, but the description is sent as typed; AssignedTo stays null
            // when no master is chosen.
            var draft = new ProductionTaskCreate
            {
                OrderId = _originalOrder.Id,
                Department = NewTaskDepartment,
                Title = NewTaskTitle.Trim(),
                Description = NewTaskDescription,
                AssignedTo = NewTaskAssignedMaster?.Id,
                Priority = NewTaskPriority
            };

            try
            {
                // Set inside try and cleared in finally, so a failed call does not leave task
                // adding blocked.
                _isAddingTask = true;
                var created = await _apiService.CreateTaskAsync(draft);
                // On success the server's task is appended, and every input but the department is
                // reset; a null result leaves the inputs and shows no error.
                if (created != null)
                {
                    Tasks.Add(created);
                    NewTaskTitle = "";
                    NewTaskDescription = null;
                    NewTaskAssignedMaster = null;
                    NewTaskPriority = 0;
                    ErrorMessage = "";
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = "Ошибка добавления задания: " + ex.Message;
            }
            finally
            {
                _isAddingTask = false;
            }
        }

        private async Task LoadAuditHistoryAsync(int orderId)
        {
            try
            {
                // At most 50 entries are requested, and the list is replaced wholesale.
                var entries = await _apiService.GetOrderAuditAsync(orderId, limit: 50);
                AuditHistory.Clear();
                foreach (var e in entries)
                    AuditHistory.Add(e);
            }
            catch
            {
                // Non-critical — the section just stays empty.
            }
        }

        public bool IsEditMode => _originalOrder != null;
        /// <summary>
        /// Example: order Id 42 gives "Заказ #42"; a new order gets the fixed new-order caption.
        /// </summary>
        public string Title => IsEditMode ? $"Заказ #{_originalOrder!.Id}" : "Новый заказ";

        public string ClientName
        {
            get => _clientName;
            set => SetProperty(ref _clientName, value);
        }

        public string ClientPhone
        {
            get => _clientPhone;
            set => SetProperty(ref _clientPhone, value);
        }

        public string? ClientAddress
        {
            get => _clientAddress;
            set => SetProperty(ref _clientAddress, value);
        }

        public string? Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        public string? Items
        {
            get => _items;
            set => SetProperty(ref _items, value);
        }

        public string? Material
        {
            get => _material;
            set => SetProperty(ref _material, value);
        }

        public string? MaterialStatus
        {
            get => _materialStatus;
            set => SetProperty(ref _materialStatus, value);
        }

        public string? EstimatedAmountText
        {
            get => _estimatedAmountText;
            set => SetProperty(ref _estimatedAmountText, value);
        }

        public string? PrepaymentText
        {
            get => _prepaymentText;
            set => SetProperty(ref _prepaymentText, value);
        }

        public DateTime? AcceptedDate
        {
            get => _acceptedDate;
            set => SetProperty(ref _acceptedDate, value);
        }

        public DateTime? Deadline
        {
            get => _deadline;
            set => SetProperty(ref _deadline, value);
        }

        public string? Notes
        {
            get => _notes;
            set => SetProperty(ref _notes, value);
        }

        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        /// <summary>
        /// Selected manager (responsible). Stored by Id as ManagerId in the
        /// outgoing Order DTO.
        /// </summary>
        public EmployeeOut? SelectedManager
        {
            get => _selectedManager;
            set => SetProperty(ref _selectedManager, value);
        }

        /// <summary>'paid' or 'unpaid', or null if unset.</summary>
        public string? PrepaymentStatus
        {
            get => _prepaymentStatus;
            set => SetProperty(ref _prepaymentStatus, value);
        }

        /// <summary>'paid' or 'unpaid', or null if unset.</summary>
        public string? RemainderStatus
        {
            get => _remainderStatus;
            set => SetProperty(ref _remainderStatus, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        /// <summary>
        /// Evaluated on every read, so it reflects the permission state at binding time.
        /// </summary>
        public bool CanManageTasks => AccessControl.Instance.Can("tasks.manage");

        /// <summary>Materials & stock section; null without stock.view.</summary>
        public OrderMaterialsViewModel? Materials { get; }

        /// <summary>Cost breakdown + profitability; null without analytics.view.</summary>
        public OrderCostViewModel? Cost { get; }

        public bool CanShowCost => Cost != null;
        public bool CanShowMaterials => Materials != null;

        /// <summary>
        /// Picks the first active window, falling back to the main window when none is active.
        /// </summary>
        private static System.Windows.Window? ActiveWindow() =>
            System.Windows.Application.Current.Windows.OfType<System.Windows.Window>()
                .FirstOrDefault(w => w.IsActive) ?? System.Windows.Application.Current.MainWindow;

        /// <summary>Refresh MaterialStatus after stock ticks/adjustments —
        /// the server recomputes it, so don't let the field go stale.</summary>
        private async Task RefreshMaterialStatusAsync(int orderId)
        {
            try
            {
                var order = await _apiService.GetOrderAsync(orderId);
                // A null result leaves the current label untouched.
                if (order is not null)
                    MaterialStatus = order.MaterialStatus;
            }
            catch
            {
                // non-critical — the label simply stays as it was
            }
        }

        public bool IsSaving
        {
            get => _isSaving;
            set
            {
                if (SetProperty(ref _isSaving, value))
                    OnPropertyChanged(nameof(IsSaving));
            }
        }

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand TogglePrepaymentStatusCommand { get; }
        public ICommand ToggleRemainderStatusCommand { get; }
        public ICommand AddTaskCommand { get; }
        public ICommand PrintCommand { get; }

        /// <summary>
        /// Carries the order as returned by the API after a create or an update, not the locally
        /// built draft.
        /// </summary>
        public event EventHandler<Order?>? Saved;
        public event EventHandler? Cancelled;

        /// <summary>
        /// Whitespace-only input and text that fails invariant-culture parsing both yield null.
        /// </summary>
        private static DateTime? ParseDate(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                ? d
                : null;
        }

        // ----------- printing -----------

        /// <summary>
        /// kind = "purchases" | "tasks" | "quote". Builds the order-scoped
        /// document path and hands it to the shared open-PDF helper.
        /// </summary>
        private async Task PrintAsync(string kind)
        {
            // A null kind is ignored; any unrecognised kind falls through to the purchases
            // document below.
            if (_originalOrder is null || kind is null) return;
            int id = _originalOrder.Id;
            // Example: kind "tasks" for order 7 gives path "order/7/tasks" and a file name
            // containing 7.
            var (path, filename) = kind switch
            {
                "tasks" => ($"order/{id}/tasks", $"Заказ-{id}-бланк-для-цехов"),
                "quote" => ($"order/{id}/quote", $"Заказ-{id}-заказ-наряд"),
                _ => ($"order/{id}/purchases", $"Заказ-{id}-закупки")
            };
            // The flag plus InvalidateRequerySuggested disables PrintCommand while the document is
            // being opened; the second call re-enables it.
            _isPrinting = true;
            ErrorMessage = "";
            CommandManager.InvalidateRequerySuggested();
            // A returned string is a user-facing error; null means the document opened.
            var error = await PrintService.OpenAsync(_apiService, path, filename);
            _isPrinting = false;
            CommandManager.InvalidateRequerySuggested();
            if (error is not null)
                ErrorMessage = error;
        }

        private async Task SaveAsync()
        {
            ErrorMessage = "";
            // Whitespace-only name or phone counts as missing; validation stops before any API
            // call.
            if (string.IsNullOrWhiteSpace(ClientName) || string.IsNullOrWhiteSpace(ClientPhone))
            {
                ErrorMessage = "Укажите имя и телефон клиента";
                return;
            }

            decimal? estimated = null;
            if (!string.IsNullOrWhiteSpace(EstimatedAmountText))
            {
                // The project's parser takes a decimal comma or dot: "1500,50" and "1500.50" both
                // give 1500.50. A blank field means no amount (null), not zero.
                if (!InputParsing.TryParseDecimal(EstimatedAmountText, out var v))
                {
                    ErrorMessage = "Некорректная сумма заказа";
                    return;
                }
                estimated = v;
            }

            // Same rules as the estimated amount: blank means null, and unparseable text aborts
            // the save with its own message.
            decimal? prepayment = null;
            if (!string.IsNullOrWhiteSpace(PrepaymentText))
            {
                if (!InputParsing.TryParseDecimal(PrepaymentText, out var v))
                {
                    ErrorMessage = "Некорректная сумма предоплаты";
                    return;
                }
                prepayment = v;
            }

            // Name and phone are trimmed, the other text fields go as typed, and dates become
            // yyyy-MM-dd strings or null.
            Order draft = new Order
            {
                ClientName = ClientName.Trim(),
                ClientPhone = ClientPhone.Trim(),
                ClientAddress = ClientAddress,
                Description = Description,
                Items = Items,
                Material = Material,
                MaterialStatus = MaterialStatus,
                EstimatedAmount = estimated,
                Prepayment = prepayment,
                AcceptedDate = AcceptedDate?.ToString("yyyy-MM-dd"),
                Deadline = Deadline?.ToString("yyyy-MM-dd"),
                Notes = Notes,
                ManagerId = SelectedManager?.Id ?? _originalOrder?.ManagerId,
                Status = Status
            };

            try
            {
                IsSaving = true;
                // The mode decides the endpoint: an existing order is updated by its Id, and
                // otherwise a new one is created.
                Order? persisted = IsEditMode
                    ? await _apiService.UpdateOrderAsync(_originalOrder!.Id, draft)
                    : await _apiService.CreateOrderAsync(draft);
                // A null response raises no Saved and sets no error, so the form simply stays as
                // it was.
                if (persisted != null)
                    Saved?.Invoke(this, persisted);
            }
            catch (Exception ex)
            {
                ErrorMessage = "Ошибка сохранения: " + ex.Message;
            }
            finally
            {
                // Reset in finally so a failed save re-enables SaveCommand.
                IsSaving = false;
            }
        }

        /// <summary>
        /// The field argument names the API column to change; the local property is then set from
        /// the server's reply rather than from newValue, so the display shows what was stored.
        /// </summary>
        private async Task TogglePrepaymentStatusAsync(string field)
        {
            if (_originalOrder is null) return;
            // 'paid' is set explicitly by checking the box. A toggle from
            // unpaid → paid → re-toggle goes to 'unpaid' (rather than null)
            // so the user can tell the field is dirty.
            string newValue = PrepaymentStatus == "paid" ? "unpaid" : "paid";
            try
            {
                var updated = await _apiService.UpdatePaymentStatusAsync(
                    _originalOrder.Id, field, newValue);
                // A null reply leaves PrepaymentStatus unchanged.
                if (updated != null)
                    PrepaymentStatus = updated.PrepaymentStatus;
            }
            catch (Exception ex)
            {
                ErrorMessage = "Ошибка обновления статуса оплаты: " + ex.Message;
            }
        }

        private async Task ToggleRemainderStatusAsync()
        {
            if (_originalOrder is null) return;
            // Null or "unpaid" flips to "paid", and "paid" flips to "unpaid".
            string newValue = RemainderStatus == "paid" ? "unpaid" : "paid";
            try
            {
                var updated = await _apiService.UpdatePaymentStatusAsync(
                    _originalOrder.Id, "remainder_status", newValue);
                // As with prepayment, the server's stored value replaces the local one, and a null
                // reply changes nothing.
                if (updated != null)
                    RemainderStatus = updated.RemainderStatus;
            }
            catch (Exception ex)
            {
                ErrorMessage = "Ошибка обновления статуса оплаты: " + ex.Message;
            }
        }
    }
}
