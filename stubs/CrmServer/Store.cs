// Stand-in for the workshop's CRM server: the data kept in memory, its seed, sign-in and the work done on it.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using FurnitureCrm.Core.Models;

namespace CrmServer;

/// <summary>A refused request: the status code and the text the client shows.</summary>
public class ApiError(int status, string message) : Exception(message)
{
    public int Status => status;
}

public class CrmOptions
{
    /// <summary>The seeded accounts (appsettings.json, section Crm:Users).</summary>
    public List<EmployeeCreate> Users { get; set; } = new();
    public double TokenHours { get; set; } = 12;
    public string UpdatesFolder { get; set; } = "updates";
    public decimal LeftoverThreshold { get; set; } = 0.5m;
    /// <summary>Price of one task by workshop code: what a completed task costs the order and earns its master.</summary>
    public Dictionary<string, decimal> TaskRates { get; set; } = new();
}

/// <summary>What the server keeps about a task beyond the client's model.</summary>
public class TaskMeta
{
    public decimal Cost { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
}

public record Session(int EmployeeId, DateTime Expires);

public static class Text
{
    public static bool Has(this string? text, string part) => text?.Contains(part, StringComparison.CurrentCultureIgnoreCase) == true;
}

public class Store
{
    [JsonIgnore] public CrmOptions Options { get; }
    public List<Order> Orders { get; } = new();
    public List<Client> Clients { get; } = new();
    public List<EmployeeOut> Employees { get; } = new();
    public Dictionary<int, string> Passwords { get; } = new();
    public List<ProductionTask> Tasks { get; } = new();
    public Dictionary<int, TaskMeta> TaskMetas { get; } = new();
    public List<StockCategory> Categories { get; } = new();
    public List<StockItem> Items { get; } = new();
    public List<StockLotDetail> Lots { get; } = new();
    public List<StockMovement> Movements { get; } = new();
    public List<StockNeed> Needs { get; } = new();
    public List<StockInventory> Inventories { get; } = new();
    public List<Income> Incomes { get; } = new();
    public List<Expense> Expenses { get; } = new();
    public List<Salary> Salaries { get; } = new();
    public List<AuditLogEntry> Audit { get; } = new();
    public List<Department> Departments { get; } = new();
    public List<RoleInfo> Roles { get; } = new();
    public List<PermissionInfo> Permissions { get; } = new();
    public CompanyInfo Company { get; set; } = new();
    public byte[]? Logo { get; set; }
    [JsonIgnore] public Dictionary<string, Session> Sessions { get; } = new();
    /// <summary>Who sent the request being served (requests are served one at a time).</summary>
    [JsonIgnore] public EmployeeOut Who { get; set; } = null!;
    private readonly Dictionary<string, int> _seq = new();

    public static readonly string[] ExpenseCategories = { "Материалы", "Аренда", "Инструмент", "Транспорт", "Прочее" };
    public const string MaterialsCategory = "Материалы";

    public Store(CrmOptions options)
    {
        Options = options;
        Seed();
    }

    public int Next(string kind) => _seq[kind] = _seq.GetValueOrDefault(kind) + 1;
    public static string Today => DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    public static string Now => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
    public static DateTime? Day(string? s) =>
        DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.Date : null;
    public static bool InRange(string? date, DateTime? from, DateTime? to)
    {
        var d = Day(date);
        if (d == null) return from == null && to == null;
        return (from == null || d >= from) && (to == null || d <= to);
    }

    // --- seed

