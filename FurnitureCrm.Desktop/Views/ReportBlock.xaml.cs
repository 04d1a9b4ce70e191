/*
 * Defines a report section control whose Title is a dependency property, so markup can bind or
 * style it. Title defaults to an empty string.
 */
using System.Windows;
using System.Windows.Controls;

namespace FurnitureCrm.Desktop.Views;

public partial class ReportBlock : UserControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(ReportBlock), new PropertyMetadata(""));

    public ReportBlock()
    {
        InitializeComponent();
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }
}
