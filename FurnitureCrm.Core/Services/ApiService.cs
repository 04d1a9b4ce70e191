using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using FurnitureCrm.Core.Models;

namespace FurnitureCrm.Core.Services;

/// <summary>
/// HTTP client of the workshop's CRM server. Every route is written once, here, relative to the
/// server root given to the constructor. Bodies are JSON with snake_case names (the models'
/// JsonPropertyName). A failed call throws HttpRequestException with the server's error text, so
/// callers can show ex.Message.
/// </summary>
public class ApiService
{
    private static readonly JsonSerializerOptions Json = new();

    private readonly HttpClient _http;
    private string? _token;

    /// <summary>
    /// Raised when a call made with the login token gets 401; that call then throws as well.
    /// </summary>
    public event EventHandler? SessionExpired;

    /// <param name="baseUrl">Server root, e.g. https://crm.example.ru (no trailing slash needed).</param>
    public ApiService(string baseUrl)
    {
        BaseUrl = baseUrl.TrimEnd('/');
        _http = new HttpClient { BaseAddress = new Uri(BaseUrl + "/") };
    }

    public string BaseUrl { get; }

    // ---- вход и права ----

    /// <summary>
    /// Wrong credentials (401) give null; any other failure throws. A successful login keeps the
    /// token for every later call.
    /// </summary>
    public async Task<AuthResponse?> LoginAsync(string username, string password)
    {
        using var response = await SendAsync(HttpMethod.Post, "auth/login",
            new { username, password }, withToken: false);
        if (response.StatusCode == HttpStatusCode.Unauthorized) return null;
        await EnsureSuccessAsync(response, withToken: false);
        var auth = await ReadAsync<AuthResponse>(response);
        _token = auth?.AccessToken;
        return auth;
    }

    public Task<MyPermissions?> GetMyPermissionsAsync() => GetAsync<MyPermissions>("account/me/permissions");

    public Task<List<PermissionInfo>> GetPermissionCatalogAsync() => GetListAsync<PermissionInfo>("permissions");

    public Task<List<RoleInfo>> GetRolesAsync() => GetListAsync<RoleInfo>("roles");

    public Task<RoleInfo?> CreateRoleAsync(string name, string? description, bool isWorker, IEnumerable<string> permissions)
        => PostAsync<RoleInfo>("roles", new { name, description, is_worker = isWorker, permissions });

    /// <summary>
    /// A null isWorker or permissions is not sent, so the server leaves that part unchanged.
    /// </summary>
    public Task UpdateRoleAsync(string code, string name, string? description, bool? isWorker, IEnumerable<string>? permissions)
    {
        var body = new Dictionary<string, object?> { ["name"] = name, ["description"] = description };
        if (isWorker != null) body["is_worker"] = isWorker;
        if (permissions != null) body["permissions"] = permissions;
        return PutAsync("roles/" + Esc(code), body);
    }

    public Task DeleteRoleAsync(string code) => DeleteAsync("roles/" + Esc(code));

    // ---- компания ----

    /// <summary>Name and tagline for the window titles; needs no login.</summary>
    public async Task<CompanyInfo?> GetPublicCompanyAsync()
    {
        using var response = await SendAsync(HttpMethod.Get, "company/public", null, withToken: false);
        await EnsureSuccessAsync(response, withToken: false);
        return await ReadAsync<CompanyInfo>(response);
    }

    public Task<CompanyInfo?> GetCompanyAsync() => GetAsync<CompanyInfo>("company");

    public Task<CompanyInfo?> SaveCompanyAsync(CompanyInfo info) => PutAsync<CompanyInfo>("company", info);