    private void Seed()
    {
        // Each group: "key label[ < required key]" entries.
        foreach (var (group, list) in new[]
        {
            ("Заказы", "orders.view Просмотр заказов; orders.edit Создание и изменение заказов < orders.view"),
            ("Задания", "tasks.manage Выдача заданий цехам < orders.view; tasks.execute Выполнение заданий"),
            ("Клиенты", "clients.view Просмотр клиентов; clients.edit Изменение клиентов < clients.view"),
            ("Склад", "stock.view Просмотр склада; stock.edit Приёмка и движения < stock.view; stock.reports Отчёты склада < stock.view; stock.inventory_confirm Подтверждение инвентаризации < stock.edit"),
            ("Финансы", "finance.view Просмотр финансов; finance.edit Внесение оплат и расходов < finance.view; finance.manage Зарплаты и удаление записей < finance.edit"),
            ("Аналитика", "analytics.view Аналитика"),
            ("Сотрудники", "employees.view Просмотр сотрудников; employees.manage Управление сотрудниками < employees.view"),
            ("Система", "backup.view Резервные копии; audit.view Журнал действий; settings.company Реквизиты компании; settings.system Системные настройки"),
            ("Прочее", "print.use Печать документов; chat.use Чат; bot.use Бот"),
        })
            foreach (var entry in list.Split("; "))
            {
                var (text, requires) = entry.Split(" < ") is [var t, var r] ? (t, r) : (entry, null);
                var (key, label) = (text[..text.IndexOf(' ')], text[(text.IndexOf(' ') + 1)..]);
                Permissions.Add(new PermissionInfo { Key = key, Label = label, Group = group, Requires = requires });
            }

        string[] notManager = { "stock.inventory_confirm", "finance.manage", "employees.manage", "settings.company", "settings.system" };
        var manager = Permissions.Select(p => p.Key).Except(notManager).ToList();
        Roles.Add(new RoleInfo { Code = "admin", Name = "Администратор", Description = "Все права", IsSystem = true, Permissions = Permissions.Select(p => p.Key).ToList() });
        Roles.Add(new RoleInfo { Code = "manager", Name = "Менеджер", IsSystem = true, Permissions = manager });
        Roles.Add(new RoleInfo { Code = "master", Name = "Мастер", IsSystem = true, IsWorker = true, Permissions = new() { "tasks.execute" } });
        Roles.Add(new RoleInfo { Code = "universal", Name = "Универсал", IsSystem = true, IsWorker = true, Permissions = new() { "tasks.execute", "orders.view", "stock.view" } });

        Departments.Add(new Department { Code = "upholstery", Name = "Обивочный цех", ShortName = "Обивка", Icon = "🪑", SortOrder = 1 });
        Departments.Add(new Department { Code = "sewing", Name = "Швейный цех", ShortName = "Пошив", Icon = "🧵", SortOrder = 2 });

        foreach (var (name, unit) in new[] { ("Ткань", "м"), ("Поролон", "лист"), ("Фурнитура", "шт"), ("Нитки и клей", "шт") })
            Categories.Add(new StockCategory { Id = Next("category"), Name = name, DefaultUnit = unit });

        Company = new CompanyInfo
        {
            CompanyName = "Мебельная мастерская", Tagline = "Перетяжка и пошив", Timezone = "Europe/Moscow", CurrencySymbol = "₽",
            Timezones = "Europe/Kaliningrad Europe/Moscow Europe/Samara Asia/Yekaterinburg Asia/Omsk Asia/Novosibirsk Asia/Krasnoyarsk Asia/Irkutsk Asia/Yakutsk Asia/Vladivostok Asia/Magadan".Split(' ').ToList(),
        };

        foreach (var u in Options.Users)
        {
            var e = new EmployeeOut { Id = Next("employee"), Name = u.Name, Username = u.Username, Role = u.Role, Department = u.Department, Phone = u.Phone, IsActive = true };
            Employees.Add(e);
            Passwords[e.Id] = u.Password;
        }
    }

    // --- sign-in

    public AuthResponse? Login(string? username, string? password)
    {
        var e = Employees.FirstOrDefault(x => x.IsActive && x.Username == username);
        if (e == null || Passwords.GetValueOrDefault(e.Id) != password) return null;
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        Sessions[token] = new Session(e.Id, DateTime.UtcNow.AddHours(Options.TokenHours));
        Who = e;
        Log("login", "employee", e.Id, "Вход в систему");
        return new AuthResponse { AccessToken = token, Username = e.Username, Role = e.Role };
    }

    /// <summary>The signed-in employee of a bearer token, or null when the token is unknown or lapsed.</summary>
    public EmployeeOut? Authenticate(string? token)
    {
        if (token == null || !Sessions.TryGetValue(token, out var s)) return null;
        if (s.Expires < DateTime.UtcNow) { Sessions.Remove(token); return null; }
        return Employees.FirstOrDefault(e => e.Id == s.EmployeeId && e.IsActive);
    }

    public List<string> PermissionsOf(EmployeeOut e) => e.Role == "admin"
        ? Permissions.Select(p => p.Key).ToList()
        : Roles.FirstOrDefault(r => r.Code == e.Role)?.Permissions?.ToList() ?? new();

