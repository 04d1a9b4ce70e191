/*
 * Builds a StockItemEditViewModel from the API service, the optional existing item and the
 * category list, then turns its Saved and Cancelled events into the dialog result.
 */
using System.Collections.Generic;
using System.Windows;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.ViewModels;

namespace FurnitureCrm.Desktop.Views;

/// <summary>
/// Создание и редактирование товара.
/// </summary>
public partial class StockItemEditWindow : Window
{
    /// <summary>
    /// Set only in OnSaved, so it stays null after a cancel; callers read it once ShowDialog
    /// returns true.
    /// </summary>
    public StockItem? SavedItem { get; private set; }

    public StockItemEditWindow(
        ApiService apiService,
        StockItem? existingItem,
        IEnumerable<StockCategory> categories)
    {
        InitializeComponent();
        var vm = new StockItemEditViewModel(apiService, existingItem, categories);
        DataContext = vm;

        vm.Saved += OnSaved;
        vm.Cancelled += OnCancelled;
    }

    private void OnSaved(object? sender, StockItem item)
    {
        SavedItem = item;
        DialogResult = true;
        Close();
    }

    private void OnCancelled(object? sender, System.EventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
