using MaterialDesignThemes.Wpf;
using FurnitureCrm.Desktop.Controls;

namespace FurnitureCrm.Desktop.Services;

/// <summary>
/// Заменяет MessageBox.Show: диалоги через
/// MaterialDesignThemes.DialogHost в фирменном стиле, с иконкой и цветом.
/// </summary>
public static class DialogService
{
    /// <summary>Идентификатор DialogHost главного окна.</summary>
    public const string MainIdentifier = "MainDialog";
    /// <summary>Идентификатор DialogHost окна обновления.</summary>
    public const string UpdateIdentifier = "UpdateDialog";

    /// <summary>
    /// Brushes are shared across all dialogs and never changed after creation.
    /// </summary>
    private static readonly System.Windows.Media.Brush ErrorColor =
        new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0xDC, 0x35, 0x45));
    private static readonly System.Windows.Media.Brush QuestionColor =
        new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0x2C, 0x3E, 0x50));

    /// <summary>Информационное/ошибочное сообщение с одной кнопкой «ОК».</summary>
    public static async Task ShowErrorAsync(string identifier, string message,
        string title = "Ошибка")
    {
        // A lapsed session has already shown its own message on the same host.
        if (DialogHost.IsDialogOpen(identifier)) return;
        var content = new MessageDialogContent
        {
            DataContext = new MessageDialogModel
            {
                Title = title,
                Message = message,
                IsConfirm = false,
                Icon = PackIconKind.AlertCircle,
                IconColor = ErrorColor,
                ConfirmText = "ОК"
            }
        };
        // The identifier must match a DialogHost present in the visual tree, otherwise
        // DialogHost.Show fails.
        await DialogHost.Show(content, identifier);
    }

    /// <summary>Подтверждение действия «Да/Нет»; возвращает true, если нажата «Да».</summary>
    public static async Task<bool> ShowConfirmAsync(string identifier, string message,
        string title = "Подтверждение")
    {
        var content = new MessageDialogContent
        {
            DataContext = new MessageDialogModel
            {
                Title = title,
                Message = message,
                IsConfirm = true,
                Icon = PackIconKind.HelpCircleOutline,
                IconColor = QuestionColor,
                ConfirmText = "Да"
            }
        };
        var result = await DialogHost.Show(content, identifier);
        // Closing without a bool result, such as dismissing the dialog, counts as "No".
        return result is bool b && b;
    }
}
