using System.Globalization;
using System.Text.Json;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using Xunit;

namespace FurnitureCrm.Tests.Api;

/// <summary>Stock reports and analytics insights, read with the JSON names and kinds their view models read.</summary>
[Collection("server")]
public class ReportsTests(ServerFixture server)
{
    private static string Day(int offset) => DateTime.Today.AddDays(offset).ToString("yyyy-MM-dd");
    private static KeyValuePair<string, string?> P(string key, string? value) => new(key, value);
    private static JsonElement Row(JsonElement list, string key, string value) =>
        list.EnumerateArray().Single(r => r.GetProperty(key).ToString() == value);

    /// <summary>An item with a free lot of 10 at 100 ₽, 2 issued and 1 written off for an order due in two days.</summary>
    private async Task<(ApiService api, StockItem item, Order order)> StockAsync()
    {
        var api = await server.LoginAsync();
        var item = await ServerFixture.NewItemAsync(api, "Отчёт " + ServerFixture.Tag());
        var order = await ServerFixture.NewOrderAsync(api, "Отчёт " + ServerFixture.Tag(), 20000m, Day(2));
        var lot = await api.CreateStockLotAsync(new StockLotCreate { ItemId = item.Id, Quantity = 10, UnitPrice = 100, Supplier = "Опт" });
        await api.AddStockMovementAsync(lot!.Id, new StockMovementCreate { MovementType = "issue", Quantity = 2, OrderId = order.Id });
        await api.AddStockMovementAsync(lot.Id, new StockMovementCreate { MovementType = "writeoff", Quantity = 1, OrderId = order.Id });
        return (api, item, order);
    }

    [Fact]
    public async Task Free_stock_and_consumption_reports()
    {
        var (api, item, order) = await StockAsync();
        await api.CreateStockLotAsync(new StockLotCreate { ItemId = item.Id, Quantity = 3, UnitPrice = 200, OrderId = order.Id });
        var cat = (await api.GetStockCategoriesAsync(false)).Single(c => c.Name == "Ткань");

        var free = await api.GetStockReportAsync("free-stock", new[] { P("category_id", cat.Id.ToString()) });
        var row = Row(free.GetProperty("rows"), "item_name", item.Name);
        Assert.Equal(("Ткань", "м", 7m, 1m, 100m, 700m, 3m, 600m), (row.GetProperty("category_name").GetString(), row.GetProperty("unit").GetString(),
            row.GetProperty("free_quantity").GetDecimal(), row.GetProperty("free_lots").GetDecimal(), row.GetProperty("free_avg_price").GetDecimal(),
            row.GetProperty("free_value").GetDecimal(), row.GetProperty("reserved_quantity").GetDecimal(), row.GetProperty("reserved_value").GetDecimal()));
        Assert.True(free.GetProperty("totals").GetProperty("free_value").GetDecimal() >= 700m);

        var used = await api.GetStockReportAsync("consumption", new[] { P("date_from", Day(0)), P("date_to", Day(0)) });
        var byOrder = Row(used.GetProperty("by_order"), "order_id", order.Id.ToString());
        Assert.Equal((order.ClientName, "new", 1m, 200m, 100m, 300m), (byOrder.GetProperty("client_name").GetString(), byOrder.GetProperty("order_status").GetString(),
            byOrder.GetProperty("positions").GetDecimal(), byOrder.GetProperty("used_cost").GetDecimal(), byOrder.GetProperty("waste_cost").GetDecimal(), byOrder.GetProperty("total_cost").GetDecimal()));
        var byItem = Row(used.GetProperty("by_item"), "item_name", item.Name);
        Assert.Equal((2m, 1m, 1m, 300m), (byItem.GetProperty("used_quantity").GetDecimal(), byItem.GetProperty("waste_quantity").GetDecimal(),
            byItem.GetProperty("orders_count").GetDecimal(), byItem.GetProperty("cost").GetDecimal()));
        Assert.True(used.GetProperty("totals").GetProperty("orders").GetInt32() >= 1);
        Assert.Empty((await api.GetStockReportAsync("consumption", new[] { P("date_from", Day(1)), P("date_to", Day(1)) })).GetProperty("by_item").EnumerateArray());
    }

