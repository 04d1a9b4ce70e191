using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace FurnitureCrm.Desktop.Services;

/// <summary>
/// Модель контента диалога DialogHost: иконка, цвет, заголовок и текст.
/// </summary>
public class MessageDialogModel
{
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public PackIconKind Icon { get; set; }
    /// <summary>
    /// Black is the default when the caller sets no icon colour.
    /// </summary>
    public Brush IconColor { get; set; } = Brushes.Black;
    /// <summary>true — диалог с кнопками «Да»/«Нет», false — с кнопкой «ОК».</summary>
    public bool IsConfirm { get; set; }
    /// <summary>
    /// Used only as the confirm label; DialogService sets it to "Да" for confirmations.
    /// </summary>
    public string ConfirmText { get; set; } = "ОК";
}