    /// <summary>Switching someone off also ends their sessions.</summary>
    public void SetActive(EmployeeOut e, bool active)
    {
        if (e.IsActive == active) return;
        if (!active && e.Id == Who.Id) throw new ApiError(409, "Нельзя отключить собственную учётную запись");
        e.IsActive = active;
        foreach (var token in Sessions.Where(x => !active && x.Value.EmployeeId == e.Id).Select(x => x.Key).ToList()) Sessions.Remove(token);
        Log(active ? "activate" : "deactivate", "employee", e.Id, $"Сотрудник «{e.Name}» {(active ? "включён" : "отключён")}");
    }

    public bool Can(EmployeeOut e, string key) => e.Role == "admin" || PermissionsOf(e).Contains(key);

    public void Log(string action, string entity, int? id, string details) =>
        Audit.Add(new AuditLogEntry
        {
            Id = Next("audit"), CreatedAt = Now, EmployeeId = Who.Id, EmployeeName = Who.Name,
            Action = action, EntityType = entity, EntityId = id, Details = details,
        });

    /// <summary>A new T with the fields of the same JSON name (a lot's receipt into the lot, a lot into an inventory line).</summary>
    public static T Copy<T>(object from) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(from))!;

    public static T Found<T>(T? value, string what) where T : class =>
        value ?? throw new ApiError(404, $"{what} не найден(а)");

    public Order OrderById(int id) => Found(Orders.FirstOrDefault(o => o.Id == id), $"Заказ #{id}");
    public StockLotDetail LotById(int id) => Found(Lots.FirstOrDefault(l => l.Id == id), $"Партия #{id}");
    public StockNeed NeedById(int id) => Found(Needs.FirstOrDefault(n => n.Id == id), $"Потребность #{id}");
    public StockInventory InventoryById(int id) => Found(Inventories.FirstOrDefault(i => i.Id == id), $"Инвентаризация №{id}");
    public string? EmployeeName(int? id) => Employees.FirstOrDefault(e => e.Id == id)?.Name;

    /// <summary>Price of an order: its total, else the estimate.</summary>
    public static decimal Price(Order o) => o.TotalAmount ?? o.EstimatedAmount ?? 0m;

    /// <summary>What the client paid by the order's marks: the prepayment, and the rest once the remainder is paid.</summary>
    public static decimal Paid(Order o)
    {
        var pre = o.Prepayment ?? 0m;
        return (o.PrepaymentStatus == "paid" ? pre : 0m) + (o.RemainderStatus == "paid" ? Math.Max(0m, Price(o) - pre) : 0m);
    }

    // --- orders

    public IEnumerable<Order> FindOrders(string? status, string? search)
    {
        var q = Orders.AsEnumerable();
        if (!string.IsNullOrEmpty(status)) q = q.Where(o => o.Status == status);
        var s = search?.Trim();
        if (!string.IsNullOrEmpty(s))
            q = q.Where(o => o.Id.ToString() == s || new[] { o.ClientName, o.ClientPhone, o.ClientAddress, o.Description, o.Items, o.Notes }
                .Any(f => f.Has(s)));
        return q.OrderByDescending(o => o.Id);
    }

    public Order SaveOrder(int? id, Order d)
    {
        if (string.IsNullOrWhiteSpace(d.ClientName) || string.IsNullOrWhiteSpace(d.ClientPhone))
            throw new ApiError(422, "Укажите имя и телефон клиента");
        var o = id == null ? new Order { Id = Next("order"), CreatedAt = Today, CreatedTimestamp = Now } : OrderById(id.Value);
        var wasDone = o.Status is "delivered" or "completed";
        o.ClientName = d.ClientName.Trim(); o.ClientPhone = d.ClientPhone.Trim(); o.ClientAddress = d.ClientAddress;
        o.Description = d.Description; o.Items = d.Items; o.Material = d.Material; o.EstimatedAmount = d.EstimatedAmount;
        o.Prepayment = d.Prepayment; o.AcceptedDate = d.AcceptedDate ?? o.AcceptedDate ?? Today; o.Deadline = d.Deadline;
        o.Notes = d.Notes; o.ManagerId = d.ManagerId; o.ManagerName = EmployeeName(d.ManagerId);
        o.Status = string.IsNullOrEmpty(d.Status) ? "new" : d.Status;
        if (d.TotalAmount != null) o.TotalAmount = d.TotalAmount;
        if (d.Materials != null) o.Materials = d.Materials;
        if (o.Status is "delivered" or "completed" && !wasDone) o.CompletedAt = Today;
        if (o.Status is not ("delivered" or "completed")) o.CompletedAt = null;
        var client = Clients.FirstOrDefault(c => c.Phone == o.ClientPhone);
        if (client == null) Clients.Add(client = new Client { Id = Next("client"), Name = o.ClientName, Phone = o.ClientPhone, Address = o.ClientAddress });
        o.ClientId = client.Id;
        if (id == null) { Orders.Add(o); Log("create", "order", o.Id, $"Создан заказ #{o.Id}: {o.ClientName}"); }
        else Log("update", "order", o.Id, $"Изменён заказ #{o.Id}, статус {o.Status}");
        return o;
    }

