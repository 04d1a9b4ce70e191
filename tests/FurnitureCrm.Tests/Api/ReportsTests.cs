/*
 * Tests the desktop's stock report and analytics view models against the shared server after
 * seeding the data each table should show. Selecting a report or tab starts its load in the
 * background, so LoadedAsync polls each Status until none shows the loading mark and then requires
 * every one to be empty. HasRow checks that a column key exists and that some row holds the value;
 * ids are compared as decimals because the rows hold them that way.
 */
using FurnitureCrm.Core.Models;
using FurnitureCrm.Desktop.ViewModels;
using Xunit;

namespace FurnitureCrm.Tests.Api;

/// <summary>Stock reports and the analytics page, through their own view models as the desktop joins them.</summary>
[Collection("server")]
public class ReportsTests(ServerFixture server)
{
    /// <summary>
    /// A date relative to today as "yyyy-MM-dd": Day(2) is two days ahead, Day(-200) is 200 days
    /// back.
    /// </summary>
    private static string Day(int offset) => DateTime.Today.AddDays(offset).ToString("yyyy-MM-dd");

    /// <summary>Waits while any of the loads shows its loading text, then expects each to show no error.</summary>
    private static async Task LoadedAsync(params Func<string>[] statuses)
    {
        // At most 400 waits of 25 ms, about 10 seconds, ending early once no status starts with
        // the hourglass mark.
        for (var i = 0; i < 400 && statuses.Any(s => s().StartsWith("⏳")); i++) await Task.Delay(25);
        // An empty status means the load finished without error; a load still running after the
        // timeout fails here too.
        Assert.All(statuses, s => Assert.Equal("", s()));
    }

    /// <summary>The table holds a row with this value under one of its own columns.</summary>
    private static void HasRow(ReportViewModelBase table, string key, object value)
    {
        Assert.Contains(table.Columns, c => c.Key == key);
        // Equals compares boxed values by type and value, so a decimal cell does not equal an int;
        // callers cast ids to decimal.
        Assert.Contains(table.Rows, r => Equals(r[key], value));
    }

    [Fact]
    public async Task Stock_reports_show_an_items_lots_and_an_orders_needs_and_export_to_csv()
    {
        var api = await server.LoginAsync();
        var item = await ServerFixture.NewItemAsync(api, "Отчёт " + ServerFixture.Tag());
        // The deadline two days ahead makes the order a near-term one for the reports.
        var order = await ServerFixture.NewOrderAsync(api, "Отчёт " + ServerFixture.Tag(), 20000m, Day(2));
        var lot = await api.CreateStockLotAsync(new StockLotCreate { ItemId = item.Id, Quantity = 10, UnitPrice = 100 });
        // Issuing 2 of the 10 to the order feeds the consumption and purchase reports.
        await api.AddStockMovementAsync(lot!.Id, new StockMovementCreate { MovementType = "issue", Quantity = 2, OrderId = order.Id });
        // A lot received 200 days ago and never moved is what the dead-stock report should list.
        var idle = await api.CreateStockLotAsync(new StockLotCreate { ItemId = item.Id, Quantity = 4, UnitPrice = 50, ReceivedAt = Day(-200) });
        // A need of 20 for the item gives the forecast report a row.
        await api.CreateStockNeedAsync(new StockNeedCreate { OrderId = order.Id, ItemId = item.Id, Quantity = 20 });

        var reports = new StockReportsViewModel(api);
        // Selecting each of the five report indexes starts all five loads.
        for (var i = 0; i < 5; i++) reports.OnReportSelected(i);
        await LoadedAsync(() => reports.FreeStock.Status, () => reports.Consumption.Status, () => reports.Purchases.Status,
            () => reports.DeadStock.Status, () => reports.Forecast.Status);
        HasRow(reports.FreeStock, "item", item.Name);
        // Free quantity is 10 - 2 issued from the first lot plus the idle lot's 4, giving 12.
        Assert.Equal(12m, reports.FreeStock.Rows.Single(r => Equals(r["item"], item.Name))["free_qty"]);
        HasRow(reports.Consumption, "order", (decimal)order.Id);
        HasRow(reports.Purchases, "order", (decimal)order.Id);
        HasRow(reports.DeadStock, "lot", (decimal)idle!.Id);
        HasRow(reports.Forecast, "name", item.Name);

        reports.FreeStock.ExportCommand.Execute(null);
        // The export is expected in the temp folder, named from ExportName and today's date; the
        // test builds that path to read and then delete it.
        var csv = Path.Combine(Path.GetTempPath(), $"{reports.FreeStock.ExportName}-{DateTime.Now:yyyyMMdd}.csv");
        Assert.Contains(item.Name, File.ReadAllText(csv));
        File.Delete(csv);
    }

    [Fact]
    public async Task Analytics_tabs_fill_their_cards_and_tables()
    {
        var api = await server.LoginAsync();
        var tag = ServerFixture.Tag();
        // A new upholstery master gives the Staff table a row under a unique name.
        var master = await api.CreateEmployeeAsync(new EmployeeCreate { Name = "Мастер " + tag, Department = "upholstery", Username = "m" + tag, Password = "pw", Role = "master" });
        var hot = await ServerFixture.NewOrderAsync(api, "Аналитика " + tag, 20000m, Day(2));
        // A deadline yesterday puts this order in Overdue, while the other order's deadline two
        // days ahead puts it in Hot.
        var late = await ServerFixture.NewOrderAsync(api, "Просрочка " + tag, 5000m, Day(-1));
        var task = await api.CreateTaskAsync(new ProductionTaskCreate { OrderId = hot.Id, Department = "upholstery", Title = "Обивка", AssignedTo = master!.Id });
        await api.StartTaskAsync(task!.Id);
        // Starting and completing the task gives the master finished work to show in the staff
        // figures.
        await api.CompleteTaskAsync(task.Id);

        var analytics = new AnalyticsViewModel(api);
        for (var i = 0; i < 5; i++) analytics.OnTabSelected(i);
        await LoadedAsync(() => analytics.Overview.Status, () => analytics.Monthly.Status, () => analytics.Staff.Status,
            () => analytics.Workload.Status, () => analytics.Margins.Table.Status);
        // The overview shows eight cards, and the monthly table has one row per month, twelve in
        // all.
        Assert.Equal(8, analytics.Overview.Cards.Count);
        Assert.Equal(12, analytics.Monthly.Table.Rows.Count);
        HasRow(analytics.Staff.Masters, "name", master.Name);
        HasRow(analytics.Workload.Overdue, "id", (decimal)late.Id);
        HasRow(analytics.Workload.Hot, "id", (decimal)hot.Id);
        HasRow(analytics.Margins.Table, "id", (decimal)hot.Id);
    }
}
