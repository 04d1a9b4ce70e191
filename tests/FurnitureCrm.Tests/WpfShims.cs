// Stand-ins for the few WPF members that the desktop's linked view models touch, so that the tests
// run them on Linux: the command requery, the save dialog of a report export, MetricCard's brushes,
// and the message dialogs and edit windows of the list screens, which the tests never open.

using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;

namespace System.Windows.Input
{
    public static class CommandManager
    {
        public static event EventHandler? RequerySuggested;

        public static void InvalidateRequerySuggested() => RequerySuggested?.Invoke(null, EventArgs.Empty);
    }
}

namespace Microsoft.Win32
{
    /// <summary>The user accepts the offered file name in the temp folder.</summary>
    public class SaveFileDialog
    {
        public string Title { get; set; } = "";
        public string Filter { get; set; } = "";
        public string FileName { get; set; } = "";
        public string DefaultExt { get; set; } = "";

        public bool? ShowDialog()
        {
            FileName = Path.Combine(Path.GetTempPath(), FileName);
            return true;
        }
    }
}

namespace System.Windows.Media
{
    public class Brush
    {
        public void Freeze() { }
    }

    public class SolidColorBrush : Brush { }

    public class BrushConverter
    {
        public object ConvertFromString(string value) => new SolidColorBrush();
    }
}

namespace System.Windows
{
    public class Window
    {
        public Window? Owner { get; set; }

        public bool? ShowDialog() => false;
    }

    public class Application
    {
        public static Application Current { get; } = new();

        public List<Window> Windows { get; } = new();
    }
}

namespace FurnitureCrm.Desktop.Services
{
    /// <summary>The dialogs answer at once: an error is passed over, a question is answered no.</summary>
    public static class DialogService
    {
        public const string MainIdentifier = "MainDialog";

        public static Task ShowErrorAsync(string identifier, string message, string title = "Ошибка") => Task.CompletedTask;

        public static Task<bool> ShowConfirmAsync(string identifier, string message, string title = "Подтверждение") =>
            Task.FromResult(false);
    }
}

#pragma warning disable CS9113 // the windows take the arguments of the desktop's own and use none
namespace FurnitureCrm.Desktop.Views
{
    public class ClientEditWindow(ApiService apiService, Client? existingClient, string currentUserRole) : System.Windows.Window;

    public class FinanceEntryWindow(ApiService apiService, ViewModels.FinanceEntryMode mode) : System.Windows.Window;

    public class OrderEditWindow(ApiService apiService, Order? existingOrder, string currentUserRole) : System.Windows.Window;

    public class StockItemEditWindow(ApiService apiService, StockItem? existingItem, IEnumerable<StockCategory> categories)
        : System.Windows.Window;
}