    [Fact]
    public async Task Purchases_forecast_and_dead_stock_reports()
    {
        var (api, item, order) = await StockAsync();
        await api.CreateStockNeedAsync(new StockNeedCreate { OrderId = order.Id, ItemId = item.Id, Quantity = 12 });
        var loose = await api.CreateStockNeedAsync(new StockNeedCreate { OrderId = order.Id, Name = "Пуговицы " + item.Name, Quantity = 30 });
        await api.OrderStockNeedAsync(loose!.Id, new StockNeedOrderRequest { Supplier = "Фурнитура+", ExpectedPrice = 10, ExpectedDate = Day(-3) });

        var needed = await api.GetStockReportAsync("purchases", new[] { new KeyValuePair<string, string>("scope", "needed") }!);
        var row = Row(needed.GetProperty("rows"), "name", item.Name);
        Assert.Equal((order.Id, "needed", 2), (row.GetProperty("order_id").GetInt32(), row.GetProperty("status").GetString(), row.GetProperty("days_to_deadline").GetInt32()));
        var overdue = await api.GetStockReportAsync("purchases", new[] { new KeyValuePair<string, string>("scope", "overdue") }!);
        row = Row(overdue.GetProperty("rows"), "name", loose.Name);
        Assert.Equal((3, 300m, "Фурнитура+"), (row.GetProperty("days_overdue").GetInt32(), row.GetProperty("expected_sum").GetDecimal(), row.GetProperty("supplier").GetString()));
        Assert.True(overdue.GetProperty("totals").GetProperty("overdue").GetInt32() >= 1);

        var forecast = await api.GetStockReportAsync("forecast", null);
        row = Row(forecast.GetProperty("rows"), "name", item.Name);
        Assert.Equal((true, "buy", 12m, 7m, 5m, 500m, 2), (row.GetProperty("linked").GetBoolean(), row.GetProperty("status").GetString(), row.GetProperty("to_buy").GetDecimal(),
            row.GetProperty("free_stock").GetDecimal(), row.GetProperty("shortage").GetDecimal(), row.GetProperty("shortage_sum").GetDecimal(), row.GetProperty("days_left").GetInt32()));
        row = Row(forecast.GetProperty("rows"), "name", loose.Name);
        Assert.Equal((false, "late", 30m), (row.GetProperty("linked").GetBoolean(), row.GetProperty("status").GetString(), row.GetProperty("ordered").GetDecimal()));
        Assert.True(forecast.GetProperty("totals").GetProperty("unlinked").GetInt32() >= 1);

        var old = await api.CreateStockLotAsync(new StockLotCreate { ItemId = item.Id, Quantity = 4, UnitPrice = 50, ReceivedAt = Day(-200) });
        var dead = await api.GetStockReportAsync("dead-stock", new[] { new KeyValuePair<string, string>("days", "100") }!);
        row = Row(dead.GetProperty("rows"), "lot_id", old!.Id.ToString());
        Assert.Equal((200, 200m, Day(-200)), (row.GetProperty("idle_days").GetInt32(), row.GetProperty("value").GetDecimal(), row.GetProperty("last_movement_at").GetString()));
        Assert.DoesNotContain(dead.GetProperty("rows").EnumerateArray(), r => r.GetProperty("item_name").GetString() == item.Name && r.GetProperty("lot_id").GetInt32() != old.Id);
        Assert.True(dead.GetProperty("totals").GetProperty("lots").GetInt32() >= 1);
    }

    /// <summary>An order priced 20 000 with a completed upholstery task (3 000), 300 of material and 500 of other costs.</summary>
    private async Task<(ApiService api, Order order)> CostedOrderAsync()
    {
        var (api, _, order) = await StockAsync();
        var task = await api.CreateTaskAsync(new ProductionTaskCreate { OrderId = order.Id, Department = "upholstery", Title = "Обивка",
            AssignedTo = (await api.GetEmployeesAsync(isActive: true)).First(e => e.Username == "master").Id });
        await api.StartTaskAsync(task!.Id);
        await api.CompleteTaskAsync(task.Id);
        await api.CreateExpenseAsync(new Expense { Amount = 500, ExpenseDate = Day(0), Category = "Прочее", Description = "Доставка", OrderId = order.Id });
        return (api, order);
    }

    [Fact]
    public async Task Order_cost_and_margins_insights()
    {
        var (api, order) = await CostedOrderAsync();
        var o = await api.GetInsightAsync($"order-cost/{order.Id}");
        double D(string key) => o.GetProperty(key).GetDouble();
        Assert.Equal((20000d, 300d, 3000d, 500d, 3800d, 16200d, 81d), (D("price"), D("materials"), D("works"), D("other"), D("cost"), D("margin"), o.GetProperty("margin_pct").GetDouble()));
        Assert.True(o.GetProperty("has_materials_data").GetBoolean());
        Assert.Equal(0d, D("materials_pending"));
        var material = Assert.Single(o.GetProperty("materials_lines").EnumerateArray());
        Assert.Equal((2d, 1d, 300d), (material.GetProperty("used_quantity").GetDouble(), material.GetProperty("waste_quantity").GetDouble(), material.GetProperty("cost").GetDouble()));
        var work = Assert.Single(o.GetProperty("works_lines").EnumerateArray());
        Assert.Equal(("upholstery", "completed", "Обивка", "Пётр Обивкин", 3000d), (work.GetProperty("department").GetString(), work.GetProperty("status").GetString(),
            work.GetProperty("title").GetString(), work.GetProperty("assigned_name").GetString(), work.GetProperty("cost").GetDouble()));
        Assert.Equal(("Доставка", 500d), (Assert.Single(o.GetProperty("other_lines").EnumerateArray()).GetProperty("description").GetString(), o.GetProperty("other_lines")[0].GetProperty("amount").GetDouble()));

        var m = await api.GetInsightAsync("margins", new[] { P("date_from", Day(0)), P("date_to", Day(0)), P("only_completed", null) });
        var row = Row(m.GetProperty("rows"), "id", order.Id.ToString());
        Assert.Equal((16200m, 3800m, true, "new"), (row.GetProperty("margin").GetDecimal(), row.GetProperty("cost").GetDecimal(), row.GetProperty("has_materials_data").GetBoolean(), row.GetProperty("status").GetString()));
        Assert.True(DateTime.TryParse(row.GetProperty("accepted").GetString(), CultureInfo.InvariantCulture, out _));
        var t = m.GetProperty("totals");
        Assert.True(t.GetProperty("orders").GetInt32() >= t.GetProperty("priced_orders").GetInt32());
        Assert.True(t.GetProperty("revenue").GetDouble() >= 20000 && t.GetProperty("negative").GetInt32() >= 0 && t.GetProperty("without_materials_data").GetInt32() >= 0);
        var onlyDone = await api.GetInsightAsync("margins", new[] { P("date_from", Day(0)), P("date_to", Day(0)), P("only_completed", "true") });
        Assert.DoesNotContain(onlyDone.GetProperty("rows").EnumerateArray(), r => r.GetProperty("id").GetInt32() == order.Id);
    }

