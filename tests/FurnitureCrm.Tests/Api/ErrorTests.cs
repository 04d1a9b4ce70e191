/*
 * Checks through ApiService against the shared test server how failures reach the caller: a wrong
 * password gives null from LoginAsync rather than an exception. A session whose employee is
 * deactivated raises SessionExpired and throws HttpRequestException with the session text. A
 * refused change throws with the server's own wording as the message.
 */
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
    }

    [Fact]
    public async Task Lapsed_session_raises_SessionExpired()
    {
        var admin = await server.LoginAsync();
        var tag = ServerFixture.Tag();
        // A fresh employee is needed because deactivating it ends only the session logged in with
        // its username and password on the next line.
        var e = await admin.CreateEmployeeAsync(new EmployeeCreate { Name = "Временный", Department = "sewing", Username = "tmp" + tag, Password = "pw", Role = "manager" });
        var api = await server.LoginAsync("tmp" + tag, "pw");
        var expired = 0;
        api.SessionExpired += (_, _) => expired++;
        // A successful call first shows the session is valid, so the later failure can only come
        // from the deactivation.
        Assert.NotNull(await api.GetCompanyAsync());

        await admin.DeactivateEmployeeAsync(e!.Id);
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => api.GetOrdersAsync());
        // One tuple assertion checks that the event fired exactly once and that the thrown message
        // is the session text.
        Assert.Equal((1, "Сессия истекла, войдите снова"), (expired, ex.Message));
    }

    [Fact]
    public async Task Refused_changes_throw_with_the_servers_text()
    {
        var admin = await server.LoginAsync();
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => admin.DeleteRoleAsync("admin"));
        Assert.Equal("Системную роль «Администратор» удалить нельзя", ex.Message);
    }
}
