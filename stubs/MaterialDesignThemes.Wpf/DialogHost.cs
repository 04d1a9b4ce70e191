// Stand-in for MaterialDesignThemes' DialogHost: shows a dialog's content over the host's own
// content (template in Themes/Generic.xaml) and hands back the CloseDialogCommand parameter.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MaterialDesignThemes.Wpf;

public class DialogHost : ContentControl
{
    /// <summary>Closes the open dialog of the nearest host; its parameter becomes the result of Show.</summary>
    public static readonly RoutedCommand CloseDialogCommand = new(nameof(CloseDialogCommand), typeof(DialogHost));

    public static readonly DependencyProperty IdentifierProperty = DependencyProperty.Register(
        nameof(Identifier), typeof(object), typeof(DialogHost), new PropertyMetadata(null));

    private static readonly DependencyPropertyKey IsOpenPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(IsOpen), typeof(bool), typeof(DialogHost), new PropertyMetadata(false));
    public static readonly DependencyProperty IsOpenProperty = IsOpenPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey DialogContentPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(DialogContent), typeof(object), typeof(DialogHost), new PropertyMetadata(null));
    public static readonly DependencyProperty DialogContentProperty = DialogContentPropertyKey.DependencyProperty;

    /// <summary>Hosts that are in a live visual tree, looked up by Identifier.</summary>
    private static readonly List<DialogHost> LoadedHosts = new();

    private TaskCompletionSource<object?>? _pending;

    static DialogHost()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(DialogHost), new FrameworkPropertyMetadata(typeof(DialogHost)));
    }

    public DialogHost()
    {
        Loaded += (_, _) => LoadedHosts.Add(this);
        Unloaded += (_, _) => LoadedHosts.Remove(this);
        CommandBindings.Add(new CommandBinding(CloseDialogCommand,
            (_, e) => Close(e.Parameter),
            (_, e) => e.CanExecute = true));
    }

    public object? Identifier
    {
        get => GetValue(IdentifierProperty);
        set => SetValue(IdentifierProperty, value);
    }

    /// <summary>True while a dialog is shown (the template covers the content then).</summary>
    public bool IsOpen => (bool)GetValue(IsOpenProperty);

    /// <summary>The content of the open dialog.</summary>
    public object? DialogContent => GetValue(DialogContentProperty);

    /// <summary>
    /// Shows <paramref name="content"/> over the loaded host whose Identifier equals
    /// <paramref name="dialogIdentifier"/>; completes with the CloseDialogCommand parameter.
    /// </summary>
    public static Task<object?> Show(object content, object dialogIdentifier)
    {
        var host = HostOf(dialogIdentifier)
            ?? throw new InvalidOperationException($"No loaded DialogHost has the Identifier '{dialogIdentifier}'.");
        if (host.IsOpen)
            throw new InvalidOperationException("DialogHost is already open.");

        host._pending = new TaskCompletionSource<object?>();
        host.SetValue(DialogContentPropertyKey, content);
        host.SetValue(IsOpenPropertyKey, true);
        return host._pending.Task;
    }

    /// <summary>True while the host that Show would use shows a dialog.</summary>
    public static bool IsDialogOpen(object dialogIdentifier) => HostOf(dialogIdentifier)?.IsOpen == true;

    /// <summary>The loaded host with this Identifier, the latest loaded when there are several.</summary>
    private static DialogHost? HostOf(object dialogIdentifier)
        => LoadedHosts.LastOrDefault(h => Equals(h.Identifier, dialogIdentifier));

    private void Close(object? result)
    {
        var pending = _pending;
        _pending = null;
        SetValue(IsOpenPropertyKey, false);
        SetValue(DialogContentPropertyKey, null);
        pending?.TrySetResult(result);
    }
}