    [Fact]
    public async Task Overview_monthly_staff_and_workload_insights()
    {
        var (api, order) = await CostedOrderAsync();
        var late = await ServerFixture.NewOrderAsync(api, "Просрочка " + ServerFixture.Tag(), 5000m, Day(-1));
        var todays = (await api.GetOrdersAsync()).Where(x => x.AcceptedDate == Day(0)).ToList();
        double revenue = (double)todays.Sum(x => x.TotalAmount ?? x.EstimatedAmount ?? 0m);

        var ov = await api.GetInsightAsync("overview", new[] { P("date_from", Day(0)), P("date_to", Day(0)) });
        var cur = ov.GetProperty("current");
        Assert.Equal((revenue, todays.Count), (cur.GetProperty("revenue").GetDouble(), (int)cur.GetProperty("orders_count").GetDouble()));
        foreach (var key in new[] { "result", "estimated_orders", "paid", "debt", "avg_check", "works", "tasks_completed", "materials", "other" })
            Assert.Equal(JsonValueKind.Number, cur.GetProperty(key).ValueKind);
        Assert.Equal(JsonValueKind.Object, ov.GetProperty("changes").ValueKind);
        Assert.Equal(Day(-1), ov.GetProperty("previous_range").GetProperty("date_from").GetString());
        Assert.True(ov.GetProperty("snapshot").GetProperty("orders_overdue").GetInt32() >= 1 && ov.GetProperty("snapshot").GetProperty("orders_in_work").GetInt32() >= 2);
        Assert.Equal(JsonValueKind.Null, (await api.GetInsightAsync("overview")).GetProperty("previous").ValueKind);

        var monthly = await api.GetInsightAsync("monthly", new[] { P("months", "12") });
        var rows = monthly.GetProperty("rows").EnumerateArray().ToList();
        Assert.Equal((12, DateTime.Today.ToString("yyyy-MM")), (rows.Count, rows[^1].GetProperty("month").GetString()));
        Assert.True(rows[^1].GetProperty("revenue").GetDouble() >= revenue && rows[^1].GetProperty("works").GetDecimal() >= 3000m);
        Assert.True(monthly.GetProperty("totals").GetProperty("orders_count").GetInt32() >= todays.Count);

        var staff = await api.GetInsightAsync("staff", new[] { P("date_from", Day(0)), P("date_to", Day(0)) });
        var master = Row(staff.GetProperty("masters"), "name", "Пётр Обивкин");
        Assert.Equal("upholstery", master.GetProperty("department").GetString());
        Assert.True(master.GetProperty("tasks_completed").GetDecimal() >= 1 && master.GetProperty("earned").GetDecimal() % 3000m == 0);
        Assert.True(staff.GetProperty("totals").GetProperty("tasks_completed").GetInt32() >= 1 && staff.GetProperty("totals").GetProperty("earned").GetDouble() >= 3000);
        Assert.Equal(JsonValueKind.Array, staff.GetProperty("managers").ValueKind);

        var w = await api.GetInsightAsync("workload");
        Assert.Contains(w.GetProperty("departments").EnumerateArray(), d => d.GetProperty("department_name").GetString() == "Обивочный цех");
        var overdue = Row(w.GetProperty("overdue"), "id", late.Id.ToString());
        Assert.Equal((1m, false, Day(-1)), (overdue.GetProperty("days_overdue").GetDecimal(), overdue.GetProperty("all_tasks_done").GetBoolean(), overdue.GetProperty("deadline").GetString()));
        var hot = Row(w.GetProperty("hot"), "id", order.Id.ToString());
        Assert.Equal((2, true), (hot.GetProperty("days_left").GetInt32(), hot.GetProperty("all_tasks_done").GetBoolean()));
        Assert.True(w.GetProperty("totals").GetProperty("overdue").GetInt32() >= 1 && w.GetProperty("totals").GetProperty("hot").GetInt32() >= 1);
    }
}
