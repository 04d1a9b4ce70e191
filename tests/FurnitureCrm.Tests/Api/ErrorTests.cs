using System.Net.Http;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using Xunit;

namespace FurnitureCrm.Tests.Api;

/// <summary>The failures the jobs rest on: a wrong password, a lapsed session, a refused change.</summary>
[Collection("server")]
public class ErrorTests(ServerFixture server)
{
    [Fact]
    public async Task Wrong_password_gives_null()
    {
        Assert.Null(await new ApiService(server.Url).LoginAsync("admin", "wrong"));
        Assert.Null(await new ApiService(server.Url).LoginAsync("nobody", "admin"));
    }

    [Fact]
    public async Task Lapsed_session_raises_SessionExpired()
    {
        var admin = await server.LoginAsync();
        var tag = ServerFixture.Tag();
        var e = await admin.CreateEmployeeAsync(new EmployeeCreate { Name = "Временный", Department = "sewing", Username = "tmp" + tag, Password = "pw", Role = "manager" });
        var api = await server.LoginAsync("tmp" + tag, "pw");
        var expired = 0;
        api.SessionExpired += (_, _) => expired++;
        Assert.NotNull(await api.GetCompanyAsync());

        await admin.DeactivateEmployeeAsync(e!.Id);
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => api.GetOrdersAsync());
        Assert.Equal((1, "Сессия истекла, войдите снова"), (expired, ex.Message));
    }

    [Fact]
    public async Task Refused_changes_throw_with_the_servers_text()
    {
        var admin = await server.LoginAsync();
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => admin.DeleteRoleAsync("admin"));
        Assert.Equal("Системную роль «Администратор» удалить нельзя", ex.Message);
        ex = await Assert.ThrowsAsync<HttpRequestException>(() => admin.DeleteDepartmentAsync("upholstery"));
        Assert.Contains("используется", ex.Message);

        var order = await ServerFixture.NewOrderAsync(admin, "Отказ " + ServerFixture.Tag());
        var lot = await admin.CreateStockLotAsync(new StockLotCreate { ItemId = (await ServerFixture.NewItemAsync(admin, "Отказ " + ServerFixture.Tag())).Id, Quantity = 1, UnitPrice = 10 });
        ex = await Assert.ThrowsAsync<HttpRequestException>(() => admin.AddStockMovementAsync(lot!.Id, new StockMovementCreate { MovementType = "issue", Quantity = 5, OrderId = order.Id }));
        Assert.Equal($"На партии #{lot!.Id} только 1 м", ex.Message);

        var master = await server.LoginAsync("master");
        ex = await Assert.ThrowsAsync<HttpRequestException>(() => master.CreateOrderAsync(new Order { ClientName = "Х", ClientPhone = "1" }));
        Assert.Equal("Недостаточно прав: orders.edit", ex.Message);
        var need = await admin.CreateStockNeedAsync(new StockNeedCreate { OrderId = order.Id, Name = "Клей", Quantity = 1, IsClientMaterial = true });
        await admin.IssueStockNeedAsync(need!.Id, new StockNeedIssueRequest());
        ex = await Assert.ThrowsAsync<HttpRequestException>(() => admin.DeleteStockNeedAsync(need.Id));
        Assert.StartsWith("Удалить можно только новую или отменённую", ex.Message);
    }
}