    /// <summary>Null when the company has no logo.</summary>
    public async Task<byte[]?> GetCompanyLogoAsync()
    {
        using var response = await SendAsync(HttpMethod.Get, "company/logo", null);
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.NoContent) return null;
        await EnsureSuccessAsync(response);
        return await response.Content.ReadAsByteArrayAsync();
    }

    public async Task<CompanyInfo?> UploadCompanyLogoAsync(byte[] image)
    {
        using var response = await SendAsync(HttpMethod.Put, "company/logo", new ByteArrayContent(image));
        await EnsureSuccessAsync(response);
        return await ReadAsync<CompanyInfo>(response);
    }

    public Task DeleteCompanyLogoAsync() => DeleteAsync("company/logo");

    // ---- цеха ----

    public Task<List<Department>> GetDepartmentsAsync(bool includeInactive = false)
        => GetListAsync<Department>(Query("departments", ("include_inactive", includeInactive)));

    public Task<Department?> CreateDepartmentAsync(string name, string? shortName, string? icon)
        => PostAsync<Department>("departments", new { name, short_name = shortName, icon });

    public Task UpdateDepartmentAsync(string code, string name, string? shortName, string? icon, int sortOrder, bool isActive)
        => PutAsync("departments/" + Esc(code),
            new { name, short_name = shortName, icon, sort_order = sortOrder, is_active = isActive });

    public Task DeleteDepartmentAsync(string code) => DeleteAsync("departments/" + Esc(code));

    // ---- заказы ----

    public Task<List<Order>> GetOrdersAsync(string? status = null, string? search = null)
        => GetListAsync<Order>(Query("orders", ("status", status), ("search", search)));

    public Task<Order?> GetOrderAsync(int orderId) => GetAsync<Order>($"orders/{orderId}");

    public Task<Order?> CreateOrderAsync(Order order) => PostAsync<Order>("orders", order);

    public Task<Order?> UpdateOrderAsync(int id, Order order) => PutAsync<Order>($"orders/{id}", order);

    /// <param name="field">"prepayment_status" or "remainder_status".</param>
    /// <param name="value">"paid" or "unpaid".</param>
    public Task<Order?> UpdatePaymentStatusAsync(int orderId, string field, string value)
        => PutAsync<Order>($"orders/{orderId}/payment-status", new { field, value });

    public Task<List<ProductionTask>> GetOrderTasksAsync(int orderId) => GetListAsync<ProductionTask>($"orders/{orderId}/tasks");

    public Task<List<AuditLogEntry>> GetOrderAuditAsync(int orderId, int limit = 50)
        => GetListAsync<AuditLogEntry>(Query($"orders/{orderId}/audit", ("limit", limit)));

    /// <summary>Material lines of orders made before material needs existed.</summary>
    public Task<List<OrderMaterial>> GetLegacyOrderMaterialsAsync(int orderId)
        => GetListAsync<OrderMaterial>($"orders/{orderId}/materials");

    public Task<List<StockNeed>> GetStockNeedsAsync(int orderId) => GetListAsync<StockNeed>($"orders/{orderId}/needs");

    // ---- задания ----

    public Task<List<ProductionTask>> GetTasksAsync(string? department = null, string? status = null)
        => GetListAsync<ProductionTask>(Query("tasks", ("department", department), ("status", status)));

    public Task<ProductionTask?> CreateTaskAsync(ProductionTaskCreate task) => PostAsync<ProductionTask>("tasks", task);

    public Task StartTaskAsync(int taskId) => PostAsync($"tasks/{taskId}/start");

    public Task CompleteTaskAsync(int taskId) => PostAsync($"tasks/{taskId}/complete");

    // ---- клиенты ----

    public Task<List<Client>> GetClientsAsync(string? search = null)
        => GetListAsync<Client>(Query("clients", ("search", search)));

    public Task<List<Order>> GetClientOrdersAsync(int clientId) => GetListAsync<Order>($"clients/{clientId}/orders");

    public Task<Client?> CreateClientAsync(ClientCreate client) => PostAsync<Client>("clients", client);

    public Task<Client?> UpdateClientAsync(int id, ClientUpdate client) => PutAsync<Client>($"clients/{id}", client);

    // ---- сотрудники ----

    /// <summary>
    /// (dept, includeInactive) for the staff list, (isActive: true) for pickers of working
    /// people, (null, showSystem: false) to hide service accounts. A null filter is not sent.
    /// </summary>
    public Task<List<EmployeeOut>> GetEmployeesAsync(string? department = null, bool includeInactive = false,
        bool? isActive = null, bool showSystem = true)
        => GetListAsync<EmployeeOut>(Query("employees", ("department", department),
            ("include_inactive", includeInactive), ("is_active", isActive), ("show_system", showSystem)));

    public Task<EmployeeOut?> CreateEmployeeAsync(EmployeeCreate employee) => PostAsync<EmployeeOut>("employees", employee);

    public Task<EmployeeOut?> UpdateEmployeeAsync(int id, EmployeeUpdate employee)
        => PutAsync<EmployeeOut>($"employees/{id}", employee);

    public Task ActivateEmployeeAsync(int id) => PostAsync($"employees/{id}/activate");

    public Task DeactivateEmployeeAsync(int id) => PostAsync($"employees/{id}/deactivate");

    // ---- финансы ----

    public Task<FinanceSummary?> GetFinanceSummaryAsync(DateTime from, DateTime to)
        => GetAsync<FinanceSummary>(Query("finance/summary", ("date_from", from), ("date_to", to)));

    public Task<List<Income>> GetIncomeAsync(DateTime from, DateTime to)
        => GetListAsync<Income>(Query("finance/income", ("date_from", from), ("date_to", to)));

    public Task CreateIncomeAsync(Income income) => PostAsync("finance/income", income);

    public Task DeleteIncomeAsync(int id) => DeleteAsync($"finance/income/{id}");

    public Task<List<Expense>> GetExpensesAsync(DateTime from, DateTime to)
        => GetListAsync<Expense>(Query("finance/expenses", ("date_from", from), ("date_to", to)));

    public Task CreateExpenseAsync(Expense expense) => PostAsync("finance/expenses", expense);

    public Task DeleteExpenseAsync(int id) => DeleteAsync($"finance/expenses/{id}");

    public Task<List<string>> GetExpenseCategoriesAsync() => GetListAsync<string>("finance/expense-categories");

    public Task<List<Salary>> GetSalariesAsync(DateTime from, DateTime to)
        => GetListAsync<Salary>(Query("finance/salaries", ("date_from", from), ("date_to", to)));

    public Task CreateSalaryAsync(Salary salary) => PostAsync("finance/salaries", salary);

    public Task MarkSalaryPaidAsync(int id, DateTime paymentDate)
        => PostAsync($"finance/salaries/{id}/pay", new { payment_date = Day(paymentDate) });

    // ---- журнал действий ----

    public Task<List<AuditLogEntry>> GetAllAuditAsync(int limit = 100, DateTime? fromDate = null,
        DateTime? toDate = null, int? employeeId = null)
        => GetListAsync<AuditLogEntry>(Query("audit", ("limit", limit), ("date_from", fromDate),
            ("date_to", toDate), ("employee_id", employeeId)));

    // ---- аналитика и отчёты ----

    /// <summary>
    /// An analytics reply read as raw JSON. The name may hold a path ("order-cost/15"); pairs
    /// with a null value are left out of the query.
    /// </summary>
    public Task<JsonElement> GetInsightAsync(string name, IEnumerable<KeyValuePair<string, string?>>? query = null)
        => GetJsonAsync(Query("insights/" + name, query));

    /// <summary>A stock report (free-stock, consumption, dead-stock, forecast, purchases) as raw JSON.</summary>
    public Task<JsonElement> GetStockReportAsync(string report, IEnumerable<KeyValuePair<string, string?>>? query = null)
        => GetJsonAsync(Query("stock/reports/" + report, query));

    // ---- склад: номенклатура ----

    public Task<List<StockCategory>> GetStockCategoriesAsync(bool includeInactive = false)
        => GetListAsync<StockCategory>(Query("stock/categories", ("include_inactive", includeInactive)));

    public Task<List<StockItem>> GetStockItemsAsync(string? search = null, int? categoryId = null, bool includeInactive = false)
        => GetListAsync<StockItem>(Query("stock/items", ("search", search), ("category_id", categoryId),
            ("include_inactive", includeInactive)));

    public Task<StockItem?> CreateStockItemAsync(StockItemCreate item) => PostAsync<StockItem>("stock/items", item);

    public Task<StockItem?> UpdateStockItemAsync(int id, StockItemUpdate item) => PutAsync<StockItem>($"stock/items/{id}", item);

    // ---- склад: партии и движения ----

    /// <param name="filter">Scope: "all", "free" or "reserved".</param>
    /// <param name="search">Text to look for in item, supplier, barcode or order.</param>
    /// <param name="all">True also lists lots with nothing left.</param>
    public Task<List<StockLot>> GetStockLotsAsync(string? filter = null, string? search = null, bool all = false,
        int? itemId = null, string? type = null)
        => GetListAsync<StockLot>(Query("stock/lots", ("filter", filter), ("search", search), ("all", all),
            ("item_id", itemId), ("type", type)));

    public Task<StockLotDetail?> GetStockLotAsync(int lotId) => GetAsync<StockLotDetail>($"stock/lots/{lotId}");

    public Task<StockLotDetail?> CreateStockLotAsync(StockLotCreate lot) => PostAsync<StockLotDetail>("stock/lots", lot);

    /// <summary>Returns the lot with its new balance.</summary>
    public Task<StockLotDetail?> AddStockMovementAsync(int lotId, StockMovementCreate movement)
        => PostAsync<StockLotDetail>($"stock/lots/{lotId}/movements", movement);

    /// <summary>Newest first, at most limit; null filters are not sent.</summary>
    public Task<List<StockMovement>> GetStockMovementsAsync(int? lotId = null, int? itemId = null, int? orderId = null,
        int limit = 300)
        => GetListAsync<StockMovement>(Query("stock/movements", ("lot_id", lotId), ("item_id", itemId),
            ("order_id", orderId), ("limit", limit)));

    // ---- склад: инвентаризация ----

    public Task<List<StockInventory>> GetStockInventoriesAsync() => GetListAsync<StockInventory>("stock/inventories");

    public Task<StockInventory?> GetStockInventoryAsync(int id) => GetAsync<StockInventory>($"stock/inventories/{id}");

    /// <summary>A null category counts all free stock.</summary>
    public Task<StockInventory?> StartStockInventoryAsync(int? categoryId)
        => PostAsync<StockInventory>("stock/inventories", new { category_id = categoryId });

    /// <summary>A null count clears the line's count (not the same as zero).</summary>
    public Task<StockInventory?> SetInventoryLineCountAsync(int inventoryId, int lineId, decimal? counted)
        => PutAsync<StockInventory>($"stock/inventories/{inventoryId}/lines/{lineId}",
            new { counted_quantity = counted });

    public Task<StockInventory?> ConfirmStockInventoryAsync(int id) => PostAsync<StockInventory>($"stock/inventories/{id}/confirm");

    public Task<StockInventory?> CancelStockInventoryAsync(int id) => PostAsync<StockInventory>($"stock/inventories/{id}/cancel");

    // ---- склад: потребности заказа ----

    public Task<StockNeed?> CreateStockNeedAsync(StockNeedCreate need) => PostAsync<StockNeed>("stock/needs", need);

    public Task<StockNeed?> OrderStockNeedAsync(int needId, StockNeedOrderRequest request)
        => PostAsync<StockNeed>($"stock/needs/{needId}/order", request);

    public Task<StockNeed?> ReceiveStockNeedAsync(int needId, StockNeedReceiveRequest request)
        => PostAsync<StockNeed>($"stock/needs/{needId}/receive", request);

    public Task<StockNeed?> IssueStockNeedAsync(int needId, StockNeedIssueRequest request)
        => PostAsync<StockNeed>($"stock/needs/{needId}/issue", request);

    public Task<StockNeed?> TakeStockNeedFromStockAsync(int needId, StockNeedFromStockRequest request)
        => PostAsync<StockNeed>($"stock/needs/{needId}/from-stock", request);

    public Task<StockNeed?> CancelStockNeedAsync(int needId) => PostAsync<StockNeed>($"stock/needs/{needId}/cancel");

    public Task DeleteStockNeedAsync(int needId) => DeleteAsync($"stock/needs/{needId}");

    public Task<StockNeedLeftoverInfo?> GetStockNeedLeftoverAsync(int needId)
        => GetAsync<StockNeedLeftoverInfo>($"stock/needs/{needId}/leftover");

    public Task<StockNeedLeftoverResult?> ResolveStockNeedLeftoverAsync(int needId, StockNeedLeftoverRequest request)
        => PostAsync<StockNeedLeftoverResult>($"stock/needs/{needId}/leftover", request);

    // ---- файлы ----

    /// <summary>
    /// A printable document (PDF) by its path, e.g. "order/15/quote", "lot/3/receipt",
    /// "inventory/2" or "writeoff?date_from=2026-01-01".
    /// </summary>
    public async Task<byte[]> DownloadDocumentAsync(string path)
    {
        using var response = await SendAsync(HttpMethod.Get, "documents/" + path, null);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadAsByteArrayAsync();
    }

    /// <summary>The server's newest database backup, with the file name the server gives it.</summary>
    public async Task<(byte[] Content, string? FileName)> DownloadBackupAsync()
    {
        using var response = await SendAsync(HttpMethod.Get, "backup/latest", null);
        await EnsureSuccessAsync(response);
        var disposition = response.Content.Headers.ContentDisposition;
        var fileName = (disposition?.FileNameStar ?? disposition?.FileName)?.Trim('"');
        return (await response.Content.ReadAsByteArrayAsync(), fileName);
    }

    /// <summary>The newest client version the server offers; needs no login.</summary>
    public async Task<UpdateInfo?> GetLatestClientVersionAsync()
    {
        using var response = await SendAsync(HttpMethod.Get, "updates/latest", null, withToken: false);
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.NoContent) return null;
        await EnsureSuccessAsync(response, withToken: false);
        return await ReadAsync<UpdateInfo>(response);
    }

    // ---- помощники ----

    private async Task<T?> GetAsync<T>(string path)
    {
        using var response = await SendAsync(HttpMethod.Get, path, null);
        await EnsureSuccessAsync(response);
        return await ReadAsync<T>(response);
    }

    /// <summary>A list reply; an empty body or JSON null gives an empty list, never null.</summary>
    private async Task<List<T>> GetListAsync<T>(string path) => await GetAsync<List<T>>(path) ?? new List<T>();

    /// <summary>The reply as a JsonElement that outlives its document.</summary>
    private async Task<JsonElement> GetJsonAsync(string path)
    {
        using var response = await SendAsync(HttpMethod.Get, path, null);
        await EnsureSuccessAsync(response);
        using var doc = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync());
        return doc.RootElement.Clone();
    }

    private async Task<T?> PostAsync<T>(string path, object? body = null)
    {
        using var response = await SendAsync(HttpMethod.Post, path, body);
        await EnsureSuccessAsync(response);
        return await ReadAsync<T>(response);
    }

    private async Task PostAsync(string path, object? body = null)
    {
        using var response = await SendAsync(HttpMethod.Post, path, body);
        await EnsureSuccessAsync(response);
    }

    private async Task<T?> PutAsync<T>(string path, object? body)
    {
        using var response = await SendAsync(HttpMethod.Put, path, body);
        await EnsureSuccessAsync(response);
        return await ReadAsync<T>(response);
    }

    private async Task PutAsync(string path, object? body)
    {
        using var response = await SendAsync(HttpMethod.Put, path, body);
        await EnsureSuccessAsync(response);
    }

    private async Task DeleteAsync(string path)
    {
        using var response = await SendAsync(HttpMethod.Delete, path, null);
        await EnsureSuccessAsync(response);
    }

    /// <summary>
    /// Sends one request. A body that is already HttpContent goes as is, anything else as JSON.
    /// The token is added when there is one and withToken is set.
    /// </summary>
    private Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, bool withToken = true)
    {
        var request = new HttpRequestMessage(method, path);
        if (withToken && _token != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        if (body is HttpContent content)
            request.Content = content;
        else if (body != null)
            request.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), Json),
                Encoding.UTF8, "application/json");
        return _http.SendAsync(request);
    }

    /// <summary>
    /// Throws with the server's error text. A 401 on a call made with the token also raises
    /// SessionExpired.
    /// </summary>
    private async Task EnsureSuccessAsync(HttpResponseMessage response, bool withToken = true)
    {
        if (response.IsSuccessStatusCode) return;
        if (response.StatusCode == HttpStatusCode.Unauthorized && withToken && _token != null)
            SessionExpired?.Invoke(this, EventArgs.Empty);
        var text = await ErrorTextAsync(response);
        throw new HttpRequestException(text, null, response.StatusCode);
    }

    /// <summary>
    /// The "error" string of a JSON error body, else the body itself, else the status code.
    /// </summary>
    private static async Task<string> ErrorTextAsync(HttpResponseMessage response)
    {
        var body = (await response.Content.ReadAsStringAsync()).Trim();
        if (body.StartsWith('{'))
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
                    return error.GetString()!;
            }
            catch (JsonException)
            {
            }
        }
        return body.Length > 0 ? body : $"Сервер ответил {(int)response.StatusCode} ({response.ReasonPhrase})";
    }

    private static async Task<T?> ReadAsync<T>(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text, Json);
    }

    private static string Query(string path, params (string Key, object? Value)[] pairs)
        => Query(path, pairs.Select(p => new KeyValuePair<string, string?>(p.Key, Format(p.Value))));

    /// <summary>Appends the pairs whose value is not null as a query string.</summary>
    private static string Query(string path, IEnumerable<KeyValuePair<string, string?>>? pairs)
    {
        var parts = (pairs ?? Enumerable.Empty<KeyValuePair<string, string?>>())
            .Where(p => p.Value != null)
            .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value!))
            .ToList();
        return parts.Count == 0 ? path : path + "?" + string.Join("&", parts);
    }

    /// <summary>Dates go as "yyyy-MM-dd", booleans as true/false, numbers in invariant form.</summary>
    private static string? Format(object? value) => value switch
    {
        null => null,
        DateTime d => Day(d),
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()
    };

    private static string Day(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static string Esc(string segment) => Uri.EscapeDataString(segment);
}
