// Stand-in for the workshop's CRM server: the HTTP routes that ApiService calls, over the in-memory store.
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using FurnitureCrm.Core.Models;
using static CrmServer.Store;

namespace CrmServer;

public static class ServerApp
{
    private static readonly string[] Open = { "/auth/login", "/company/public", "/updates/" };

    /// <summary>Builds the server from command-line style arguments (--urls, --Crm:UpdatesFolder=…); the caller runs or starts it.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args, ContentRootPath = Path.GetDirectoryName(typeof(ServerApp).Assembly.Location),
        });
        var s = new Store(builder.Configuration.GetSection("Crm").Get<CrmOptions>() ?? new CrmOptions());
        builder.Services.AddSingleton(s);
        var app = builder.Build();
        var gate = new SemaphoreSlim(1, 1);

        // One request at a time over the store; refusals become {"error": text}; every route but the open ones needs a token.
        app.Use(async (c, next) =>
        {
            await gate.WaitAsync();
            try
            {
                query.Value = c.Request.Query;
                if (!Open.Any(p => c.Request.Path.StartsWithSegments(p.TrimEnd('/'))))
                {
                    var auth = c.Request.Headers.Authorization.ToString();
                    s.Who = s.Authenticate(auth.StartsWith("Bearer ") ? auth[7..].Trim() : null)
                        ?? throw new ApiError(401, "Сессия истекла, войдите снова");
                }
                await next(c);
            }
            catch (Exception ex) when (ex is ApiError or BadHttpRequestException or JsonException or FormatException)
            {
                c.Response.StatusCode = ex is ApiError e ? e.Status : 400;
                await c.Response.WriteAsJsonAsync(new { error = ex is ApiError ? ex.Message : "Неверный запрос: " + ex.Message });
            }
            finally { gate.Release(); }
        });

        MapAccount(app, s);
        MapOrders(app, s);
        MapPeople(app, s);
        MapStock(app, s);
        MapFiles(app, s);
        return app;
    }

    /// <summary>The query of the request being served.</summary>
    private static readonly AsyncLocal<IQueryCollection> query = new();
    private static string? Q(string key) => query.Value?[key].FirstOrDefault() is { Length: > 0 } v ? v : null;
    private static int? QI(string key) => Q(key) is { } v ? int.Parse(v, CultureInfo.InvariantCulture) : null;
    private static bool QB(string key) => Q(key) == "true";
    private static DateTime? QD(string key) => Day(Q(key));
    private static bool InPeriod(string? date) => InRange(date, QD("date_from"), QD("date_to"));
    private static string? S(JsonElement e, string key) => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>The route answers 403 unless the signed-in role has one of the keys (admin has all).</summary>
    private static RouteHandlerBuilder Need(this RouteHandlerBuilder b, params string[] keys) =>
        b.AddEndpointFilter(async (ctx, next) =>
        {
            var s = ctx.HttpContext.RequestServices.GetRequiredService<Store>();
            if (!keys.Any(k => s.Can(s.Who, k))) throw new ApiError(403, $"Недостаточно прав: {string.Join(" или ", keys)}");
            return await next(ctx);
        });

    // --- sign-in, rights, roles, departments, company, audit

    private static void MapAccount(WebApplication app, Store s)
    {
        app.MapPost("/auth/login", (JsonElement b) =>
            s.Login(S(b, "username"), S(b, "password")) is { } auth ? Results.Ok(auth) : Results.Json(new { error = "Неверный логин или пароль" }, statusCode: 401));
        app.MapGet("/account/me/permissions", () => new MyPermissions { Permissions = s.PermissionsOf(s.Who) });
        app.MapGet("/permissions", () => s.Permissions);

        // Role and workshop bodies carry the JSON names of RoleInfo and Department, so they are read as those models.
        RoleInfo Role(string code) => Found(s.Roles.FirstOrDefault(r => r.Code == code), $"Роль {code}");
        app.MapGet("/roles", () => s.Roles.Select(r => { r.Employees = s.Employees.Count(e => e.Role == r.Code); return r; }).ToList());
        app.MapPost("/roles", (RoleInfo b) =>
        {
            var name = (b.Name ?? "").Trim();
            if (name.Length == 0) throw new ApiError(422, "Укажите название роли");
            if (s.Roles.Any(r => r.Name == name)) throw new ApiError(409, $"Роль «{name}» уже есть");
            var role = new RoleInfo { Code = "role" + s.Next("role"), Name = name, Description = b.Description, IsWorker = b.IsWorker, Permissions = Keys(s, b.Permissions) ?? new() };
            s.Roles.Add(role);
            s.Log("create", "role", null, $"Роль «{name}» ({role.Code})");
            return role;
        }).Need("settings.system");
        app.MapPut("/roles/{code}", (string code, RoleInfo b) =>
        {
            var role = Role(code);
            role.Name = b.Name?.Trim() is { Length: > 0 } n ? n : role.Name;
            role.Description = b.Description;
            if (!role.IsSystem) role.IsWorker = b.IsWorker;
            if (code != "admin" && Keys(s, b.Permissions) is { } keys) role.Permissions = keys;
            s.Log("update", "role", null, $"Роль «{role.Name}» ({code}): {string.Join(", ", role.Permissions ?? new())}");
        }).Need("settings.system");
        app.MapDelete("/roles/{code}", (string code) =>
        {
            var role = Role(code);
            if (role.IsSystem) throw new ApiError(409, $"Системную роль «{role.Name}» удалить нельзя");
            if (s.Employees.Count(e => e.Role == code) is > 0 and var used)
                throw new ApiError(409, $"Роль «{role.Name}» назначена сотрудникам ({used}) — сначала смените им роль");
            s.Roles.Remove(role);
            s.Log("delete", "role", null, $"Удалена роль «{role.Name}»");
        }).Need("settings.system");

        Department Dept(string code) => Found(s.Departments.FirstOrDefault(x => x.Code == code), $"Цех {code}");
        app.MapGet("/departments", () => s.Departments.Where(d => QB("include_inactive") || d.IsActive).OrderBy(d => d.SortOrder).Select(d =>
        {
            d.Tasks = s.Tasks.Count(t => t.Department == d.Code);
            d.Employees = s.Employees.Count(e => e.Department == d.Code);
            return d;
        }).ToList());
        app.MapPost("/departments", (Department b) =>
        {
            if (string.IsNullOrWhiteSpace(b.Name)) throw new ApiError(422, "Укажите название цеха");
            var d = new Department { Code = "dept" + s.Next("department"), Name = b.Name.Trim(), ShortName = b.ShortName ?? "", Icon = b.Icon, SortOrder = s.Departments.Count + 1 };
            s.Departments.Add(d);
            s.Log("create", "department", null, $"Цех «{d.Name}» ({d.Code})");
            return d;
        }).Need("settings.system");
        app.MapPut("/departments/{code}", (string code, Department b) =>
        {
            var d = Dept(code);
            d.Name = b.Name?.Trim() is { Length: > 0 } n ? n : d.Name;
            d.ShortName = b.ShortName ?? ""; d.Icon = b.Icon; d.SortOrder = b.SortOrder; d.IsActive = b.IsActive;
            s.Log("update", "department", null, $"Цех «{d.Name}» ({code}){(d.IsActive ? "" : ", не работает")}");
        }).Need("settings.system");
        app.MapDelete("/departments/{code}", (string code) =>
        {
            var d = Dept(code);
            if (s.Tasks.Any(t => t.Department == code) || s.Employees.Any(e => e.Department == code))
                throw new ApiError(409, $"Цех «{d.Name}» используется — его можно только отключить");
            s.Departments.Remove(d);
            s.Log("delete", "department", null, $"Удалён цех «{d.Name}»");
        }).Need("settings.system");

        CompanyInfo Company() { s.Company.HasLogo = s.Logo != null; return s.Company; }
        app.MapGet("/company/public", Company);
        app.MapGet("/company", Company);
        app.MapPut("/company", (CompanyInfo info) =>
        {
            if (string.IsNullOrWhiteSpace(info.CompanyName)) throw new ApiError(422, "Укажите название компании");
            info.Timezones = s.Company.Timezones;
            s.Company = info;
            s.Log("update", "company", null, $"Реквизиты компании «{info.CompanyName}»");
            return Company();
        }).Need("settings.company");
        app.MapGet("/company/logo", () => s.Logo == null ? Results.NotFound(new { error = "Логотипа нет" }) : Results.File(s.Logo, "image/png"));
        app.MapPut("/company/logo", async (HttpContext c) =>
        {
            using var ms = new MemoryStream();
            await c.Request.Body.CopyToAsync(ms);
            if (ms.Length == 0) throw new ApiError(422, "Пустой файл логотипа");
            s.Logo = ms.ToArray();
            s.Log("update", "company", null, $"Загружен логотип ({s.Logo.Length} байт)");
            return Company();
        }).Need("settings.company");
        app.MapDelete("/company/logo", () => { s.Logo = null; s.Log("delete", "company", null, "Логотип удалён"); }).Need("settings.company");

        app.MapGet("/audit", () => s.Audit
            .Where(a => InPeriod(a.CreatedAt) || (Q("date_from") ?? Q("date_to")) == null)
            .Where(a => QI("employee_id") is not { } id || a.EmployeeId == id)
            .OrderByDescending(a => a.Id).Take(QI("limit") ?? 100).ToList()).Need("audit.view", "settings.system");
    }

    private static List<string>? Keys(Store s, List<string>? keys)
    {
        var unknown = keys?.Where(k => s.Permissions.All(x => x.Key != k)).ToList();
        return unknown is not { Count: > 0 } ? keys?.Distinct().ToList() : throw new ApiError(422, $"Неизвестные права: {string.Join(", ", unknown)}");
    }

    // --- orders, tasks, insights

    private static void MapOrders(WebApplication app, Store s)
    {
        app.MapGet("/orders", () => s.FindOrders(Q("status"), Q("search")).ToList()).Need("orders.view");
        app.MapGet("/orders/{id:int}", (int id) => s.OrderById(id)).Need("orders.view", "tasks.execute");
        app.MapPost("/orders", (Order o) => s.SaveOrder(null, o)).Need("orders.edit");
        app.MapPut("/orders/{id:int}", (int id, Order o) => s.SaveOrder(id, o)).Need("orders.edit");
        app.MapPut("/orders/{id:int}/payment-status", (int id, JsonElement b) => s.SetPayment(id, S(b, "field") ?? "", S(b, "value") ?? "")).Need("orders.edit", "finance.edit");
        app.MapGet("/orders/{id:int}/tasks", (int id) => s.Tasks.Where(t => t.OrderId == s.OrderById(id).Id).OrderBy(t => t.Id).ToList()).Need("orders.view", "tasks.execute");
        app.MapGet("/orders/{id:int}/audit", (int id) => s.Audit.Where(a => a.EntityType == "order" && a.EntityId == id)
            .OrderByDescending(a => a.Id).Take(QI("limit") ?? 50).ToList()).Need("orders.view");
        // Material lines of old orders, as sent with the order; orders made in the desktop have needs instead.
        app.MapGet("/orders/{id:int}/materials", (int id) => s.OrderById(id).Materials ?? new List<OrderMaterial>()).Need("orders.view");
        app.MapGet("/orders/{id:int}/needs", (int id) => s.Needs.Where(n => n.OrderId == s.OrderById(id).Id).OrderBy(n => n.Id).ToList()).Need("stock.view");

        app.MapGet("/tasks", () => s.Tasks
            .Where(t => (Q("department") ?? t.Department) == t.Department && (Q("status") ?? t.Status) == t.Status)
            .OrderBy(t => t.Status == "completed").ThenByDescending(t => t.Priority).ThenBy(t => t.Id).ToList()).Need("tasks.execute", "tasks.manage");
        app.MapPost("/tasks", (ProductionTaskCreate t) => s.CreateTask(t)).Need("tasks.manage");
        app.MapPost("/tasks/{id:int}/start", (int id) => s.MoveTask(id, "in_progress")).Need("tasks.execute", "tasks.manage");
        app.MapPost("/tasks/{id:int}/complete", (int id) => s.MoveTask(id, "completed")).Need("tasks.execute", "tasks.manage");

        app.MapGet("/insights/order-cost/{id:int}", (int id) => Insights.OrderCost(s, id)).Need("analytics.view");
        app.MapGet("/insights/overview", () => Insights.Overview(s, QD("date_from"), QD("date_to"), QD("prev_from"), QD("prev_to"))).Need("analytics.view");
        app.MapGet("/insights/monthly", () => Insights.Monthly(s, QI("months") ?? 12)).Need("analytics.view");
        app.MapGet("/insights/staff", () => Insights.Staff(s, QD("date_from"), QD("date_to"))).Need("analytics.view");
        app.MapGet("/insights/workload", () => Insights.Workload(s)).Need("analytics.view");
        app.MapGet("/insights/margins", () => Insights.Margins(s, QD("date_from"), QD("date_to"), QB("only_completed"))).Need("analytics.view");
    }

    // --- clients, employees, finance

    private static void MapPeople(WebApplication app, Store s)
    {
        app.MapGet("/clients", () => s.Clients
            .Where(x => Q("search")?.Trim() is not { Length: > 0 } q || x.Name.Has(q) || x.Phone.Has(q) || x.Email.Has(q))
            .OrderBy(x => x.Name).ToList()).Need("clients.view");
        app.MapGet("/clients/{id:int}/orders", (int id) => s.Orders.Where(o => o.ClientId == id).OrderByDescending(o => o.Id).ToList()).Need("clients.view");
        Client SaveClient(int? id, ClientCreate b)
        {
            if (string.IsNullOrWhiteSpace(b.Name) || string.IsNullOrWhiteSpace(b.Phone)) throw new ApiError(422, "Укажите имя и телефон клиента");
            if (s.Clients.Any(x => x.Phone == b.Phone.Trim() && x.Id != id)) throw new ApiError(409, $"Клиент с телефоном {b.Phone} уже есть");
            var x = id == null ? new Client { Id = s.Next("client") } : Found(s.Clients.FirstOrDefault(x => x.Id == id), $"Клиент #{id}");
            x.Name = b.Name.Trim(); x.Phone = b.Phone.Trim(); x.Email = b.Email; x.Address = b.Address; x.Notes = b.Notes;
            if (id == null) s.Clients.Add(x);
            s.Log(id == null ? "create" : "update", "client", x.Id, $"Клиент «{x.Name}», {x.Phone}");
            return x;
        }
        app.MapPost("/clients", (ClientCreate b) => SaveClient(null, b)).Need("clients.edit");
        app.MapPut("/clients/{id:int}", (int id, ClientUpdate b) =>
            SaveClient(id, new ClientCreate { Name = b.Name, Phone = b.Phone, Email = b.Email, Address = b.Address, Notes = b.Notes })).Need("clients.edit");

        app.MapGet("/employees", () => s.Employees
            .Where(e => (Q("department") ?? e.Department) == e.Department)
            .Where(e => Q("is_active") is { } a ? e.IsActive == (a == "true") : QB("include_inactive") || e.IsActive)
            .Where(e => Q("show_system") != "false" || e.Role != "admin")
            .OrderBy(e => e.Name).ToList());
        void Check(int? id, string? username, string? role)
        {
            if (username != null && s.Employees.Any(e => e.Username == username && e.Id != id)) throw new ApiError(409, $"Логин «{username}» уже занят");
            if (role != null && s.Roles.All(r => r.Code != role)) throw new ApiError(422, $"Нет роли «{role}»");
        }
        EmployeeOut Employee(int id) => Found(s.Employees.FirstOrDefault(x => x.Id == id), $"Сотрудник #{id}");
        app.MapPost("/employees", (EmployeeCreate b) =>
        {
            if (string.IsNullOrWhiteSpace(b.Name) || string.IsNullOrWhiteSpace(b.Username) || string.IsNullOrEmpty(b.Password))
                throw new ApiError(422, "Укажите имя, логин и пароль");
            Check(null, b.Username.Trim(), b.Role);
            var e = new EmployeeOut { Id = s.Next("employee"), Name = b.Name.Trim(), Department = b.Department, Phone = b.Phone, Username = b.Username.Trim(), Role = b.Role, IsActive = true };
            s.Employees.Add(e);
            s.Passwords[e.Id] = b.Password;
            s.Log("create", "employee", e.Id, $"Сотрудник «{e.Name}» ({e.Username}, {e.Role})");
            return e;
        }).Need("employees.manage");
        app.MapPut("/employees/{id:int}", (int id, EmployeeUpdate b) =>
        {
            var e = Employee(id);
            Check(id, b.Username?.Trim(), b.Role);
            s.SetActive(e, b.IsActive);
            e.Name = b.Name?.Trim() ?? e.Name; e.Department = b.Department ?? e.Department; e.Phone = b.Phone;
            e.Username = b.Username?.Trim() ?? e.Username; e.Role = b.Role ?? e.Role;
            if (!string.IsNullOrEmpty(b.Password)) s.Passwords[id] = b.Password;
            s.Log("update", "employee", id, $"Сотрудник «{e.Name}» ({e.Username}, {e.Role})");
            return e;
        }).Need("employees.manage");
        app.MapPost("/employees/{id:int}/activate", (int id) => s.SetActive(Employee(id), true)).Need("employees.manage");
        app.MapPost("/employees/{id:int}/deactivate", (int id) => s.SetActive(Employee(id), false)).Need("employees.manage");

        app.MapGet("/finance/summary", () =>
        {
            decimal income = s.Incomes.Where(i => InPeriod(i.PaymentDate)).Sum(i => i.Amount);
            decimal expenses = s.Expenses.Where(e => InPeriod(e.ExpenseDate)).Sum(e => e.Amount);
            decimal salaries = s.Salaries.Where(x => InPeriod(x.PaymentDate ?? x.PeriodEnd)).Sum(x => x.Amount);
            var orders = s.Orders.Where(o => InPeriod(o.AcceptedDate)).ToList();
            return new FinanceSummary
            {
                TotalIncome = income, TotalExpenses = expenses, TotalSalaries = salaries, Profit = income - expenses - salaries,
                OrdersCount = orders.Count, AvgOrderValue = orders.Count > 0 ? Math.Round(orders.Sum(Price) / orders.Count, 2) : 0m,
                PeriodStart = Q("date_from") ?? "", PeriodEnd = Q("date_to") ?? "",
            };
        }).Need("finance.view");
        app.MapGet("/finance/income", () => s.Incomes.Where(i => InPeriod(i.PaymentDate)).OrderByDescending(i => i.PaymentDate).ToList()).Need("finance.view");
        app.MapGet("/finance/expenses", () => s.Expenses.Where(e => InPeriod(e.ExpenseDate)).OrderByDescending(e => e.ExpenseDate).ToList()).Need("finance.view");
        app.MapGet("/finance/salaries", () => s.Salaries.Where(x => InPeriod(x.PaymentDate ?? x.PeriodEnd)).OrderByDescending(x => x.Id).ToList()).Need("finance.view");
        app.MapGet("/finance/expense-categories", () => ExpenseCategories).Need("finance.view");
        app.MapPost("/finance/income", (Income b) =>
        {
            s.OrderById(b.OrderId);
            Positive(b.Amount);
            b.Id = s.Next("income");
            if (string.IsNullOrEmpty(b.PaymentDate)) b.PaymentDate = Today;
            s.Incomes.Add(b);
            s.Log("create", "order", b.OrderId, $"Оплата #{b.Id}: {b.Amount:0.##} ₽ ({b.PaymentType})");
        }).Need("finance.edit");
        app.MapPost("/finance/expenses", (Expense b) =>
        {
            Positive(b.Amount);
            if (string.IsNullOrWhiteSpace(b.Description)) throw new ApiError(422, "Укажите, на что расход");
            if (b.OrderId != null) s.OrderById(b.OrderId.Value);
            b.Id = s.Next("expense");
            b.EmployeeName = s.EmployeeName(b.EmployeeId);
            if (string.IsNullOrEmpty(b.ExpenseDate)) b.ExpenseDate = Today;
            s.Expenses.Add(b);
            s.Log("create", "expense", b.Id, $"Расход #{b.Id}: {b.Amount:0.##} ₽, {b.Category}");
        }).Need("finance.edit");
        app.MapPost("/finance/salaries", (Salary b) =>
        {
            b.EmployeeName = s.EmployeeName(b.EmployeeId) ?? throw new ApiError(422, "Выберите сотрудника");
            Positive(b.Amount);
            b.Id = s.Next("salary");
            if (b.IsPaid) b.PaymentDate ??= Today;
            s.Salaries.Add(b);
            s.Log("create", "salary", b.Id, $"Зарплата #{b.Id}: {b.EmployeeName}, {b.Amount:0.##} ₽");
        }).Need("finance.manage");
        app.MapPost("/finance/salaries/{id:int}/pay", (int id, JsonElement b) =>
        {
            var x = Found(s.Salaries.FirstOrDefault(y => y.Id == id), $"Зарплата #{id}");
            if (x.IsPaid) throw new ApiError(409, $"Зарплата #{id} уже выплачена {x.PaymentDate}");
            x.IsPaid = true; x.PaymentDate = S(b, "payment_date") ?? Today;
            s.Log("pay", "salary", id, $"Выплачена зарплата #{id}: {x.EmployeeName}, {x.Amount:0.##} ₽");
        }).Need("finance.manage");
        app.MapDelete("/finance/income/{id:int}", (int id) =>
        {
            var i = Found(s.Incomes.FirstOrDefault(x => x.Id == id), $"Оплата #{id}");
            s.Incomes.Remove(i);
            s.Log("delete", "order", i.OrderId, $"Удалена оплата #{id} на {i.Amount:0.##} ₽");
        }).Need("finance.manage");
        app.MapDelete("/finance/expenses/{id:int}", (int id) =>
        {
            var e = Found(s.Expenses.FirstOrDefault(x => x.Id == id), $"Расход #{id}");
            s.Expenses.Remove(e);
            s.Log("delete", "expense", id, $"Удалён расход #{id} на {e.Amount:0.##} ₽");
        }).Need("finance.manage");
    }

    private static void Positive(decimal amount)
    {
        if (amount <= 0) throw new ApiError(422, "Сумма должна быть больше нуля");
    }

    // --- stock

    private static void MapStock(WebApplication app, Store s)
    {
        app.MapGet("/stock/categories", () => s.Categories).Need("stock.view");
        app.MapGet("/stock/items", () => s.Items
            .Where(i => (QB("include_inactive") || i.IsActive) && (QI("category_id") ?? i.CategoryId) == i.CategoryId)
            .Where(i => Q("search")?.Trim() is not { Length: > 0 } q || new[] { i.Name, i.Sku, i.Collection, i.Variant }.Any(f => f.Has(q)))
            .OrderBy(i => i.CategoryName).ThenBy(i => i.Name).ToList()).Need("stock.view");
        app.MapPost("/stock/items", (StockItemUpdate b) => s.SaveItem(null, b)).Need("stock.edit");
        app.MapPut("/stock/items/{id:int}", (int id, StockItemUpdate b) => s.SaveItem(id, b)).Need("stock.edit");

        app.MapGet("/stock/lots", () => s.FindLots(Q("filter"), Q("search"), QB("all"), QI("item_id")).ToList()).Need("stock.view");
        app.MapGet("/stock/lots/{id:int}", (int id) => s.Detail(s.LotById(id))).Need("stock.view");
        app.MapPost("/stock/lots", (StockLotCreate b) => s.Detail(s.ReceiveLot(b, "Приход"))).Need("stock.edit");
        app.MapPost("/stock/lots/{id:int}/movements", (int id, StockMovementCreate b) => s.AddMovement(id, b)).Need("stock.edit");
        app.MapGet("/stock/movements", () => s.Movements
            .Where(m => (QI("lot_id") ?? m.LotId) == m.LotId && (QI("order_id") is not { } o || m.OrderId == o))
            .Where(m => QI("item_id") is not { } i || s.LotById(m.LotId).ItemId == i)
            .OrderByDescending(m => m.Id).Take(QI("limit") ?? 300).ToList()).Need("stock.view");

        app.MapGet("/stock/inventories", () => s.Inventories.OrderByDescending(i => i.Id).Select(s.Counted).ToList()).Need("stock.view");
        app.MapGet("/stock/inventories/{id:int}", (int id) => s.Counted(s.InventoryById(id))).Need("stock.view");
        app.MapPost("/stock/inventories", (JsonElement b) =>
            s.StartInventory(b.TryGetProperty("category_id", out var cat) && cat.ValueKind == JsonValueKind.Number ? cat.GetInt32() : null)).Need("stock.edit");
        app.MapPut("/stock/inventories/{id:int}/lines/{line:int}", (int id, int line, JsonElement b) =>
            s.SetCount(id, line, b.TryGetProperty("counted_quantity", out var q) && q.ValueKind == JsonValueKind.Number ? q.GetDecimal() : null)).Need("stock.edit");
        app.MapPost("/stock/inventories/{id:int}/confirm", (int id) => s.CloseInventory(id, true)).Need("stock.inventory_confirm");
        app.MapPost("/stock/inventories/{id:int}/cancel", (int id) => s.CloseInventory(id, false)).Need("stock.edit");

        app.MapPost("/stock/needs", (StockNeedCreate b) => s.CreateNeed(b)).Need("stock.edit", "orders.edit");
        app.MapPost("/stock/needs/{id:int}/order", (int id, StockNeedOrderRequest b) => s.OrderNeed(id, b)).Need("stock.edit");
        app.MapPost("/stock/needs/{id:int}/receive", (int id, StockNeedReceiveRequest b) => s.ReceiveNeed(id, b)).Need("stock.edit");
        app.MapPost("/stock/needs/{id:int}/issue", (int id, StockNeedIssueRequest b) => s.IssueNeed(id, b)).Need("stock.edit");
        app.MapPost("/stock/needs/{id:int}/from-stock", (int id, StockNeedFromStockRequest b) => s.TakeFromStock(id, b)).Need("stock.edit");
        app.MapPost("/stock/needs/{id:int}/cancel", (int id) => s.CancelNeed(id)).Need("stock.edit", "orders.edit");
        app.MapDelete("/stock/needs/{id:int}", (int id) => s.DeleteNeed(id)).Need("stock.edit", "orders.edit");
        app.MapGet("/stock/needs/{id:int}/leftover", (int id) => s.LeftoverInfo(id)).Need("stock.view");
        app.MapPost("/stock/needs/{id:int}/leftover", (int id, StockNeedLeftoverRequest b) => s.ResolveLeftover(id, b.Action)).Need("stock.edit");

        app.MapGet("/stock/reports/free-stock", () => Insights.FreeStock(s, QI("category_id"))).Need("stock.reports");
        app.MapGet("/stock/reports/consumption", () => Insights.Consumption(s, QD("date_from"), QD("date_to"))).Need("stock.reports");
        app.MapGet("/stock/reports/purchases", () => Insights.Purchases(s, Q("scope"))).Need("stock.reports");
        app.MapGet("/stock/reports/dead-stock", () => Insights.DeadStock(s, QI("days") ?? 90)).Need("stock.reports");
        app.MapGet("/stock/reports/forecast", () => Insights.Forecast(s)).Need("stock.reports");
    }

    // --- documents, backup, updates

    private static void MapFiles(WebApplication app, Store s)
    {
        app.MapGet("/documents/{**path}", (string path) => Results.File(Pdf.Build(Documents.Render(s, path, QD("date_from"), QD("date_to"))),
            "application/pdf", path.Replace('/', '-') + ".pdf")).Need("print.use", "stock.view", "orders.view");

        app.MapGet("/backup/latest", () => Results.File(JsonSerializer.SerializeToUtf8Bytes(s), "application/json", $"crm-backup-{DateTime.Now:yyyyMMdd-HHmmss}.json"))
            .Need("backup.view");

        // The newest installer in the folder the Crm:UpdatesFolder setting names; its version is read from the file name.
        (string File, Version Version)? Newest() => !Directory.Exists(s.Options.UpdatesFolder) ? null
            : Directory.EnumerateFiles(Path.GetFullPath(s.Options.UpdatesFolder)).Where(f => Path.GetExtension(f).ToLowerInvariant() == ".exe")
                .Select(f => (f, m: Regex.Match(Path.GetFileName(f), @"\d+(\.\d+){1,3}"))).Where(x => x.m.Success)
                .Select(x => (x.f, Version.Parse(x.m.Value))).OrderByDescending(x => x.Item2).Cast<(string, Version)?>().FirstOrDefault();
        app.MapGet("/updates/latest", (HttpContext c) =>
        {
            if (Newest() is not { } n) return Results.NoContent();
            var name = Path.GetFileName(n.File);
            var notes = Path.ChangeExtension(n.File, ".txt");
            return Results.Ok(new UpdateInfo
            {
                Version = n.Version.ToString(), FileName = name, Changelog = File.Exists(notes) ? File.ReadAllText(notes) : null,
                DownloadUrl = $"{c.Request.Scheme}://{c.Request.Host}/updates/download/{Uri.EscapeDataString(name)}",
            });
        });
        app.MapGet("/updates/download/{name}", (string name) => Newest() is { } n && Path.GetFileName(n.File) == name
            ? Results.File(File.ReadAllBytes(n.File), "application/octet-stream", name)
            : Results.NotFound(new { error = "Нет такого файла обновления" }));
    }
}
