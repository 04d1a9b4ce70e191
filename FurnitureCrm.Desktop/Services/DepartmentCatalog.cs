using System.Linq;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;

namespace FurnitureCrm.Desktop.Services;

/// <summary>
/// Кэшированный справочник цехов.
/// Источник — ApiService.GetDepartmentsAsync, фоллбэк при отсутствии данных — прежние обивка+пошив.
/// «Управление» — не цех, в список не входит и выбирается по коду "management" дополнительно.
/// </summary>
public sealed class DepartmentCatalog
{
    /// <summary>Сервисная отметка «управление» — выбирается дополнительно, не как цех.</summary>
    public const string Management = "management";
    /// <summary>«Все цеха» в фильтрах (не цех и не управление).</summary>
    public const string All = "all";

    public static DepartmentCatalog Instance { get; } = new();
    public event System.EventHandler? Changed;

    /// <summary>
    /// Starts with the two default workshops so lookups work before the first refresh.
    /// </summary>
    private List<Department> _items = Defaults();
    public IReadOnlyList<Department> Items => _items;
    /// <summary>
    /// Builds a new filtered list on every read.
    /// </summary>
    public IReadOnlyList<Department> Active => _items.Where(d => d.IsActive).ToList();

    /// <summary>Fallback до первой успешной загрузки / при пустом ответе — прежние два цеха.</summary>
    private static List<Department> Defaults() => new()
    {
        new Department { Code = "upholstery", Name = "Обивочный цех", ShortName = "Обивка", Icon = "🪑", SortOrder = 1 },
        new Department { Code = "sewing", Name = "Швейный цех", ShortName = "Пошив", Icon = "🧵", SortOrder = 2 },
    };

    /// <summary>Человеческое имя цеха по коду (ShortName если есть, иначе Name).
    /// Для management — «Управление», для all — «Все», неизвестный код — как есть.</summary>
    public string NameOf(string code)
    {
        if (string.IsNullOrEmpty(code)) return "";
        if (code == Management) return "Управление";
        if (code == All) return "Все";
        var d = _items.FirstOrDefault(x => x.Code == code);
        // A blank ShortName falls back to the full Name.
        if (d != null) return string.IsNullOrWhiteSpace(d.ShortName) ? d.Name : d.ShortName;
        // Codes missing from the list, such as removed workshops, are shown raw rather than
        // hidden.
        return code;  // fallback: legacy/неизвестный код показываем как есть
    }

    /// <summary>Коды активных цехов + сохраняемый, даже если уже деактивирован (RoleCodes-паттерн).</summary>
    public string[] WorkshopCodes(string? keep = null) =>
        _items.Where(d => d.IsActive || d.Code == keep).Select(d => d.Code).ToArray();

    /// <summary>Коды для фильтров: "all", далее все цеха справочника и опционально "management".</summary>
    public string[] FilterCodes(bool withManagement) => new[] { All }
        .Concat(_items.Select(d => d.Code))
        .Concat(withManagement ? new[] { Management } : Array.Empty<string>())
        .ToArray();

    /// <summary>Заменяет справочник отсортированным списком; пустой список — фоллбэк.</summary>
    public void Apply(IEnumerable<Department> items)
    {
        // Ties on SortOrder are broken by Code, keeping the order stable between refreshes.
        var list = items.OrderBy(d => d.SortOrder).ThenBy(d => d.Code).ToList();
        _items = list.Count > 0 ? list : Defaults();
        Changed?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>Обновляет кэш с сервера; при сбое оставляет прежнее значение (или фоллбэк).</summary>
    public async Task RefreshAsync(ApiService api)
    {
        // Inactive workshops are requested too, so NameOf can still name them; any failure keeps
        // the current list.
        try { Apply(await api.GetDepartmentsAsync(includeInactive: true)); } catch { }
    }
}
