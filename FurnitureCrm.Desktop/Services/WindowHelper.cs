using System.Windows;

namespace FurnitureCrm.Desktop.Services;

/// <summary>Главное окно программы — владелец для модальных окон и MessageBox.</summary>
public static class WindowHelper
{
    /// <summary>
    /// Открытое главное окно; до входа (и между выходом и новым входом) — Application.MainWindow.
    /// </summary>
    public static Window? MainWindow =>
        Application.Current?.Windows.OfType<Views.MainWindow>().FirstOrDefault()
        ?? Application.Current?.MainWindow;
}
