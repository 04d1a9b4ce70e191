using System.Windows;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.ViewModels;

namespace FurnitureCrm.Desktop.Views;

/// <summary>
/// Карточка партии.
/// </summary>
public partial class LotDetailWindow : Window
{
    private readonly LotDetailViewModel _viewModel;

    public LotDetailWindow(ApiService apiService, StockLotDetail lot)
    {
        InitializeComponent();
        // The window itself owns the movement dialogs and message boxes the view model opens.
        _viewModel = new LotDetailViewModel(apiService, lot, () => this);
        DataContext = _viewModel;

        _viewModel.CloseRequested += (_, _) => Close();
    }

    /// <summary>
    /// True once a movement was recorded on the lot, so the caller reloads its list.
    /// </summary>
    public bool Changed => _viewModel.Changed;
}
