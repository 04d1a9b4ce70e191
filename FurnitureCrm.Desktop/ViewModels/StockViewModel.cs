/*
 * Lists stock items filtered by category, search text and an inactive flag, and opens the item
 * editor. Creating it loads the categories first and then the items. Until the category step ends,
 * filter changes do not load, so the first load uses whatever filters were set by then. Each load
 * takes a number from StartLoad, and only the latest fills Items and clears IsLoading. An editor
 * dialog that closes with true triggers a reload.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Services;
using FurnitureCrm.Desktop.Views;

namespace FurnitureCrm.Desktop.ViewModels
{
    public class StockViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared entry with Id 0 meaning no category filter. It is the first item of Categories
        /// and is left out of the choices passed to the editor.
        /// </summary>
        private static readonly StockCategory AllCategories =
            new StockCategory { Id = 0, Name = "Все категории" };

        private readonly ApiService _apiService;
        private bool _showInactive;
        private bool _isLoading;
        /// <summary>
        /// Set once the category step is over, whether it failed or not; the filter setters check
        /// it before loading.
        /// </summary>
        private bool _initialized;

        private System.Collections.ObjectModel.ObservableCollection<StockItem> _items = new();
        private StockCategory _selectedCategory = AllCategories;
        private string _searchText = "";
        private string _statusText = "";

        public System.Collections.ObjectModel.ObservableCollection<StockCategory> Categories { get; } =
            new System.Collections.ObjectModel.ObservableCollection<StockCategory> { AllCategories };

        public StockViewModel(ApiService apiService)
        {
            _apiService = apiService;
            RefreshCommand = new RelayCommand(async _ => await LoadItemsAsync());
            // The create command is enabled only while AccessControl allows "stock.edit".
            CreateItemCommand = new RelayCommand(_ => CreateItem(), _ => AccessControl.Instance.Can("stock.edit"));
            EditItemCommand = new RelayCommand<StockItem>(item => EditItem(item));

            // Not awaited; InitializeAsync reports its own errors.
            _ = InitializeAsync();
        }

        public System.Collections.ObjectModel.ObservableCollection<StockItem> Items
        {
            get => _items;
            set => SetProperty(ref _items, value);
        }

        public StockCategory SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                // A null selection falls back to AllCategories, so SelectedCategory is never null
                // after a set.
                if (SetProperty(ref _selectedCategory, value ?? AllCategories) && _initialized)
                    _ = LoadItemsAsync();
            }
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                // Each changed value starts a load, so typing several characters can send
                // overlapping requests; the latest-load check keeps only the last reply.
                if (SetProperty(ref _searchText, value) && _initialized)
                    _ = LoadItemsAsync();
            }
        }

        public bool ShowInactive
        {
            get => _showInactive;
            set
            {
                if (SetProperty(ref _showInactive, value) && _initialized)
                    _ = LoadItemsAsync();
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
        public ICommand CreateItemCommand { get; }
        public ICommand EditItemCommand { get; }

        private async Task InitializeAsync()
        {
            try
            {
                // On failure only AllCategories stays in the list, and the items still load with
                // no category filter.
                foreach (var cat in await _apiService.GetStockCategoriesAsync(false))
                    Categories.Add(cat);
            }
            catch (Exception ex)
            {
                await DialogService.ShowErrorAsync(DialogService.MainIdentifier,
                    "Ошибка загрузки категорий склада:\n" + ex.Message, "Ошибка");
            }

            _initialized = true;
            await LoadItemsAsync();
        }

        private async Task LoadItemsAsync()
        {
            var load = StartLoad();
            try
            {
                IsLoading = true;
                StatusText = "⏳ Загрузка номенклатуры...";
                // Id 0 becomes null so the API is asked for every category.
                int? categoryId = SelectedCategory.Id == 0 ? null : SelectedCategory.Id;
                var data = await _apiService.GetStockItemsAsync(SearchText, categoryId, ShowInactive);
                if (!IsLatestLoad(load)) return;
                // The same collection is refilled rather than replaced, so the view's binding
                // keeps working. Of loads that overlap, only the latest fills it.
                Items.Clear();
                foreach (var item in data) Items.Add(item);
                StatusText = $"✅ Позиций: {Items.Count}";
            }
            catch (Exception ex)
            {
                StatusText = "";
                await DialogService.ShowErrorAsync(DialogService.MainIdentifier, "Ошибка загрузки номенклатуры:\n" + ex.Message, "Ошибка");
            }
            finally
            {
                // Only the latest load clears the flag, so an older one finishing first does not
                // hide the indicator of a newer one still running.
                if (IsLatestLoad(load)) IsLoading = false;
            }
        }

        private void CreateItem()
        {
            // Opened with no item for creation. The window gets only the real categories and the
            // application's first window as owner.
            var window = new StockItemEditWindow(_apiService, null,
                Categories.Where(c => c.Id != 0))
            { Owner = Application.Current.Windows[0] };
            if (window.ShowDialog() == true) _ = LoadItemsAsync();
        }

        private void EditItem(StockItem? item)
        {
            // A null item, as from an empty selection, opens nothing; otherwise the same window
            // opens with the chosen item.
            if (item == null) return;
            var window = new StockItemEditWindow(_apiService, item,
                Categories.Where(c => c.Id != 0))
            { Owner = Application.Current.Windows[0] };
            if (window.ShowDialog() == true) _ = LoadItemsAsync();
        }
    }
}
