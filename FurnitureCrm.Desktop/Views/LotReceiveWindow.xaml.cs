/*
 * Hosts a lot-receiving dialog whose view model decides the outcome. Saved stores the returned lot
 * in SavedLot and closes with a true dialog result, and Cancelled closes with false.
 */
using System.Collections.Generic;
using System.Windows;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.ViewModels;

namespace FurnitureCrm.Desktop.Views;

public partial class LotReceiveWindow : Window
{
    /// <summary>
    /// Stays null unless the view model raised Saved before closing.
    /// </summary>
    public StockLotDetail? SavedLot { get; private set; }

    public LotReceiveWindow(ApiService apiService, IEnumerable<StockCategory> categories)
    {
        InitializeComponent();

        var vm = new LotReceiveViewModel(apiService, categories);
        DataContext = vm;

        vm.Saved += (_, lot) =>
        {
            SavedLot = lot;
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
