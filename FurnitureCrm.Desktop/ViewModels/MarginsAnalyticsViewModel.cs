/*
 * Loads the order margin report from the insight API and turns it into rows and a totals line for
 * a ReportTable. The table is built with a callback that calls LoadAsync with the stored period.
 * Reloads started by the table or by toggling OnlyCompleted therefore reuse the last period, while
 * SetPeriod only stores a period without fetching. LoadAsync records the requested period first,
 * so it can drop a reply whose period or filter no longer matches the fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using FurnitureCrm.Core.Services;

namespace FurnitureCrm.Desktop.ViewModels;

public class MarginsAnalyticsViewModel : ViewModelBase
{
    private readonly ApiService _api;
    /// <summary>
    /// Last requested period. Null values go into the query pairs as null and are read back by the
    /// table's reload callback.
    /// </summary>
    private string? _from, _to;
    private bool _onlyCompleted;

    public MarginsAnalyticsViewModel(ApiService api)
    {
        _api = api;
        // The lambda reads the fields when it runs, not the constructor's state, so a reload uses
        // whichever period was set most recently.
        Table = new ReportTable(api, "analitika-marzha", () => LoadAsync(_from, _to));
    }

    public ReportTable Table { get; }

    public bool OnlyCompleted
    {
        get => _onlyCompleted;
        // Only a real change starts a reload. The returned task is discarded, so errors from that
        // load are not observed here.
        set { if (SetProperty(ref _onlyCompleted, value)) _ = Table.LoadAsync(); }
    }

    /// <summary>
    /// Stores the period without loading; the next reload through the table's callback picks it up.
    /// </summary>
    public void SetPeriod(string? from, string? to) { _from = from; _to = to; }

    public async Task LoadAsync(string? from, string? to)
    {
        _from = from;
        _to = to;
        // The filter is copied before the await, so the check after the request can compare what
        // was asked for with what is current.
        var onlyCompleted = _onlyCompleted;
        // When the filter is off, the only_completed pair carries null rather than "false".
        var d = await _api.GetInsightAsync("margins", new[]
        {
            new KeyValuePair<string, string?>("date_from", from),
            new KeyValuePair<string, string?>("date_to", to),
            new KeyValuePair<string, string?>("only_completed", onlyCompleted ? "true" : null),
        });
        // The reply for a period or filter that is no longer chosen is dropped.
        if (from != _from || to != _to || onlyCompleted != _onlyCompleted) return;

        var statusNames = new Dictionary<string, string>
        {
            ["new"] = "Новый", ["in_progress"] = "В работе", ["ready"] = "Готов", ["completed"] = "Завершён",
        };

        // Select is deferred, so these JSON reads run only when the row sequence is enumerated,
        // and a missing required property throws at that point.
        var rows = d.GetProperty("rows").EnumerateArray().Select(r =>
        {
            decimal price = r.GetProperty("price").GetDecimal();
            decimal marg = r.GetProperty("margin").GetDecimal();
            bool hasMat = r.GetProperty("has_materials_data").GetBoolean();
            string status = r.GetProperty("status").GetString() ?? "";
            // State is 2 for a priced order with a negative margin, 1 for a priced order without
            // materials data, and 0 otherwise. For example, price 80000 with margin -5000 gives 2.
            // Price 0 gives 0, an empty margin cell and the missing-price note.
            return new Dictionary<string, object?>
            {
                ["id"] = r.GetProperty("id").GetDecimal(),
                ["client"] = r.TryGetProperty("client_name", out var cn) && cn.ValueKind == JsonValueKind.String ? cn.GetString() : "",
                ["accepted"] = DateTime.TryParse(r.GetProperty("accepted").GetString(),
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var acc) ? acc.Date : (DateTime?)null,
                ["status"] = statusNames.GetValueOrDefault(status, status),
                ["price"] = price,
                ["materials"] = r.GetProperty("materials").GetDecimal(),
                ["works"] = r.GetProperty("works").GetDecimal(),
                ["other"] = r.GetProperty("other").GetDecimal(),
                ["cost"] = r.GetProperty("cost").GetDecimal(),
                ["margin"] = price > 0 ? marg : (object?)null,
                ["pct"] = r.GetProperty("margin_pct").ValueKind == JsonValueKind.Number ? r.GetProperty("margin_pct").GetDecimal() : (object?)null,
                ["note"] = price <= 0 ? "цена не указана" : (hasMat ? "" : "материалы не учтены"),
                [ReportViewModelBase.StateKey] = price > 0 && marg < 0 ? 2 : (price > 0 && !hasMat ? 1 : 0),
            };
        });

        var t = d.GetProperty("totals");
        // The total percentage is appended only when it is numeric, with at most one decimal, so
        // 23.46 becomes " (23.5%)".
        var pct = t.GetProperty("margin_pct").ValueKind == JsonValueKind.Number
            ? $" ({t.GetProperty("margin_pct").GetDouble():0.#}%)" : "";
        // Column keys must match the row dictionary keys. The totals counts are read with GetInt32
        // directly, so an absent count throws here.
        Table.Fill(new[]
        {
            new ReportColumn("Заказ №", "id", "N0", right: true),
            new ReportColumn("Клиент", "client", star: true),
            new ReportColumn("Принят", "accepted", "dd.MM.yyyy"),
            new ReportColumn("Статус", "status"),
            new ReportColumn("Цена, ₽", "price", "N0", right: true),
            new ReportColumn("Материалы, ₽", "materials", "N0", right: true),
            new ReportColumn("Работы, ₽", "works", "N0", right: true),
            new ReportColumn("Прочее, ₽", "other", "N0", right: true),
            new ReportColumn("Себестоимость, ₽", "cost", "N0", right: true),
            new ReportColumn("Маржа, ₽", "margin", "N0", right: true),
            new ReportColumn("Маржа, %", "pct", "N1", right: true),
            new ReportColumn("Заметка", "note"),
        }, rows,
            $"Заказов: {t.GetProperty("orders").GetInt32()} (с ценой {t.GetProperty("priced_orders").GetInt32()}) · " +
            $"выручка {t.GetProperty("revenue").GetDouble():N0} ₽ · " +
            $"себестоимость {t.GetProperty("cost").GetDouble():N0} ₽ · маржа {t.GetProperty("margin").GetDouble():N0} ₽{pct} · " +
            $"без данных склада: {t.GetProperty("without_materials_data").GetInt32()} · убыточных: {t.GetProperty("negative").GetInt32()}");
    }
}
