/*
 * Hosts the stock section's view model, passes the selection changes of the section and report tab
 * controls on to it, and lets Enter in an inventory count box jump to the next row's box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Services;
using FurnitureCrm.Desktop.ViewModels;

namespace FurnitureCrm.Desktop.Views;

public partial class StockView : UserControl
{
    private readonly StockSectionViewModel _viewModel;

    public StockView(ApiService apiService, bool isAdmin)
    {
        InitializeComponent();
        _viewModel = new StockSectionViewModel(apiService, isAdmin);
        DataContext = _viewModel;
    }

    private void OnTabChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested selectors such as ReportTabs or a DataGrid
        // inside a tab, so only events raised by SectionTabs itself pass; the current report index
        // goes along too.
        if (!ReferenceEquals(e.OriginalSource, SectionTabs)) return;
        _viewModel.OnTabSelected(SectionTabs.SelectedIndex, ReportTabs.SelectedIndex);
    }

    private void OnReportTabChanged(object sender, SelectionChangedEventArgs e)
    {
        // Same filter: selection changes bubbling from controls inside the report tabs are
        // ignored.
        if (!ReferenceEquals(e.OriginalSource, ReportTabs)) return;
        _viewModel.Reports.OnReportSelected(ReportTabs.SelectedIndex);
    }

    /// <summary>
    /// После ввода факта Enter переносит ввод к строке ниже — повтор за повтором
    /// без тянущихся рук к мыши. На последнем товаре фокус переходит к списку.
    /// </summary>
    private void OnCountKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox currentBox) return;
        e.Handled = true;

        // ContainerFromElement walks up from the box to its DataGridRow; the next container is
        // null on the last row or when virtualization has not generated it.
        var currentRow = ItemsControl.ContainerFromElement(InventoryLines, currentBox) as DataGridRow;
        var nextRow = currentRow == null
            ? null
            : InventoryLines.ItemContainerGenerator.ContainerFromIndex(currentRow.GetIndex() + 1)
                as DataGridRow;
        var nextBox = nextRow == null ? null : FindCountBox(nextRow);
        if (nextBox != null)
        {
            InventoryLines.ScrollIntoView(nextRow!.Item);
            nextBox.Focus();
            nextBox.SelectAll();
        }
        else
        {
            // With no next box, e.g. after the last row, focus leaves the edit box and goes to the
            // grid.
            Keyboard.ClearFocus();
            InventoryLines.Focus();
        }
    }

    /// <summary>
    /// Depth-first search that returns the first TextBox in the row's visual tree, taken as the
    /// count box.
    /// </summary>
    private static TextBox? FindCountBox(DependencyObject parent)
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is TextBox tb) return tb;
            var deeper = FindCountBox(child);
            if (deeper != null) return deeper;
        }
        return null;
    }
}
