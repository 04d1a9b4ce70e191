using System.Windows.Controls;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.ViewModels;

namespace FurnitureCrm.Desktop.Views;

public partial class AnalyticsView : UserControl
{
    private readonly AnalyticsViewModel _viewModel;

    public AnalyticsView(ApiService apiService)
    {
        InitializeComponent();
        _viewModel = new AnalyticsViewModel(apiService);
        DataContext = _viewModel;
    }

    /// <summary>
    /// The first tab loads through the TabControl's own first selection, which raises this event too.
    /// </summary>
    private void OnTabChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from the tables inside the tabs. Only the TabControl's own
        // changes count here.
        if (!ReferenceEquals(e.OriginalSource, Tabs)) return;
        _viewModel.OnTabSelected(Tabs.SelectedIndex);
    }
}
