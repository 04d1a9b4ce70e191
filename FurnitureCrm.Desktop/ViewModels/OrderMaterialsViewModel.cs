/*
 * Keeps the material needs of one order in an observable list and loads them from the API on
 * construction, together with the stock catalog and the older material list. Each need command
 * does one of two things: it sends a request straight to the API (client materials, cancel,
 * delete), or it opens a modal NeedActionWindow or NeedLeftoverWindow. Whatever need comes back is
 * merged into Needs through Replace. Replace and DeleteAsync raise NeedsChanged after each change,
 * while the initial load does not. Failed API calls made here are reported through ErrorMessage,
 * except the catalog and old-list loads, which fail silently.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;

namespace FurnitureCrm.Desktop.ViewModels
{
    /// <summary>
    /// Модель вкладки «Материалы» карточки заказа — потребности
    /// (заказ → приход → выдача в задание) и старый список материалов.
    /// Сценарии «Заказать/Приход/Выдать/На склад» открывают модальные окна,
    /// клиентские строки проходят сразу.
    /// Модальные окна открываются через <see cref="_ownerProvider"/> — владелец
    /// берётся в момент действия (как в OrdersViewModel).
    /// </summary>
    public class OrderMaterialsViewModel : ViewModelBase
    {
        private readonly ApiService _apiService;
        private readonly int _orderId;
        /// <summary>
        /// Invoked each time an action window opens, so the window gets the order's tasks as they
        /// are at that moment rather than at construction.
        /// </summary>
        private readonly Func<IEnumerable<ProductionTask>> _tasksProvider;
        /// <summary>
        /// Called once per dialog, so the owner window is looked up when the action runs rather
        /// than when this object is built; it may return null.
        /// </summary>
        private readonly Func<Window?> _ownerProvider;

        /// <summary>
        /// Starts as an empty list, so the action windows and the add form still get a list when
        /// the catalog load fails.
        /// </summary>
        private List<StockItem> _catalog = new();
        private StockItem? _newItem;
        private string _newName = "";
        private string _newQuantityText = "";
        private bool _newIsClient;
        private string _errorMessage = "";
        private string _infoMessage = "";

        public OrderMaterialsViewModel(ApiService apiService, int orderId,
            Func<IEnumerable<ProductionTask>> tasksProvider, Func<Window?> ownerProvider)
        {
            _apiService = apiService;
            _orderId = orderId;
            _tasksProvider = tasksProvider;
            _ownerProvider = ownerProvider;

            // Order and FromStock always open the action window. Receive and Issue open it only
            // for own materials and call the API directly for client ones. Leftover opens the
            // leftover window straight away.
            AddCommand = new RelayCommand(async _ => await AddAsync());
            OrderCommand = new RelayCommand<StockNeed>(need => RunAction(need, NeedActionMode.Order));
            ReceiveCommand = new RelayCommand<StockNeed>(async need => await ReceiveAsync(need));
            IssueCommand = new RelayCommand<StockNeed>(async need => await IssueAsync(need));
            FromStockCommand = new RelayCommand<StockNeed>(need => RunAction(need, NeedActionMode.FromStock));
            LeftoverCommand = new RelayCommand<StockNeed>(need => OpenLeftover(need));
            CancelNeedCommand = new RelayCommand<StockNeed>(async need => await CancelAsync(need));
            DeleteNeedCommand = new RelayCommand<StockNeed>(async need => await DeleteAsync(need));

            // The constructor returns before any data arrives. LoadAsync catches all exceptions
            // itself, so discarding the task loses nothing.
            _ = LoadAsync();
        }

        public ObservableCollection<StockNeed> Needs { get; } = new();
        public ObservableCollection<OrderMaterial> LegacyMaterials { get; } = new();

        public List<StockItem> Catalog { get => _catalog; private set => SetProperty(ref _catalog, value); }

        public StockItem? NewItem
        {
            get => _newItem;
            // NewUnitText is derived from NewItem, so it is announced here; it becomes empty when
            // the item is cleared.
            set { if (SetProperty(ref _newItem, value)) OnPropertyChanged(nameof(NewUnitText)); }
        }

        public string NewName { get => _newName; set => SetProperty(ref _newName, value); }
        public string NewQuantityText { get => _newQuantityText; set => SetProperty(ref _newQuantityText, value); }
        public bool NewIsClient { get => _newIsClient; set => SetProperty(ref _newIsClient, value); }

        public string NewUnitText => NewItem?.Unit ?? "";

        public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }
        public string InfoMessage { get => _infoMessage; set => SetProperty(ref _infoMessage, value); }

        /// <summary>
        /// These are computed and raise no change notice on their own; RaiseSummary and LoadAsync
        /// announce them after the collections change.
        /// </summary>
        public bool HasNeeds => Needs.Count > 0;
        public bool HasLegacy => LegacyMaterials.Count > 0;

        /// <summary>Стоимость своих (не клиентских) материалов заказа.</summary>
        public string TotalText
        {
            get
            {
                // Only own, non-cancelled needs with a known cost count. For example, own needs
                // costing 1200 and 350.5 plus a client need costing 900 give 1550.5.
                decimal total = Needs
                    .Where(n => !n.IsClientMaterial && n.Status != "cancelled" && n.Cost.HasValue)
                    .Sum(n => n.Cost!.Value);
                // A zero or negative sum gives an empty string, so nothing is shown. The format
                // 0.## prints at most two decimals and drops trailing zeros, e.g. "1550.5 ₽".
                return total <= 0 ? "" : $"Стоимость материалов для заказа: {total:0.##} ₽";
            }
        }

        public ICommand AddCommand { get; }
        public ICommand OrderCommand { get; }
        public ICommand ReceiveCommand { get; }
        public ICommand IssueCommand { get; }
        public ICommand FromStockCommand { get; }
        public ICommand LeftoverCommand { get; }
        public ICommand CancelNeedCommand { get; }
        public ICommand DeleteNeedCommand { get; }

        /// <summary>Список потребностей изменился.</summary>
        public event EventHandler? NeedsChanged;

        /// <summary>
        /// Three independent steps. A failure loading needs is shown in ErrorMessage but does not
        /// stop the catalog or the old list from loading.
        /// </summary>
        private async Task LoadAsync()
        {
            try
            {
                // Needs is cleared and refilled from the server without raising NeedsChanged; only
                // the summary properties are announced.
                var needs = await _apiService.GetStockNeedsAsync(_orderId);
                Needs.Clear();
                foreach (var need in needs) Needs.Add(need);
                RaiseSummary();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }

            try
            {
                // On failure Catalog keeps its previous value, which is the empty list on first
                // load.
                Catalog = await _apiService.GetStockItemsAsync();
            }
            catch
            {
                // Каталог необязателен — можно вводить новую позицию по имени.
            }

            try
            {
                var legacy = await _apiService.GetLegacyOrderMaterialsAsync(_orderId);
                LegacyMaterials.Clear();
                foreach (var material in legacy) LegacyMaterials.Add(material);
                OnPropertyChanged(nameof(HasLegacy));
            }
            catch
            {
                // Старый список необязателен — ошибки загрузки не мешают работе с потребностями.
            }
        }

        private void RaiseSummary()
        {
            OnPropertyChanged(nameof(HasNeeds));
            OnPropertyChanged(nameof(TotalText));
        }

        /// <summary>Заменяет строку списка по Id (или убирает при отмене).</summary>
        private void Replace(StockNeed updated)
        {
            // ObservableCollection has no FindIndex, so a snapshot list is searched; -1 means the
            // need is not in the view yet.
            var index = Needs.ToList().FindIndex(n => n.Id == updated.Id);
            // A cancelled need leaves the list instead of being updated, whether or not it was
            // shown before.
            if (updated.Status == "cancelled")
            {
                if (index >= 0) Needs.RemoveAt(index);
            }
            else if (index >= 0)
            {
                // Assigning by index keeps the row's position and raises a single replace
                // notification.
                Needs[index] = updated;
            }
            else
            {
                // Reached for a need just created by AddAsync, or for any returned need the list
                // did not hold.
                Needs.Add(updated);
            }

            RaiseSummary();
            // Raised after the summary notifications, so handlers see the updated totals.
            NeedsChanged?.Invoke(this, EventArgs.Empty);
        }

        private async Task AddAsync()
        {
            ErrorMessage = "";
            // Either a catalog item or a non-blank typed name is enough; when an item is selected,
            // the typed name is ignored.
            if (NewItem == null && string.IsNullOrWhiteSpace(NewName))
            {
                ErrorMessage = "Выберите позицию справочника или введите название";
                return;
            }

            // Empty, unparseable, zero and negative amounts all stop here: "0" or "-1" are
            // rejected, "3" passes.
            if (!InputParsing.TryParseDecimal(NewQuantityText, out var quantity) || quantity <= 0)
            {
                ErrorMessage = "Количество — число больше нуля";
                return;
            }

            try
            {
                // The typed name is sent only when no catalog item is selected, so a need is tied
                // either to ItemId or to a name, never both. IsClientMaterial decides whether its
                // cost counts in TotalText.
                var created = await _apiService.CreateStockNeedAsync(new StockNeedCreate
                {
                    OrderId = _orderId,
                    ItemId = NewItem?.Id,
                    Name = NewItem == null ? InputParsing.NullIfBlank(NewName) : null,
                    Quantity = quantity,
                    IsClientMaterial = NewIsClient
                });
                // A null reply leaves the form filled in so it can be resent; the fields are reset
                // only after the new row is in the list.
                if (created != null)
                {
                    Replace(created);
                    NewItem = null;
                    NewName = "";
                    NewQuantityText = "";
                    NewIsClient = false;
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }

        private void RunAction(StockNeed? need, NeedActionMode mode)
        {
            if (need == null) return;
            ErrorMessage = "";
            // The window receives the current task list and the loaded catalog; the need is passed
            // as the row currently shown.
            var window = new Views.NeedActionWindow(_apiService, need, mode, _tasksProvider(), Catalog)
            {
                Owner = _ownerProvider()
            };
            // Cancelling the dialog, or closing it without a result, leaves the list as it was.
            if (window.ShowDialog() == true && window.Result != null)
            {
                Replace(window.Result);

                // Выдача, оставившая остаток, — сразу предлагаем вернуть его на склад.
                if (mode == NeedActionMode.Issue && window.Result.HasLeftover)
                    OpenLeftover(window.Result);
            }
        }

        /// <summary>
        /// Both messages are cleared first so an old note does not sit next to the new outcome. On
        /// success the window's own message becomes InfoMessage.
        /// </summary>
        private void OpenLeftover(StockNeed? need)
        {
            if (need == null) return;
            ErrorMessage = "";
            InfoMessage = "";
            var window = new Views.NeedLeftoverWindow(_apiService, need) { Owner = _ownerProvider() };
            if (window.ShowDialog() == true && window.Result != null)
            {
                Replace(window.Result.Need);
                InfoMessage = window.Result.Message;
            }
        }

        private async Task ReceiveAsync(StockNeed? need)
        {
            if (need == null) return;
            // Client material skips the window and is received with an empty request. IssueAsync
            // splits own and client material the same way.
            if (need.IsClientMaterial)
            {
                await RunDirectAsync(() => _apiService.ReceiveStockNeedAsync(need.Id, new StockNeedReceiveRequest()));
                return;
            }
            RunAction(need, NeedActionMode.Receive);
        }

        private async Task IssueAsync(StockNeed? need)
        {
            if (need == null) return;
            if (need.IsClientMaterial)
            {
                await RunDirectAsync(() => _apiService.IssueStockNeedAsync(need.Id, new StockNeedIssueRequest()));
                return;
            }
            RunAction(need, NeedActionMode.Issue);
        }

        private async Task CancelAsync(StockNeed? need)
        {
            if (need == null) return;
            // The confirmation is parented to the current owner window; anything but Yes leaves
            // the need untouched.
            var owner = _ownerProvider();
            if (MessageBox.Show(owner, $"Отменить «{need.Name}»?", "Материалы",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            // If the server returns the need with status "cancelled", Replace removes its row.
            await RunDirectAsync(() => _apiService.CancelStockNeedAsync(need.Id));
        }

        private async Task DeleteAsync(StockNeed? need)
        {
            if (need == null) return;
            var owner = _ownerProvider();
            if (MessageBox.Show(owner, $"Удалить «{need.Name}» из потребности заказа?", "Материалы",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            // Cleared only after confirmation, so declining keeps any earlier error visible.
            ErrorMessage = "";
            try
            {
                await _apiService.DeleteStockNeedAsync(need.Id);
                // The row is removed by reference only after the server call succeeds. On failure
                // it stays and the error is shown.
                Needs.Remove(need);
                RaiseSummary();
                NeedsChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Shared path for calls that need no window: it clears the error, awaits the call and
        /// merges a non-null result through Replace. A null result changes nothing, and an
        /// exception becomes ErrorMessage.
        /// </summary>
        private async Task RunDirectAsync(Func<Task<StockNeed?>> call)
        {
            ErrorMessage = "";
            try
            {
                var result = await call();
                if (result != null) Replace(result);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }
    }
}
