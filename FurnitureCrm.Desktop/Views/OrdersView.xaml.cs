/*
 * Builds the orders grid's columns in code from saved settings and writes widths and order back to
 * them. On Loaded, and again whenever the view model raises ColumnsChanged, every column is
 * rebuilt. A fixed edit-button column comes first, then one column per visible setting, with
 * Status drawn as a colored badge. SaveColumnState reads the live grid, so it must run while the
 * columns still exist. It is public so a hosting window can call it before closing. On unload the
 * handler is detached, the state is saved and the view model is disposed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Converters;
using FurnitureCrm.Desktop.ViewModels;
using MaterialDesignThemes.Wpf;

namespace FurnitureCrm.Desktop.Views;

public partial class OrdersView : UserControl
{
    /// <summary>
    /// Created and owned by this view, and disposed in the Unloaded handler.
    /// </summary>
    private readonly OrdersViewModel _viewModel;

    public OrdersView(ApiService apiService, string currentUserRole)
    {
        InitializeComponent();

        _viewModel = new OrdersViewModel(apiService, currentUserRole);
        DataContext = _viewModel;

        _viewModel.ColumnsChanged += OnColumnsChanged;
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        ApplyColumnSettings();
    }

    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        // Detaching first keeps a late ColumnsChanged from rebuilding the grid of an unloaded
        // view.
        _viewModel.ColumnsChanged -= OnColumnsChanged;
        // Runs before Dispose, while the grid still holds the live widths.
        SaveColumnState();
        _viewModel.Dispose();
    }

    public void SaveColumnState()
    {
        // Columns are taken in on-screen order (DisplayIndex), so a drag-reorder is saved too. The
        // edit column has no SortMemberPath and is filtered out here.
        var liveColumns = OrdersDataGrid.Columns
            .OrderBy(c => c.DisplayIndex)
            .Select(c => new { c.SortMemberPath, c.ActualWidth })
            .Where(c => !string.IsNullOrEmpty(c.SortMemberPath))
            .ToList();

        // Without this check, an empty grid would overwrite the settings with only the hidden
        // columns.
        if (liveColumns.Count == 0)
            return;

        var settings = SettingsService.Load();
        // ToDictionary throws if two settings share a PropertyName, so names must be unique.
        var byProperty = settings.OrdersTable.Columns.ToDictionary(c => c.PropertyName);

        var saved = new List<ColumnSetting>();
        foreach (var lc in liveColumns)
        {
            // A live column with no matching setting is dropped. Example: settings Number, Status
            // and hidden Client, with the grid showing Status before Number, are saved as Status,
            // Number, Client.
            if (byProperty.TryGetValue(lc.SortMemberPath!, out var column))
            {
                // Updates the loaded setting object in place, so the new width goes into the same
                // instance written below.
                column.Width = lc.ActualWidth;
                saved.Add(column);
            }
        }
        // Скрытых колонок в таблице нет — дописываем их как есть,
        // чтобы настройки не терялись.
        saved.AddRange(settings.OrdersTable.Columns.Where(c => !c.IsVisible));

        // A visible setting that has no column in the grid is not carried into the new list.
        settings.OrdersTable.Columns = saved;
        SettingsService.Save(settings, true);
    }

    private void OnColumnsChanged(object? sender, System.EventArgs e)
    {
        ApplyColumnSettings();
    }

    private void ApplyColumnSettings()
    {
        // Settings are re-read through SettingsService on every rebuild, so the grid reflects the
        // latest save.
        var columns = SettingsService.Load().OrdersTable.Columns;

        // Clearing drops any widths or reordering that have not been saved yet.
        OrdersDataGrid.Columns.Clear();

        // Иконка-карандаш для перехода в редактирование
        var iconFactory = new FrameworkElementFactory(typeof(PackIcon));
        iconFactory.SetValue(PackIcon.KindProperty, PackIconKind.Pencil);
        iconFactory.SetValue(FrameworkElement.WidthProperty, 16.0);
        iconFactory.SetValue(FrameworkElement.HeightProperty, 16.0);
        iconFactory.SetValue(Control.ForegroundProperty,
            new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x2C, 0x3E, 0x50)));

        var buttonFactory = new FrameworkElementFactory(typeof(Button));
        buttonFactory.AppendChild(iconFactory);
        // A cell's DataContext is its order row, so the command is looked up on the DataContext of
        // the nearest DataGrid ancestor, the orders view model.
        buttonFactory.SetValue(Button.CommandProperty,
            new Binding("DataContext.EditOrderCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGrid), 1)
            });
        // An empty Binding passes the row object itself as the command parameter.
        buttonFactory.SetValue(Button.CommandParameterProperty, new Binding());
        buttonFactory.SetValue(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        buttonFactory.SetValue(Control.BorderThicknessProperty, new Thickness(0));
        buttonFactory.SetValue(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand);
        buttonFactory.SetValue(Control.PaddingProperty, new Thickness(5));

        // Fixed at 60 pixels, with no header and no SortMemberPath, which is why SaveColumnState
        // skips it.
        var editColumn = new DataGridTemplateColumn
        {
            Header = "",
            Width = new DataGridLength(60),
            CellTemplate = new DataTemplate { VisualTree = buttonFactory }
        };
        OrdersDataGrid.Columns.Add(editColumn);

        // One instance of each converter is shared by every status cell.
        var statusColorConverter = new StatusToColorConverter();
        var statusTextConverter = new StatusToTextConverter();

        // Hidden settings get no column, and the order of the settings list sets the column order
        // after the edit column.
        foreach (var colSetting in columns.Where(c => c.IsVisible))
        {
            // Status is drawn as a rounded badge whose background and text come from the
            // converters. SortMemberPath keeps sorting and SaveColumnState matching on the raw
            // Status property.
            if (colSetting.PropertyName == "Status")
            {
                var templateColumn = new DataGridTemplateColumn
                {
                    Header = colSetting.Header,
                    Width = new DataGridLength(colSetting.Width),
                    SortMemberPath = colSetting.PropertyName
                };

                var borderFactory = new FrameworkElementFactory(typeof(Border));
                borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
                borderFactory.SetValue(Border.PaddingProperty, new Thickness(8, 3, 8, 3));
                borderFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(2));
                borderFactory.SetBinding(Border.BackgroundProperty,
                    new Binding("Status") { Converter = statusColorConverter });

                var textBlockFactory = new FrameworkElementFactory(typeof(TextBlock));
                textBlockFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                textBlockFactory.SetValue(TextBlock.ForegroundProperty, System.Windows.Media.Brushes.White);
                textBlockFactory.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
                textBlockFactory.SetBinding(TextBlock.TextProperty,
                    new Binding("Status") { Converter = statusTextConverter });
                borderFactory.AppendChild(textBlockFactory);

                templateColumn.CellTemplate = new DataTemplate { VisualTree = borderFactory };
                OrdersDataGrid.Columns.Add(templateColumn);
            }
            else
            {
                // Every other column binds to the property its setting names. A name missing from
                // the row type shows an empty cell, because WPF binding errors do not throw.
                var column = new DataGridTextColumn
                {
                    Header = colSetting.Header,
                    Binding = new Binding(colSetting.PropertyName),
                    Width = new DataGridLength(colSetting.Width),
                    SortMemberPath = colSetting.PropertyName
                };
                OrdersDataGrid.Columns.Add(column);
            }
        }
    }
}
