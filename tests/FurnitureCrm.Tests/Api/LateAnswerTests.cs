/*
 * Makes an older filter's server answer arrive after a newer one and checks that each view model
 * still shows the newer filter's data. Each test logs in through SlowUrl and builds the data so
 * that the older and newer filters give different results. OvertakeAsync holds the answer whose
 * request contains the mark. It then sets the older filter and then the newer one, waits until the
 * view model stops loading, releases the held answer and pauses. UntilAsync polls every 25 ms up
 * to 400 times, about 10 s, then asserts the condition so a timeout fails the test.
 */
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Services;
using FurnitureCrm.Desktop.ViewModels;
using Xunit;

namespace FurnitureCrm.Tests.Api;

/// <summary>
/// The screens that reload on each change of a filter, through their own view models: when the answer for
/// the older filter comes last, the screen still shows the newer filter's data.
/// </summary>
[Collection("server")]
public class LateAnswerTests(ServerFixture server)
{
    private static async Task UntilAsync(Func<bool> done)
    {
        for (var i = 0; i < 400 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    /// <summary>Holds the answer that holds the mark, starts the older load and then the newer one, and lets the older answer in last.</summary>
    private async Task OvertakeAsync(string mark, Action older, Action newer, Func<bool> newerShown)
    {
        var held = server.Hold(mark);
        older();
        newer();
        // At this point the newer answer has been shown while the older one is still held.
        await UntilAsync(newerShown);
        held.SetResult();
        // The pause gives the released older answer time to reach the view model before the caller
        // asserts.
        await Task.Delay(300);
    }

    private async Task<ApiService> SlowLoginAsync()
    {
        var api = new ApiService(server.SlowUrl);
        Assert.NotNull(await api.LoginAsync("admin", "admin"));
        return api;
    }

    [Fact]
    public async Task Clients_orders_and_stock_searches_show_the_last_search_text()
    {
        var api = await SlowLoginAsync();
        // The tags a and b name the clients and stock items, and c and d name the orders. Each
        // older search uses a or c and each newer one b or d, so exactly one row matches the newer
        // text.
        string a = ServerFixture.Tag(), b = ServerFixture.Tag(), c = ServerFixture.Tag(), d = ServerFixture.Tag();
        await api.CreateClientAsync(new ClientCreate { Name = "Клиент " + a, Phone = "+7 " + a });
        var client = await api.CreateClientAsync(new ClientCreate { Name = "Клиент " + b, Phone = "+7 " + b });
        await ServerFixture.NewOrderAsync(api, "Заказчик " + c);
        var order = await ServerFixture.NewOrderAsync(api, "Заказчик " + d);
        await ServerFixture.NewItemAsync(api, "Ткань " + a);
        var item = await ServerFixture.NewItemAsync(api, "Ткань " + b);

        var clients = new ClientsViewModel(api, "admin");
        // Waiting for the first load means the held request is the one the filter change starts.
        await UntilAsync(() => !clients.IsLoading);
        await OvertakeAsync("clients?search=" + a, () => clients.SearchText = a, () => clients.SearchText = b,
            () => !clients.IsLoading);
        // If the late answer had won, the single row would be the client tagged a instead.
        Assert.Equal(client!.Id, Assert.Single(clients.Clients).Id);

        var orders = new OrdersViewModel(api, "admin");
        await UntilAsync(() => !orders.IsLoading);
        await OvertakeAsync("orders?search=" + c, () => orders.SearchText = c, () => orders.SearchText = d,
            () => !orders.IsLoading);
        Assert.Equal(order.Id, Assert.Single(orders.Orders).Id);

        var stock = new StockViewModel(api);
        // Here readiness is read from the status text rather than IsLoading.
        await UntilAsync(() => stock.StatusText.StartsWith("✅"));
        await OvertakeAsync("search=" + a, () => stock.SearchText = a, () => stock.SearchText = b, () => !stock.IsLoading);
        Assert.Equal(item.Id, Assert.Single(stock.Items).Id);
    }

    [Fact]
    public async Task Audit_and_finance_show_the_last_chosen_employee_and_period()
    {
        var api = await SlowLoginAsync();
        var tag = ServerFixture.Tag();
        var idle = await api.CreateEmployeeAsync(new EmployeeCreate { Name = "Стажёр " + tag, Department = "sewing", Username = "i" + tag, Password = "pw", Role = "master" });
        var order = await ServerFixture.NewOrderAsync(api, "Финансы " + tag);
        await api.CreateIncomeAsync(new Income { OrderId = order.Id, Amount = 777, PaymentDate = "2019-06-15", PaymentType = "cash" });

        var audit = new AuditViewModel(api);
        await UntilAsync(() => !audit.IsLoading);
        // The older choice is the new employee and the newer one is no employee, and the final
        // check is only that entries are listed.
        await OvertakeAsync("employee_id=" + idle!.Id, () => audit.SelectedEmployee = idle, () => audit.SelectedEmployee = null,
            () => !audit.IsLoading);
        Assert.NotEmpty(audit.Entries);

        var finance = new FinanceViewModel(api, true);
        await UntilAsync(() => !finance.IsLoading);
        // The 777 income dated 2019-06-15 lies inside the older period from June 1 but outside the
        // newer one from July 1. The assertion compares against a fresh summary for the dates the
        // view model ends on.
        await OvertakeAsync("summary?date_from=2019-06-01", () => finance.FromDate = new DateTime(2019, 6, 1),
            () => finance.FromDate = new DateTime(2019, 7, 1), () => !finance.IsLoading);
        Assert.Equal((await api.GetFinanceSummaryAsync(finance.FromDate, finance.ToDate))!.TotalIncome, finance.TotalIncome);
    }

    [Fact]
    public async Task Consumption_report_shows_the_last_chosen_period()
    {
        var api = await SlowLoginAsync();
        var item = await ServerFixture.NewItemAsync(api, "Расход " + ServerFixture.Tag());
        var order = await ServerFixture.NewOrderAsync(api, "Расход " + ServerFixture.Tag());
        var lot = await api.CreateStockLotAsync(new StockLotCreate { ItemId = item.Id, Quantity = 10, UnitPrice = 100 });
        await api.AddStockMovementAsync(lot!.Id, new StockMovementCreate { MovementType = "issue", Quantity = 2, OrderId = order.Id });

        var report = new ConsumptionReportViewModel(api);
        await OvertakeAsync("consumption?date_from=" + PeriodPresets.Range("Этот год").From,
            () => report.Period = "Этот год", () => report.Period = "Прошлый месяц", () => !report.IsLoading);
        // The movement issued for the order falls in the older preset's range, so its order must
        // not appear in the rows shown for the newer period.
        Assert.DoesNotContain(report.Rows, r => Equals(r["order"], (decimal)order.Id));
    }
}
