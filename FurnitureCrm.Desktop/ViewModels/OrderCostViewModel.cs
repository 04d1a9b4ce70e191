/*
 * Fetches one order's cost breakdown from the "order-cost/{id}" insight endpoint and turns the
 * JSON into display strings, a margin colour and three line collections for binding. The
 * constructor only stores the service and order id, so every text keeps its placeholder until
 * LoadAsync runs. Each LoadAsync call overwrites all properties and clears each collection before
 * refilling it, so repeated loads don't duplicate lines. Any exception during fetching or parsing
 * becomes the Status text, and values assigned before the failure stay on screen.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Media;
using FurnitureCrm.Desktop.Services;
using FurnitureCrm.Core.Services;

namespace FurnitureCrm.Desktop.ViewModels;

/// <summary>Экономика заказа: выручка, себестоимость
/// по статьям (материалы / работы / прочее) и маржа.</summary>
public class OrderCostViewModel : ViewModelBase
{
    private readonly ApiService _apiService;
    private readonly int _orderId;

    /// <summary>
    /// Freezing makes the brush immutable, so the shared static instances can be used from any
    /// thread without change tracking.
    /// </summary>
    private static Brush Frozen(string hex)
    {
        var c = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        c.Freeze();
        return c;
    }
    private static readonly Brush Good = Frozen("#28A745");
    private static readonly Brush Bad = Frozen("#DC3545");
    private static readonly Brush Neutral = Frozen("#2C3E50");

    public OrderCostViewModel(ApiService apiService, int orderId)
    {
        _apiService = apiService;
        _orderId = orderId;
    }

    public ObservableCollection<string> MaterialLines { get; } = new();
    public ObservableCollection<string> WorkLines { get; } = new();
    public ObservableCollection<string> OtherLines { get; } = new();

    /// <summary>
    /// Dash placeholders stay visible until a load gets past the matching assignment.
    /// </summary>
    private string _priceText = "—";
    public string PriceText { get => _priceText; private set => SetProperty(ref _priceText, value); }
    private string _materialsText = "—";
    public string MaterialsText { get => _materialsText; private set => SetProperty(ref _materialsText, value); }
    private string _worksText = "—";
    public string WorksText { get => _worksText; private set => SetProperty(ref _worksText, value); }
    private string _otherText = "—";
    public string OtherText { get => _otherText; private set => SetProperty(ref _otherText, value); }
    private string _costText = "—";
    public string CostText { get => _costText; private set => SetProperty(ref _costText, value); }
    private string _marginText = "—";
    public string MarginText { get => _marginText; private set => SetProperty(ref _marginText, value); }
    private string _marginPctText = "";
    public string MarginPctText { get => _marginPctText; private set => SetProperty(ref _marginPctText, value); }
    private Brush _marginBrush = Neutral;
    public Brush MarginBrush { get => _marginBrush; private set => SetProperty(ref _marginBrush, value); }
    private string _warning = "";
    public string Warning { get => _warning; private set => SetProperty(ref _warning, value); }
    private string _pending = "";
    public string Pending { get => _pending; private set => SetProperty(ref _pending, value); }
    private string _status = "";
    public string Status { get => _status; private set => SetProperty(ref _status, value); }

    /// <summary>
    /// "N0" rounds to whole rubles with culture grouping. If the culture groups with a non-breaking
    /// space, it becomes a plain space, e.g. 1234567.8 gives "1 234 568 ₽".
    /// </summary>
    private static string Rub(double v) =>
        v.ToString("N0", CultureInfo.CurrentCulture).Replace('\u00A0', ' ') + " ₽";
    /// <summary>
    /// Shows at most two decimals and drops trailing zeros: 3.0 gives "3", 1.234 gives "1.23", 2.5
    /// keeps its culture's decimal separator.
    /// </summary>
    private static string Num(double v) => v.ToString("0.##", CultureInfo.CurrentCulture);

    public async Task LoadAsync()
    {
        Status = "⏳ Загрузка...";
        try
        {
            var o = await _apiService.GetInsightAsync($"order-cost/{_orderId}");
            // Throws if a key is missing or not a number, and the catch below turns that into
            // Status.
            double D(string key) => o.GetProperty(key).GetDouble();

            var price = D("price");
            var margin = D("margin");
            // A price of zero or less counts as unset: the margin shows a dash and stays neutral.
            // Otherwise a negative margin is red, and zero or more is green.
            PriceText = price > 0 ? Rub(price) : "не указана";
            MaterialsText = Rub(D("materials"));
            WorksText = Rub(D("works"));
            OtherText = Rub(D("other"));
            CostText = Rub(D("cost"));
            MarginText = price > 0 ? Rub(margin) : "—";
            // A non-number margin_pct, such as null, gives an empty string instead of throwing;
            // 23.46 shows as "23.5% от цены".
            MarginPctText = o.GetProperty("margin_pct").ValueKind == System.Text.Json.JsonValueKind.Number
                ? o.GetProperty("margin_pct").GetDouble().ToString("0.#", CultureInfo.CurrentCulture) + "% от цены" : "";
            MarginBrush = price <= 0 ? Neutral : (margin < 0 ? Bad : Good);
            // The warning text appears only when has_materials_data is false.
            Warning = o.GetProperty("has_materials_data").GetBoolean() ? "" :
                "Материалы не учтены: по заказу нет данных склада (расхода и потребности), поэтому маржа завышена.";
            var pending = D("materials_pending");
            // The pending note appears only for a positive amount.
            Pending = pending > 0
                ? "Ещё не выдано в работу материалов на " + Rub(pending) + " — в себестоимость они войдут после выдачи."
                : "";

            MaterialLines.Clear();
            foreach (var x in o.GetProperty("materials_lines").EnumerateArray())
            {
                // The waste suffix is added only for waste above zero, giving "name — used unit +
                // отходы waste: cost".
                var waste = x.GetProperty("waste_quantity").GetDouble();
                MaterialLines.Add($"{x.GetProperty("item_name").GetString()} — {Num(x.GetProperty("used_quantity").GetDouble())} {x.GetProperty("unit").GetString()}"
                    + (waste > 0 ? $" + отходы {Num(waste)}" : "") + ": " + Rub(x.GetProperty("cost").GetDouble()));
            }

            // Known status codes map to Russian labels, and GetValueOrDefault falls back to the
            // raw code so unknown statuses still print.
            var statusText = new Dictionary<string, string>
            {
                ["pending"] = "ожидает", ["in_progress"] = "в работе", ["completed"] = "выполнено",
                ["blocked"] = "блок", ["issue"] = "проблема",
            };
            WorkLines.Clear();
            foreach (var w in o.GetProperty("works_lines").EnumerateArray())
            {
                var dept = w.GetProperty("department").GetString() ?? "";
                var statusCode = w.GetProperty("status").GetString() ?? "";
                // assigned_name and cost are optional: a missing or non-string name shows "не
                // назначен", and a missing or non-number cost counts as 0 ₽. department, title and
                // status must still be present.
                var assigned = w.TryGetProperty("assigned_name", out var an) && an.ValueKind == System.Text.Json.JsonValueKind.String
                    ? an.GetString() : "не назначен";
                var cost = w.TryGetProperty("cost", out var wc) && wc.ValueKind == System.Text.Json.JsonValueKind.Number ? wc.GetDouble() : 0;
                WorkLines.Add($"{DepartmentCatalog.Instance.NameOf(dept)} · {w.GetProperty("title").GetString()} · {assigned} "
                    + $"({statusText.GetValueOrDefault(statusCode, statusCode)}): {Rub(cost)}");
            }

            OtherLines.Clear();
            foreach (var x in o.GetProperty("other_lines").EnumerateArray())
                OtherLines.Add(x.GetProperty("description").GetString() + ": " + Rub(x.GetProperty("amount").GetDouble()));
            // Status is cleared only after every section is filled, so a non-empty Status after
            // the call means the load failed.
            Status = "";
        }
        catch (Exception ex) { Status = ex.Message; }
    }
}