    public Order SetPayment(int id, string field, string value)
    {
        var o = OrderById(id);
        if (value is not ("paid" or "unpaid")) throw new ApiError(422, "Статус оплаты — paid или unpaid");
        if (field == "prepayment_status") o.PrepaymentStatus = value;
        else if (field == "remainder_status") o.RemainderStatus = value;
        else throw new ApiError(422, $"Неизвестное поле оплаты: {field}");
        Log("payment", "order", id, $"{(field == "prepayment_status" ? "Предоплата" : "Остаток")}: {(value == "paid" ? "оплачено" : "не оплачено")}");
        return o;
    }

    /// <summary>The order's material line: from the least advanced of its live needs.</summary>
    public void RefreshMaterialStatus(int orderId)
    {
        var o = Orders.FirstOrDefault(x => x.Id == orderId);
        var live = Needs.Where(n => n.OrderId == orderId && n.Status != "cancelled").ToList();
        if (o == null || live.Count == 0) return;
        o.MaterialStatus = live.All(n => n.Status == "issued") ? "выдано в работу"
            : live.Any(n => n.Status == "needed") ? "нужно заказать"
            : live.Any(n => n.Status == "ordered") ? "заказано"
            : "получено";
    }

    // --- tasks

    public ProductionTask CreateTask(ProductionTaskCreate d)
    {
        OrderById(d.OrderId);
        if (string.IsNullOrWhiteSpace(d.Title)) throw new ApiError(422, "Укажите название задания");
        if (Departments.All(x => x.Code != d.Department)) throw new ApiError(422, $"Нет цеха «{d.Department}»");
        var t = new ProductionTask
        {
            Id = Next("task"), OrderId = d.OrderId, Department = d.Department, Title = d.Title.Trim(), Description = d.Description,
            AssignedTo = d.AssignedTo, AssignedName = EmployeeName(d.AssignedTo), Priority = d.Priority, Status = "pending",
        };
        Tasks.Add(t);
        TaskMetas[t.Id] = new TaskMeta { Cost = Options.TaskRates.GetValueOrDefault(d.Department) };
        Log("task_created", "order", d.OrderId, $"Задание #{t.Id} «{t.Title}» для цеха {d.Department}");
        return t;
    }

    public ProductionTask MoveTask(int id, string to)
    {
        var t = Found(Tasks.FirstOrDefault(x => x.Id == id), $"Задание #{id}");
        var meta = TaskMetas[id];
        if (to == "in_progress")
        {
            if (t.Status is not ("pending" or "blocked" or "issue")) throw new ApiError(409, "Начать можно только ожидающее задание");
            meta.StartedAt = DateTime.Now;
        }
        else
        {
            if (t.Status == "completed") throw new ApiError(409, "Задание уже выполнено");
            meta.StartedAt ??= DateTime.Now;
            meta.CompletedAt = DateTime.Now;
        }
        t.Status = to;
        if (t.AssignedTo == null && Who.Role != "admin") { t.AssignedTo = Who.Id; t.AssignedName = Who.Name; }
        Log(to == "in_progress" ? "task_started" : "task_completed", "order", t.OrderId, $"Задание #{t.Id} «{t.Title}»: {to}");
        return t;
    }

    // --- stock: items and lots

