/*
 * Hosts creating or editing an order in a dialog, with a null existing order passed to the view
 * model unchanged. The view model's Saved and Cancelled events set the dialog result and close the
 * window. The window also opens a print menu above the print button and starts loading cost data
 * when the cost tab is chosen.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.ViewModels;

namespace FurnitureCrm.Desktop.Views;

public partial class OrderEditWindow : Window
{
    public Order? SavedOrder { get; private set; }

    public OrderEditWindow(ApiService apiService, Order? existingOrder, string currentUserRole)
    {
        InitializeComponent();

        var viewModel = new OrderEditViewModel(apiService, existingOrder, currentUserRole);
        DataContext = viewModel;

        viewModel.Saved += OnSaved;
        viewModel.Cancelled += OnCancelled;
    }

    private void OnSaved(object? sender, Order order)
    {
        SavedOrder = order;
        DialogResult = true;
        Close();
    }

    private void OnCancelled(object? sender, EventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnPrintClick(object sender, RoutedEventArgs e)
    {
        // Sets DataContext explicitly so the menu's bindings reach the order view model while it
        // opens as a popup above the print button.
        PrintMenu.DataContext = DataContext;
        PrintMenu.PlacementTarget = PrintButton;
        PrintMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
        PrintMenu.IsOpen = true;
    }

    private void OnOrderTabChanged(object sender, SelectionChangedEventArgs e)
    {
        // Срабатывает только от самих вкладок, а не от вложенных списков
        if (!ReferenceEquals(e.OriginalSource, OrderTabs)) return;

        // Runs on every switch to the cost tab and starts LoadAsync without waiting for it. A null
        // Cost skips the load.
        if (CostTab.IsSelected && DataContext is OrderEditViewModel vm)
            vm.Cost?.LoadAsync();
    }
}
