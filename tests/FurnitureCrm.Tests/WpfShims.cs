// Stand-ins for the few WPF members that the desktop's linked view models touch, so that the tests
// run them on Linux: the command requery, the save dialog of a report export and MetricCard's brushes.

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