    /// <summary>A new item (id null, always active) or a change; the create and update bodies share their JSON names.</summary>
    public StockItem SaveItem(int? id, StockItemUpdate d)
    {
        var cat = Categories.FirstOrDefault(c => c.Id == d.CategoryId) ?? throw new ApiError(422, "Выберите категорию");
        var full = !string.IsNullOrWhiteSpace(d.Name) ? d.Name.Trim() : $"{d.Collection} {d.Variant}".Trim();
        if (full.Length == 0) throw new ApiError(422, "Укажите название позиции");
        var item = id == null ? new StockItem { Id = Next("item") } : Found(Items.FirstOrDefault(i => i.Id == id), $"Позиция #{id}");
        item.CategoryId = cat.Id; item.CategoryName = cat.Name; item.Name = full; item.Collection = d.Collection; item.Variant = d.Variant;
        item.Unit = string.IsNullOrWhiteSpace(d.Unit) ? cat.DefaultUnit : d.Unit; item.Sku = d.Sku; item.DensityKgM3 = d.DensityKgM3;
        item.HardnessKpa = d.HardnessKpa; item.Notes = d.Notes; item.IsActive = id == null || d.IsActive;
        if (id == null) Items.Add(item);
        Log(id == null ? "create" : "update", "stock_item", item.Id, $"Позиция «{item.Name}»");
        return item;
    }

    public IEnumerable<StockLot> FindLots(string? filter, string? search, bool all, int? itemId)
    {
        var q = Lots.AsEnumerable<StockLot>();
        if (!all) q = q.Where(l => l.Balance > 0);
        if (filter == "free") q = q.Where(l => l.OrderId == null);
        if (filter == "reserved") q = q.Where(l => l.OrderId != null);
        if (itemId != null) q = q.Where(l => l.ItemId == itemId);
        var s = search?.Trim();
        if (!string.IsNullOrEmpty(s))
            q = q.Where(l => $"#{l.Id}" == s || $"{l.Id}" == s || new[] { l.ItemName, l.Supplier, l.Barcode, l.OrderClient, l.CategoryName }
                .Any(f => f.Has(s)));
        return q.OrderByDescending(l => l.Id);
    }

    public StockLotDetail Detail(StockLotDetail lot)
    {
        lot.Movements = Movements.Where(m => m.LotId == lot.Id).Reverse().ToList();
        return lot;
    }

    public StockLotDetail ReceiveLot(StockLotCreate d, string note)
    {
        var item = Items.FirstOrDefault(i => i.Id == d.ItemId) ?? throw new ApiError(422, "Выберите позицию номенклатуры");
        if (d.Quantity <= 0) throw new ApiError(422, "Количество должно быть больше нуля");
        if (d.UnitPrice < 0) throw new ApiError(422, "Цена не может быть отрицательной");
        var order = d.OrderId == null ? null : OrderById(d.OrderId.Value);
        var lot = Copy<StockLotDetail>(d);
        lot.Id = Next("lot"); lot.ItemName = item.Name; lot.CategoryName = item.CategoryName; lot.Unit = item.Unit; lot.OrderClient = order?.ClientName;
        lot.QuantityInitial = d.Quantity; lot.ReceivedAt ??= Today; lot.CreatedAt = Now;
        Lots.Add(lot);
        Move(lot, "receipt", d.Quantity, order?.Id, d.IsOpening ? "Начальный остаток" : note, Day(d.ReceivedAt) is { } day && day < DateTime.Today ? day : null);
        Log("receipt", "stock_lot", lot.Id, $"Приход партии #{lot.Id}: {item.Name}, {d.Quantity:0.##} {item.Unit}");
        return lot;
    }

    /// <summary>Writes a movement and changes the lot's balance by it; a balance can't go below zero.</summary>
    public StockMovement Move(StockLotDetail lot, string type, decimal quantity, int? orderId, string? note, DateTime? at = null)
    {
        var delta = type switch
        {
            "receipt" or "return" or "adjustment" => quantity,
            "issue" or "writeoff" => -quantity,
            _ => throw new ApiError(422, $"Неизвестный вид движения: {type}"),
        };
        if (lot.Balance + delta < 0) throw new ApiError(409, $"На партии #{lot.Id} только {lot.Balance:0.##} {lot.Unit}");
        lot.Balance += delta;
        var m = new StockMovement
        {
            Id = Next("movement"), LotId = lot.Id, ItemName = lot.ItemName, Unit = lot.Unit, MovementType = type, Quantity = quantity,
            OrderId = orderId, OrderClient = Orders.FirstOrDefault(o => o.Id == orderId)?.ClientName, Note = note,
            CreatedByName = Who.Name, CreatedAt = (at ?? DateTime.Now).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
        };
        Movements.Add(m);
        return m;
    }

