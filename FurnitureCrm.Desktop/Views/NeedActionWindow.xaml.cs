/*
 * Shows a dialog for handling one stock need in a given mode, and the view model decides when it
 * ends. Saved stores the result and closes with a true dialog result, and Cancelled closes with
 * false. A new-item button loads stock categories, opens the item editor owned by this window, and
 * passes a saved item to the view model through AddCreatedItem.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.ViewModels;

namespace FurnitureCrm.Desktop.Views;

/// <summary>
/// Обработка запроса со склада.
/// </summary>
public partial class NeedActionWindow : Window
{
    /// <summary>
    /// Kept so the click handler can load categories and open the item editor after construction.
    /// </summary>
    private readonly ApiService _apiService;
    private readonly NeedActionViewModel _viewModel;

    public StockNeed? Result { get; private set; }

    public NeedActionWindow(
        ApiService apiService,
        StockNeed need,
        NeedActionMode mode,
        IEnumerable<ProductionTask> orderTasks,
        IReadOnlyList<StockItem> catalog)
    {
        InitializeComponent();
        _apiService = apiService;

        var vm = new NeedActionViewModel(apiService, need, mode, orderTasks, catalog);
        _viewModel = vm;
        DataContext = vm;

        vm.Saved += (_, result) =>
        {
            Result = result;
            DialogResult = true;
            Close();
        };
        vm.Cancelled += (_, _) =>
        {
            DialogResult = false;
            Close();
        };
    }

    /// <summary>
    /// Declared async void because it is a WPF event handler. Anything thrown while loading
    /// categories or running the editor is caught and shown as a warning box.
    /// </summary>
    private async void OnNewItemClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var categories = await _apiService.GetStockCategoriesAsync(false);
            var editor = new StockItemEditWindow(_apiService, null, categories) { Owner = this };
            // Only a confirmed editor with a non-null SavedItem changes the view model, so
            // cancelling leaves the choices untouched.
            if (editor.ShowDialog() == true && editor.SavedItem != null)
            {
                _viewModel.AddCreatedItem(editor.SavedItem);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Склад", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
