using System.Windows.Controls;

namespace FurnitureCrm.Desktop.Controls;

/// <summary>
/// Содержимое диалога DialogService (DataContext — MessageDialogModel): иконка, заголовок,
/// текст; «Да»/«ОК» закрывает DialogHost с true, «Нет» — с false.
/// </summary>
public partial class MessageDialogContent : UserControl
{
    public MessageDialogContent()
    {
        InitializeComponent();
    }
}