    public StockLotDetail AddMovement(int lotId, StockMovementCreate d)
    {
        var lot = LotById(lotId);
        if (d.Quantity == 0 || (d.MovementType != "adjustment" && d.Quantity < 0)) throw new ApiError(422, "Количество должно быть больше нуля");
        if (d.MovementType == "receipt") throw new ApiError(422, "Приход оформляется приёмкой партии");
        var orderId = d.OrderId ?? (d.MovementType == "issue" ? lot.OrderId : null);
        if (d.MovementType == "issue" && orderId == null) throw new ApiError(422, "Укажите заказ, на который выдаётся материал");
        if (orderId != null) OrderById(orderId.Value);
        if (d.MovementType == "adjustment" && string.IsNullOrWhiteSpace(d.Note)) throw new ApiError(422, "Укажите причину корректировки");
        var m = Move(lot, d.MovementType, d.Quantity, orderId, d.Note);
        Log(d.MovementType, "stock_lot", lot.Id, $"Движение #{m.Id} по партии #{lot.Id}: {d.MovementType} {d.Quantity:0.##} {lot.Unit}");
        return Detail(lot);
    }

    // --- stock: material needs

    private StockNeed Done(StockNeed n, string action)
    {
        var lot = Lots.FirstOrDefault(l => l.Id == n.LotId);
        n.LotBalance = lot?.Balance; n.LotUnitPrice = lot?.UnitPrice;
        RefreshMaterialStatus(n.OrderId);
        Log("need_" + action, "order", n.OrderId, $"Материал «{n.Name}» ({n.Quantity:0.##} {n.Unit}): {n.Status}");
        return n;
    }

    public StockNeed CreateNeed(StockNeedCreate d)
    {
        var order = OrderById(d.OrderId);
        var item = d.ItemId == null ? null : Found(Items.FirstOrDefault(i => i.Id == d.ItemId), $"Позиция #{d.ItemId}");
        var name = item?.Name ?? d.Name?.Trim();
        if (string.IsNullOrEmpty(name)) throw new ApiError(422, "Выберите материал или впишите название");
        if (d.Quantity <= 0) throw new ApiError(422, "Количество должно быть больше нуля");
        var n = new StockNeed
        {
            Id = Next("need"), OrderId = order.Id, OrderClient = order.ClientName, ItemId = item?.Id, Name = name,
            Unit = item?.Unit ?? "шт", Quantity = d.Quantity, IsClientMaterial = d.IsClientMaterial, Status = "needed",
        };
        Needs.Add(n);
        return Done(n, "created");
    }

    public StockNeed OrderNeed(int id, StockNeedOrderRequest d)
    {
        var n = NeedById(id);
        if (!n.CanOrder) throw new ApiError(409, "Заказать у поставщика можно только ещё не заказанный материал");
        n.Supplier = d.Supplier; n.ExpectedPrice = d.ExpectedPrice; n.ExpectedDate = d.ExpectedDate; n.Status = "ordered";
        return Done(n, "ordered");
    }

    public StockNeed ReceiveNeed(int id, StockNeedReceiveRequest d)
    {
        var n = NeedById(id);
        if (!n.CanReceive) throw new ApiError(409, "Принять можно только заказанный или ещё не заказанный материал");
        var itemId = d.ItemId ?? n.ItemId;
        var qty = d.Quantity ?? n.Quantity;
        if (itemId == null && !n.IsClientMaterial) throw new ApiError(422, "Выберите позицию номенклатуры");
        if (itemId != null)
        {
            var price = n.IsClientMaterial ? 0m : d.UnitPrice ?? n.ExpectedPrice ?? 0m;
            var lot = ReceiveLot(new StockLotCreate
            {
                ItemId = itemId.Value, Quantity = qty, UnitPrice = price, OrderId = n.OrderId, Supplier = d.Supplier ?? n.Supplier,
                Barcode = d.Barcode, LengthMm = d.LengthMm, WidthMm = d.WidthMm, ThicknessMm = d.ThicknessMm, ReceivedAt = d.ReceivedAt,
            }, n.IsClientMaterial ? "Материал клиента" : $"Под заказ #{n.OrderId}");
            n.ItemId = itemId; n.LotId = lot.Id; n.Unit = lot.Unit;
            if (d.CreateExpense && !n.IsClientMaterial && price * qty > 0)
                Expenses.Add(new Expense
                {
                    Id = Next("expense"), Amount = price * qty, ExpenseDate = d.ReceivedAt ?? Today, Category = MaterialsCategory,
                    Description = $"{n.Name}: {qty:0.##} {n.Unit}", OrderId = n.OrderId, Comment = $"Приход партии #{lot.Id}",
                });
        }
        if (d.Supplier != null) n.Supplier = d.Supplier;
        n.Quantity = qty;
        n.Status = "received";
        return Done(n, "received");
    }

