using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using FurnitureCrm.Desktop.ViewModels;

namespace FurnitureCrm.Desktop.Views;

/// <summary>
/// Reusable report table: the columns are built at runtime from
/// <see cref="ReportColumn"/> descriptors, and each row is a ReportRow reached
/// through an indexer binding — so any report can size their own columns with
/// no per-report grid definition.
/// </summary>
public partial class ReportGrid : UserControl
{
    /// <summary>
    /// A new Columns value rebuilds every column. Changing the same list in place does not, because
    /// the callback only runs when the property value itself is replaced.
    /// </summary>
    public static readonly DependencyProperty ColumnsProperty = DependencyProperty.Register(
        nameof(Columns), typeof(IReadOnlyList<ReportColumn>), typeof(ReportGrid),
        new PropertyMetadata(null, (d, _) => ((ReportGrid)d).BuildColumns()));

    /// <summary>
    /// The value is handed straight to the inner DataGrid.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
        nameof(ItemsSource), typeof(IEnumerable), typeof(ReportGrid),
        new PropertyMetadata(null, (d, e) => ((ReportGrid)d).Grid.ItemsSource = e.NewValue as IEnumerable));

    public ReportGrid()
    {
        InitializeComponent();
    }

    public IReadOnlyList<ReportColumn>? Columns
    {
        get => (IReadOnlyList<ReportColumn>?)GetValue(ColumnsProperty);
        set => SetValue(ColumnsProperty, value);
    }

    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    private void BuildColumns()
    {
        // Clearing first means a reassigned Columns list never stacks on the old columns. A null
        // list leaves the grid with no columns.
        Grid.Columns.Clear();
        if (Columns == null)
        {
            return;
        }

        foreach (var c in Columns)
        {
            // Indexer binding — Binding.Path = "[key]"; member names can't
            // contain a bracket, so this key space is collision-free.
            var binding = new Binding($"[{c.Key}]")
            {
                Mode = BindingMode.OneWay,
                ConverterCulture = CultureInfo.CurrentCulture
            };
            // Format is a .NET format string applied with the current culture, e.g. "N2" shows
            // 1234.5 as "1 234,50" under ru-RU.
            if (!string.IsNullOrEmpty(c.Format))
            {
                binding.StringFormat = c.Format;
            }

            var column = new DataGridTextColumn
            {
                Header = c.Header,
                Binding = binding,
                SortMemberPath = $"[{c.Key}]",
                Width = c.Star
                    ? new DataGridLength(1, DataGridLengthUnitType.Star)
                    : DataGridLength.Auto,
                MinWidth = c.Star ? 160 : 70
            };

            if (c.Right)
            {
                // Right-aligned cells stay clear of the scrollbar edge.
                var style = new Style(typeof(TextBlock));
                style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
                // Stretch makes the TextBlock span the whole cell, so that right text alignment
                // lines values up at the cell's right edge.
                style.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
                style.Setters.Add(new Setter(MarginProperty, new Thickness(0, 0, 8, 0)));
                column.ElementStyle = style;
            }

            Grid.Columns.Add(column);
        }
    }
}
