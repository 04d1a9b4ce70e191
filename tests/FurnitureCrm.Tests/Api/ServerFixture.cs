using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using CrmServer;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace FurnitureCrm.Tests.Api;

/// <summary>
/// Starts the stand-in of the workshop's CRM server once, in process, on a free loopback port.
/// The tests drive it only through ApiService, as the view models do.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public WebApplication App { get; private set; } = null!;
    public string Url { get; private set; } = "";
    public string UpdatesFolder { get; } = Directory.CreateTempSubdirectory("crm-updates-").FullName;

    /// <summary>
    /// A second address that passes each request on to the server and its answer back, holding the answers
    /// that Hold names until the test lets them go: a late answer, as a slow network gives one.
    /// </summary>
    public string SlowUrl { get; private set; } = "";
    private WebApplication _slow = null!;
    private readonly ConcurrentDictionary<string, TaskCompletionSource> _held = new();

    public async Task InitializeAsync()
    {
        App = ServerApp.Build(new[] { "--urls", "http://127.0.0.1:0", "--Crm:UpdatesFolder=" + UpdatesFolder });
        await App.StartAsync();
        Url = App.Urls.First();

        var upstream = new HttpClient();
        _slow = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0" });
        _slow.Run(async c =>
        {
            var target = c.Request.Path + c.Request.QueryString;
            var request = new HttpRequestMessage(new HttpMethod(c.Request.Method), Url + target);
            if (c.Request.ContentType != null)
                request.Content = new StreamContent(c.Request.Body) { Headers = { ContentType = MediaTypeHeaderValue.Parse(c.Request.ContentType) } };
            if (c.Request.Headers.Authorization.Count > 0)
                request.Headers.TryAddWithoutValidation("Authorization", c.Request.Headers.Authorization.ToString());
            using var answer = await upstream.SendAsync(request);
            var body = await answer.Content.ReadAsByteArrayAsync();
            foreach (var (mark, release) in _held)
                if (target.Contains(mark)) await release.Task;
            c.Response.StatusCode = (int)answer.StatusCode;
            c.Response.ContentType = answer.Content.Headers.ContentType?.ToString();
            await c.Response.Body.WriteAsync(body);
        });
        await _slow.StartAsync();
        SlowUrl = _slow.Urls.First();
    }

    /// <summary>Holds SlowUrl's answers to the requests whose path and query hold the mark, until the returned source is set.</summary>
    public TaskCompletionSource Hold(string mark) => _held[mark] = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

    public async Task DisposeAsync()
    {
        await _slow.DisposeAsync();
        await App.DisposeAsync();
        Directory.Delete(UpdatesFolder, true);
    }

    /// <summary>A signed-in client; the seeded users have their login as password.</summary>
    public async Task<ApiService> LoginAsync(string user = "admin", string? password = null)
    {
        var api = new ApiService(Url);
        Assert.NotNull(await api.LoginAsync(user, password ?? user));
        return api;
    }

    /// <summary>A mark that keeps each test's data apart in the shared store.</summary>
    public static string Tag() => Guid.NewGuid().ToString("N")[..8];

    public static async Task<Order> NewOrderAsync(ApiService api, string client, decimal? amount = 10000m, string? deadline = null)
        => (await api.CreateOrderAsync(new Order
        {
            ClientName = client, ClientPhone = "+7 " + client, Description = "Перетяжка дивана", EstimatedAmount = amount,
            Prepayment = 3000m, AcceptedDate = DateTime.Today.ToString("yyyy-MM-dd"), Deadline = deadline, Status = "new",
        }))!;

    public static async Task<StockItem> NewItemAsync(ApiService api, string name, string category = "Ткань")
    {
        var cat = (await api.GetStockCategoriesAsync(false)).Single(c => c.Name == category);
        return (await api.CreateStockItemAsync(new StockItemCreate { CategoryId = cat.Id, Name = name, Unit = cat.DefaultUnit }))!;
    }
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture> { }

internal static class TestEnvironment
{
    /// <summary>SettingsService and LocalBackupService write under the user's config folder: point it at a temp folder.</summary>
    [ModuleInitializer]
    internal static void UseTempConfigFolder() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("crm-config-").FullName);
}