    private void Use(StockNeed n, StockLotDetail lot, decimal? quantity, int? taskId)
    {
        var qty = quantity ?? Math.Min(n.Quantity, lot.Balance);
        if (qty <= 0) throw new ApiError(422, "Количество должно быть больше нуля");
        if (taskId != null && Tasks.All(t => t.Id != taskId)) throw new ApiError(422, $"Нет задания #{taskId}");
        Move(lot, "issue", qty, n.OrderId, taskId == null ? $"Выдано: {n.Name}" : $"Задание #{taskId}");
        n.LotId = lot.Id; n.TaskId = taskId; n.UsedQuantity = qty; n.Cost = qty * lot.UnitPrice; n.Status = "issued";
    }

    public StockNeed IssueNeed(int id, StockNeedIssueRequest d)
    {
        var n = NeedById(id);
        if (!n.CanIssue) throw new ApiError(409, "Выдать в работу можно только полученный материал");
        var lot = Lots.FirstOrDefault(l => l.Id == n.LotId);
        if (lot == null) { n.UsedQuantity = d.Quantity ?? n.Quantity; n.Cost = 0; n.TaskId = d.TaskId; n.Status = "issued"; }
        else
        {
            Use(n, lot, d.Quantity, d.TaskId);
            n.LeftoverQuantity = lot.OrderId == n.OrderId && lot.Balance > 0 ? lot.Balance : null;
        }
        if (d.Note != null) n.Note = d.Note;
        return Done(n, "issued");
    }

    public StockNeed TakeFromStock(int id, StockNeedFromStockRequest d)
    {
        var n = NeedById(id);
        if (!n.CanTakeFromStock) throw new ApiError(409, "Со склада можно взять только ещё не полученный материал");
        var lot = LotById(d.LotId);
        if (lot.OrderId != null) throw new ApiError(409, $"Партия #{lot.Id} куплена под заказ #{lot.OrderId}, она не свободна");
        if (n.ItemId != null && lot.ItemId != n.ItemId) throw new ApiError(422, $"Партия #{lot.Id} — другой материал: {lot.ItemName}");
        Use(n, lot, d.Quantity, d.TaskId);
        n.ItemId = lot.ItemId; n.LeftoverQuantity = null;
        return Done(n, "from_stock");
    }

    public StockNeedLeftoverInfo LeftoverInfo(int id)
    {
        var n = NeedById(id);
        if (!n.HasLeftover) throw new ApiError(409, "У этой потребности нет остатка");
        var t = Options.LeftoverThreshold;
        return new StockNeedLeftoverInfo { Quantity = n.LeftoverQuantity!.Value, Unit = n.Unit, Threshold = t, SuggestedAction = n.LeftoverQuantity < t ? "writeoff" : "free" };
    }

    public StockNeedLeftoverResult ResolveLeftover(int id, string action)
    {
        var info = LeftoverInfo(id);
        var n = NeedById(id);
        var lot = LotById(n.LotId!.Value);
        var qty = Math.Min(info.Quantity, lot.Balance);
        if (action == "auto") action = info.SuggestedAction!;
        string message;
        if (action == "writeoff")
        {
            Move(lot, "writeoff", qty, n.OrderId, $"Остаток после выдачи: {n.Name}");
            message = $"Остаток {qty:0.##} {n.Unit} списан в отходы";
        }
        else if (action == "free")
        {
            lot.OrderId = null; lot.OrderClient = null;
            message = $"Остаток {qty:0.##} {n.Unit} оставлен на складе свободным (партия #{lot.Id})";
        }
        else throw new ApiError(422, $"Неизвестное действие: {action}");
        n.LeftoverQuantity = null;
        return new StockNeedLeftoverResult { Need = Done(n, "leftover_" + action), Message = message };
    }

    public StockNeed CancelNeed(int id)
    {
        var n = NeedById(id);
        if (!n.CanCancel) throw new ApiError(409, "Отменить можно только ещё не полученный материал");
        n.Status = "cancelled";
        return Done(n, "cancelled");
    }

    public void DeleteNeed(int id)
    {
        var n = NeedById(id);
        if (!n.CanDelete) throw new ApiError(409, "Удалить можно только новую или отменённую потребность — у этой уже есть история");
        Needs.Remove(n);
        Log("need_deleted", "order", n.OrderId, $"Удалён материал «{n.Name}»");
        RefreshMaterialStatus(n.OrderId);
    }

