/*
 * Hosts a StockMovementViewModel for one lot and movement type; Saved closes it with DialogResult
 * true and Cancelled with false, which needs the window shown through ShowDialog.
 */
using System.Windows;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.ViewModels;

namespace FurnitureCrm.Desktop.Views;

public partial class StockMovementWindow : Window
{
    public StockMovementWindow(ApiService apiService, StockLot lot, string movementType)
    {
        InitializeComponent();
        var vm = new StockMovementViewModel(apiService, lot, movementType);
        DataContext = vm;

        vm.Saved += (_, _) =>
        {
            DialogResult = true;
            Close();
        };
        vm.Cancelled += (_, _) =>
        {
            DialogResult = false;
            Close();
        };
    }
}
