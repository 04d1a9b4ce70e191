// Stand-in for MaterialDesignThemes' PackIconKind: only the values the desktop uses.
namespace MaterialDesignThemes.Wpf;

public enum PackIconKind
{
    AlertCircle,
    HelpCircleOutline,
    Pencil
}
