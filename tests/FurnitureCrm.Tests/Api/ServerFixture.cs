using System.Runtime.CompilerServices;
using CrmServer;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using Microsoft.AspNetCore.Builder;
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

    public async Task InitializeAsync()
    {
        App = ServerApp.Build(new[] { "--urls", "http://127.0.0.1:0", "--Crm:UpdatesFolder=" + UpdatesFolder });
        await App.StartAsync();
        Url = App.Urls.First();
    }

    public async Task DisposeAsync()
    {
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
