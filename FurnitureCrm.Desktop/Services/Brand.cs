/*
 * Holds the company name and tagline shown in the UI as one shared instance bound from XAML,
 * starting from built-in defaults. RefreshAsync fetches the public company profile and passes it
 * to Apply, which trims the values and notifies bindings only when something actually changed.
 */
using System.Windows;
using System.Windows.Data;
using FurnitureCrm.Core.Services;

namespace FurnitureCrm.Desktop.Services;

/// <summary>
/// Название компании-владельца: тянется с сервера,
/// потребители — {Binding Name/Tagline/LoginTitle, Source={x:Static svc:Brand.Instance}}.
/// При ошибке/пустом ответе остаётся fallback.
/// </summary>
public sealed class Brand : System.ComponentModel.INotifyPropertyChanged
{
    public static Brand Instance { get; } = new();
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private string _name = "Ralnetor Мебель";
    private string _tagline = "Мебельная мастерская";

    public string Name => _name;
    public string Tagline => _tagline;
    public string LoginTitle => _name + " - Вход";

    public void Apply(string? name, string? tagline)
    {
        // A blank name falls back to the default name, but a missing tagline becomes empty rather
        // than the default tagline.
        var n = string.IsNullOrWhiteSpace(name) ? "Ralnetor Мебель" : name.Trim();
        var t = tagline?.Trim() ?? "";
        if (n == _name && t == _tagline) return;
        _name = n;
        _tagline = t;
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(string.Empty));
    }

    /// <summary>Загрузка публичного бренда с таймаутом 4 с (при сбое бренд не меняется).</summary>
    public async Task RefreshAsync(ApiService api)
    {
        try
        {
            var load = api.GetPublicCompanyAsync();
            // If the 4-second delay finishes first, the method returns and the current brand
            // stays; the pending request keeps running and its result is ignored.
            if (await Task.WhenAny(load, Task.Delay(System.TimeSpan.FromSeconds(4))) != load) return;
            var c = await load;
            if (c != null) Apply(c.CompanyName, c.Tagline);
        }
        catch
        {
        }
    }
}