    // --- stock: inventory

    public StockInventory Counted(StockInventory inv)
    {
        foreach (var line in inv.Lines)
        {
            var lot = Lots.FirstOrDefault(l => l.Id == line.LotId);
            line.CurrentBalance = lot?.Balance;
            line.IsStale = inv.IsOpen && line.CountedQuantity != null && lot != null && lot.Balance != line.ExpectedQuantity;
        }
        inv.LinesTotal = inv.Lines.Count;
        inv.LinesCounted = inv.Lines.Count(l => l.CountedQuantity != null);
        inv.LinesDiffering = inv.Lines.Count(l => l.Difference is not (null or 0));
        inv.SurplusValue = inv.Lines.Where(l => l.DifferenceValue > 0).Sum(l => l.DifferenceValue!.Value);
        inv.ShortageValue = -inv.Lines.Where(l => l.DifferenceValue < 0).Sum(l => l.DifferenceValue!.Value);
        return inv;
    }

    public StockInventory StartInventory(int? categoryId)
    {
        if (Inventories.FirstOrDefault(i => i.IsOpen) is { } open) throw new ApiError(409, $"Уже идёт инвентаризация №{open.Id} — подтвердите или отмените её");
        var cat = categoryId == null ? null : Found(Categories.FirstOrDefault(c => c.Id == categoryId), $"Категория #{categoryId}");
        var inv = new StockInventory { Id = Next("inventory"), CategoryId = cat?.Id, CategoryName = cat?.Name, Status = "open", CreatedByName = Who.Name, CreatedAt = DateTime.UtcNow };
        foreach (var lot in Lots.Where(l => l.OrderId == null && l.Balance > 0 && (cat == null || l.CategoryName == cat.Name)).OrderBy(l => l.ItemName).ThenBy(l => l.Id))
        {
            var line = Copy<StockInventoryLine>(lot);
            line.Id = Next("inventory_line"); line.InventoryId = inv.Id; line.LotId = lot.Id; line.ExpectedQuantity = lot.Balance;
            inv.Lines.Add(line);
        }
        Inventories.Add(inv);
        Log("inventory_started", "inventory", inv.Id, $"Инвентаризация №{inv.Id}: {inv.Lines.Count} партий");
        return Counted(inv);
    }

    public StockInventory SetCount(int invId, int lineId, decimal? counted)
    {
        var inv = InventoryById(invId);
        if (!inv.IsOpen) throw new ApiError(409, "Инвентаризация уже закрыта");
        var line = Found(inv.Lines.FirstOrDefault(l => l.Id == lineId), $"Строка #{lineId}");
        if (counted < 0) throw new ApiError(422, "Количество не может быть отрицательным");
        line.CountedQuantity = counted;
        line.ExpectedQuantity = Lots.FirstOrDefault(l => l.Id == line.LotId)?.Balance ?? line.ExpectedQuantity;
        line.Difference = counted - line.ExpectedQuantity;
        line.DifferenceValue = line.Difference * (line.UnitPrice ?? 0m);
        return Counted(inv);
    }

    public StockInventory CloseInventory(int id, bool confirm)
    {
        var inv = Counted(InventoryById(id));
        if (!inv.IsOpen) throw new ApiError(409, "Инвентаризация уже закрыта");
        if (confirm)
        {
            if (inv.LinesCounted == 0) throw new ApiError(409, "Не посчитано ни одной партии");
            var stale = inv.Lines.Where(l => l.IsStale).Select(l => $"#{l.LotId}").ToList();
            if (stale.Count > 0) throw new ApiError(409, $"Остаток изменился после подсчёта, пересчитайте партии {string.Join(", ", stale)}");
            foreach (var line in inv.Lines.Where(l => l.Difference is not (null or 0)))
                line.MovementId = Move(LotById(line.LotId), "adjustment", line.Difference!.Value, null, $"Инвентаризация №{inv.Id}").Id;
        }
        inv.Status = confirm ? "confirmed" : "cancelled";
        inv.ClosedByName = Who.Name; inv.ClosedAt = DateTime.UtcNow;
        Log(confirm ? "inventory_confirmed" : "inventory_cancelled", "inventory", inv.Id, inv.SummaryText);
        return Counted(inv);
    }
}
