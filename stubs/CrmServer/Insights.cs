// Stand-in for the workshop's CRM server: the analytics insights and the stock reports, computed from the store.
using System.Globalization;
using FurnitureCrm.Core.Models;
using static CrmServer.Store;

namespace CrmServer;

public static class Insights
{
    private static readonly string[] Closed = { "delivered", "completed" };
    private static int Days(DateTime a, DateTime b) => (int)(a.Date - b.Date).TotalDays;
    private static string Ymd(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    private static decimal R(decimal v) => Math.Round(v, 2);
    private static decimal? Pct(decimal part, decimal whole) => whole > 0 ? Math.Round(part / whole * 100m, 1) : null;

    // --- what an order costs

    private static decimal LotPrice(Store s, int lotId) => s.Lots.FirstOrDefault(l => l.Id == lotId)?.UnitPrice ?? 0m;

    /// <summary>Issued material (less returns) and waste of an order, by stock item.</summary>
    private static List<(string item, string unit, decimal used, decimal waste, decimal cost)> MaterialLines(Store s, int orderId) =>
        s.Movements.Where(m => m.OrderId == orderId && m.MovementType is "issue" or "return" or "writeoff")
            .GroupBy(m => (m.ItemName ?? "", m.Unit ?? ""))
            .Select(g =>
            {
                decimal used = g.Sum(m => m.MovementType == "issue" ? m.Quantity : m.MovementType == "return" ? -m.Quantity : 0m);
                decimal waste = g.Where(m => m.MovementType == "writeoff").Sum(m => m.Quantity);
                decimal cost = g.Sum(m => (m.MovementType == "return" ? -m.Quantity : m.Quantity) * LotPrice(s, m.LotId));
                return (g.Key.Item1, g.Key.Item2, used, waste, R(cost));
            }).ToList();

    private record Cost(decimal Price, decimal Materials, decimal Works, decimal Other, bool HasData)
    {
        public decimal Total => Materials + Works + Other;
        public decimal Margin => Price - Total;
    }

    private static Cost CostOf(Store s, Order o) => new(
        Price(o),
        MaterialLines(s, o.Id).Sum(l => l.cost),
        s.Tasks.Where(t => t.OrderId == o.Id).Sum(t => s.TaskMetas[t.Id].Cost),
        s.Expenses.Where(e => e.OrderId == o.Id && e.Category != MaterialsCategory).Sum(e => e.Amount),
        s.Needs.Any(n => n.OrderId == o.Id && n.Status != "cancelled") || s.Movements.Any(m => m.OrderId == o.Id));

    public static object OrderCost(Store s, int id)
    {
        var o = s.OrderById(id);
        var c = CostOf(s, o);
        var pending = s.Needs.Where(n => n.OrderId == id && n.Status is "needed" or "ordered" or "received")
            .Sum(n => n.Quantity * (n.LotId != null ? LotPrice(s, n.LotId.Value) : n.ExpectedPrice ?? 0m));
        return new
        {
            price = c.Price, materials = c.Materials, works = c.Works, other = c.Other, cost = c.Total, margin = c.Margin,
            margin_pct = Pct(c.Margin, c.Price), has_materials_data = c.HasData, materials_pending = R(pending),
            materials_lines = MaterialLines(s, id).Select(l => new { item_name = l.item, used_quantity = l.used, unit = l.unit, waste_quantity = l.waste, cost = l.cost }),
            works_lines = s.Tasks.Where(t => t.OrderId == id).Select(t => new { department = t.Department, status = t.Status, title = t.Title, assigned_name = t.AssignedName, cost = s.TaskMetas[t.Id].Cost }),
            other_lines = s.Expenses.Where(e => e.OrderId == id && e.Category != MaterialsCategory).Select(e => new { description = e.Description, amount = e.Amount }),
        };
    }

    // --- overview, monthly

    private record Metrics(decimal revenue, decimal paid, int orders_count, int estimated_orders, decimal works, int tasks_completed, decimal materials, decimal other)
    {
        public decimal debt => revenue - paid;
        public decimal avg_check => orders_count > 0 ? R(revenue / orders_count) : 0m;
        public decimal expenses => works + materials + other;
        public decimal result => revenue - expenses;
        public string? month { get; init; }
    }

    private static Metrics Measure(Store s, DateTime? from, DateTime? to)
    {
        var orders = s.Orders.Where(o => InRange(o.AcceptedDate, from, to)).ToList();
        var done = s.Tasks.Where(t => t.Status == "completed" && InRange($"{s.TaskMetas[t.Id].CompletedAt:yyyy-MM-dd}", from, to)).ToList();
        var expenses = s.Expenses.Where(e => InRange(e.ExpenseDate, from, to)).ToList();
        return new Metrics(
            orders.Sum(Price), orders.Sum(Paid), orders.Count,
            orders.Count(o => o.TotalAmount == null && o.EstimatedAmount > 0),
            done.Sum(t => s.TaskMetas[t.Id].Cost), done.Count,
            expenses.Where(e => e.Category == MaterialsCategory).Sum(e => e.Amount),
            expenses.Where(e => e.Category != MaterialsCategory).Sum(e => e.Amount));
    }

    private static double? Change(decimal now, decimal before) =>
        before == 0 ? null : Math.Round((double)((now - before) / Math.Abs(before) * 100m), 1);

    public static object Overview(Store s, DateTime? from, DateTime? to, DateTime? prevFrom, DateTime? prevTo)
    {
        var cur = Measure(s, from, to);
        if (prevFrom == null && from != null)
        {
            var end = to ?? DateTime.Today;
            prevTo = from.Value.AddDays(-1);
            prevFrom = prevTo.Value.AddDays(-Days(end, from.Value));
        }
        var prev = prevFrom == null ? null : Measure(s, prevFrom, prevTo);
        var open = s.Orders.Where(o => !Closed.Contains(o.Status)).ToList();
        return new
        {
            current = cur,
            previous = prev,
            previous_range = prev == null ? null : new { date_from = Ymd(prevFrom!.Value), date_to = Ymd(prevTo!.Value) },
            changes = prev == null ? new object() : new
            {
                revenue = Change(cur.revenue, prev.revenue), paid = Change(cur.paid, prev.paid), orders_count = Change(cur.orders_count, prev.orders_count),
                works = Change(cur.works, prev.works), materials = Change(cur.materials, prev.materials), result = Change(cur.result, prev.result),
            },
            snapshot = new
            {
                orders_in_work = open.Count,
                orders_overdue = open.Count(o => Day(o.Deadline) < DateTime.Today),
            },
        };
    }

    public static object Monthly(Store s, int months)
    {
        var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var rows = Enumerable.Range(0, Math.Clamp(months, 1, 60)).Reverse().Select(i => first.AddMonths(-i))
            .Select(m => Measure(s, m, m.AddMonths(1).AddDays(-1)) with { month = m.ToString("yyyy-MM", CultureInfo.InvariantCulture) }).ToList();
        return new
        {
            rows,
            totals = new
            {
                orders_count = rows.Sum(r => r.orders_count), revenue = rows.Sum(r => r.revenue), paid = rows.Sum(r => r.paid),
                expenses = rows.Sum(r => r.expenses), result = rows.Sum(r => r.result),
            },
        };
    }

    // --- staff, workload

    public static object Staff(Store s, DateTime? from, DateTime? to)
    {
        var done = s.Tasks.Where(t => t.Status == "completed" && InRange($"{s.TaskMetas[t.Id].CompletedAt:yyyy-MM-dd}", from, to)).ToList();
        bool Worker(EmployeeOut e) => s.Roles.FirstOrDefault(r => r.Code == e.Role)?.IsWorker == true;
        var masters = s.Employees.Where(e => (Worker(e) && e.IsActive) || done.Any(t => t.AssignedTo == e.Id)).Select(e =>
        {
            var mine = done.Where(t => t.AssignedTo == e.Id).ToList();
            var spans = mine.Select(t => s.TaskMetas[t.Id]).Where(m => m.StartedAt != null)
                .Select(m => (decimal)(m.CompletedAt!.Value - m.StartedAt!.Value).TotalDays).ToList();
            return new
            {
                name = e.Name, department = e.Department, tasks_completed = mine.Count, orders_count = mine.Select(t => t.OrderId).Distinct().Count(),
                earned = mine.Sum(t => s.TaskMetas[t.Id].Cost), avg_days = spans.Count > 0 ? Math.Round(spans.Average(), 1) : (decimal?)null,
            };
        }).OrderByDescending(m => m.earned).ThenByDescending(m => m.tasks_completed).ToList();
        var orders = s.Orders.Where(o => o.ManagerId != null && InRange(o.AcceptedDate, from, to)).ToList();
        var managers = orders.GroupBy(o => o.ManagerId).Select(g =>
        {
            var revenue = g.Sum(Price);
            return new { name = s.EmployeeName(g.Key) ?? $"#{g.Key}", orders_count = g.Count(), revenue, paid = g.Sum(Paid), avg_check = R(revenue / g.Count()) };
        }).OrderByDescending(m => m.revenue).ToList();
        return new { masters, managers, totals = new { tasks_completed = done.Count, earned = done.Sum(t => s.TaskMetas[t.Id].Cost) } };
    }

    public static object Workload(Store s)
    {
        var open = s.Tasks.Where(t => t.Status != "completed").ToList();
        var today = DateTime.Today;
        var rows = s.Orders.Where(o => !Closed.Contains(o.Status) && Day(o.Deadline) <= today.AddDays(3)).OrderBy(o => o.Deadline).Select(o =>
        {
            var tasks = s.Tasks.Where(t => t.OrderId == o.Id).ToList();
            int done = tasks.Count(t => t.Status == "completed"), left = Days(Day(o.Deadline)!.Value, today);
            return new
            {
                id = o.Id, client_name = o.ClientName, deadline = o.Deadline, status = o.Status, manager_name = o.ManagerName,
                tasks_done = done, tasks_total = tasks.Count, all_tasks_done = tasks.Count > 0 && done == tasks.Count,
                days_overdue = Math.Max(0, -left), days_left = Math.Max(0, left),
            };
        }).ToList();
        var overdue = rows.Where(r => r.days_overdue > 0).ToList();
        var hot = rows.Where(r => r.days_overdue == 0).ToList();
        return new
        {
            departments = s.Departments.Where(d => d.IsActive).OrderBy(d => d.SortOrder).Select(d => new
            {
                department_name = d.Name,
                in_progress = open.Count(t => t.Department == d.Code && t.Status == "in_progress"),
                pending = open.Count(t => t.Department == d.Code && t.Status == "pending"),
                problems = open.Count(t => t.Department == d.Code && t.Status is "blocked" or "issue"),
            }),
            masters = open.Where(t => t.AssignedTo != null).GroupBy(t => t.AssignedTo)
                .Select(g => new { name = s.EmployeeName(g.Key) ?? "", open_tasks = g.Count() }).OrderByDescending(m => m.open_tasks),
            overdue, hot,
            totals = new { overdue = overdue.Count, overdue_ready_to_close = overdue.Count(r => r.all_tasks_done), hot = hot.Count, open_tasks = open.Count },
        };
    }

    public static object Margins(Store s, DateTime? from, DateTime? to, bool onlyCompleted)
    {
        var rows = s.Orders.Where(o => InRange(o.AcceptedDate, from, to) && (!onlyCompleted || Closed.Contains(o.Status)))
            .OrderBy(o => o.Id).Select(o => (o, c: CostOf(s, o))).ToList();
        var priced = rows.Where(r => r.c.Price > 0).ToList();
        decimal revenue = priced.Sum(r => r.c.Price), cost = priced.Sum(r => r.c.Total);
        return new
        {
            rows = rows.Select(r => new
            {
                id = r.o.Id, client_name = r.o.ClientName, accepted = r.o.AcceptedDate, status = r.o.Status, price = r.c.Price,
                materials = r.c.Materials, works = r.c.Works, other = r.c.Other, cost = r.c.Total, margin = r.c.Margin,
                margin_pct = Pct(r.c.Margin, r.c.Price), has_materials_data = r.c.HasData,
            }),
            totals = new
            {
                orders = rows.Count, priced_orders = priced.Count, without_materials_data = priced.Count(r => !r.c.HasData),
                negative = priced.Count(r => r.c.Margin < 0), revenue, cost, margin = revenue - cost, margin_pct = Pct(revenue - cost, revenue),
            },
        };
    }

    // --- stock reports

    public static object FreeStock(Store s, int? categoryId)
    {
        var cat = s.Categories.FirstOrDefault(c => c.Id == categoryId)?.Name;
        var rows = s.Lots.Where(l => l.Balance > 0 && (categoryId == null || l.CategoryName == cat))
            .GroupBy(l => l.ItemId).Select(g =>
            {
                var free = g.Where(l => l.OrderId == null).ToList();
                var reserved = g.Where(l => l.OrderId != null).ToList();
                decimal freeQty = free.Sum(l => l.Balance), freeValue = R(free.Sum(l => l.Balance * l.UnitPrice));
                return new
                {
                    category_name = g.First().CategoryName, item_name = g.First().ItemName, unit = g.First().Unit,
                    free_quantity = freeQty, free_lots = free.Count, free_avg_price = freeQty > 0 ? R(freeValue / freeQty) : 0m, free_value = freeValue,
                    reserved_quantity = reserved.Sum(l => l.Balance), reserved_value = R(reserved.Sum(l => l.Balance * l.UnitPrice)),
                };
            }).OrderBy(r => r.category_name).ThenBy(r => r.item_name).ToList();
        return new { rows, totals = new { free_value = rows.Sum(r => r.free_value), reserved_value = rows.Sum(r => r.reserved_value) } };
    }

    public static object Consumption(Store s, DateTime? from, DateTime? to)
    {
        var moves = s.Movements.Where(m => m.OrderId != null && m.MovementType is "issue" or "return" or "writeoff" && InRange(m.CreatedAt, from, to))
            .Select(m =>
            {
                var lot = s.LotById(m.LotId);
                decimal sign = m.MovementType == "return" ? -1m : 1m;
                bool waste = m.MovementType == "writeoff";
                return (m, lot, used: waste ? 0m : sign * m.Quantity, waste: waste ? m.Quantity : 0m, value: sign * m.Quantity * lot.UnitPrice);
            }).ToList();
        var byOrder = moves.GroupBy(x => x.m.OrderId!.Value).Select(g =>
        {
            var o = s.Orders.FirstOrDefault(x => x.Id == g.Key);
            decimal used = R(g.Where(x => x.waste == 0).Sum(x => x.value)), wasteCost = R(g.Where(x => x.waste > 0).Sum(x => x.value));
            return new { order_id = g.Key, client_name = o?.ClientName, order_status = o?.Status, positions = g.Select(x => x.lot.ItemId).Distinct().Count(), used_cost = used, waste_cost = wasteCost, total_cost = used + wasteCost };
        }).OrderBy(r => r.order_id).ToList();
        var byItem = moves.GroupBy(x => x.lot.ItemId).Select(g => new
        {
            category_name = g.First().lot.CategoryName, item_name = g.First().lot.ItemName, unit = g.First().lot.Unit,
            used_quantity = g.Sum(x => x.used), waste_quantity = g.Sum(x => x.waste), orders_count = g.Select(x => x.m.OrderId).Distinct().Count(),
            cost = R(g.Sum(x => x.value)),
        }).OrderBy(r => r.item_name).ToList();
        return new
        {
            by_order = byOrder, by_item = byItem,
            totals = new { orders = byOrder.Count, used_cost = byOrder.Sum(r => r.used_cost), waste_cost = byOrder.Sum(r => r.waste_cost), total_cost = byOrder.Sum(r => r.total_cost) },
        };
    }

    public static object Purchases(Store s, string? scope)
    {
        var today = DateTime.Today;
        var rows = s.Needs.Where(n => n.Status is "needed" or "ordered" && !n.IsClientMaterial).Select(n =>
        {
            var o = s.Orders.FirstOrDefault(x => x.Id == n.OrderId);
            var expected = n.Status == "ordered" ? Day(n.ExpectedDate) : null;
            var deadline = Day(o?.Deadline);
            return new
            {
                order_id = n.OrderId, client_name = o?.ClientName, order_deadline = o?.Deadline, name = n.Name, quantity = n.Quantity, unit = n.Unit,
                status = n.Status, supplier = n.Supplier, expected_date = n.ExpectedDate,
                days_overdue = expected < today ? Days(today, expected.Value) : 0,
                days_to_deadline = deadline == null ? (int?)null : Days(deadline.Value, today),
                expected_sum = n.ExpectedPrice == null ? (decimal?)null : R(n.ExpectedPrice.Value * n.Quantity),
            };
        }).Where(r => scope switch { "needed" => r.status == "needed", "ordered" => r.status == "ordered", "overdue" => r.days_overdue > 0, _ => true })
            .OrderBy(r => r.order_deadline ?? "9999").ThenBy(r => r.order_id).ToList();
        return new
        {
            rows,
            totals = new
            {
                count = rows.Count, needed = rows.Count(r => r.status == "needed"), ordered = rows.Count(r => r.status == "ordered"),
                overdue = rows.Count(r => r.days_overdue > 0), expected_sum = rows.Sum(r => r.expected_sum ?? 0m),
            },
        };
    }

    public static object DeadStock(Store s, int days)
    {
        var today = DateTime.Today;
        var rows = s.Lots.Where(l => l.Balance > 0).Select(l =>
        {
            var last = s.Movements.Where(m => m.LotId == l.Id).Select(m => Day(m.CreatedAt) ?? today).DefaultIfEmpty(Day(l.ReceivedAt) ?? today).Max();
            return new
            {
                category_name = l.CategoryName, item_name = l.ItemName, lot_id = l.Id, balance = l.Balance, unit = l.Unit, unit_price = l.UnitPrice,
                value = R(l.Balance * l.UnitPrice), supplier = l.Supplier, last_movement_at = Ymd(last), idle_days = Days(today, last),
            };
        }).Where(r => r.idle_days >= days).OrderByDescending(r => r.idle_days).ToList();
        return new { rows, totals = new { lots = rows.Count, value = rows.Sum(r => r.value) } };
    }

    public static object Forecast(Store s)
    {
        var today = DateTime.Today;
        var rows = s.Needs.Where(n => n.Status is "needed" or "ordered" && !n.IsClientMaterial)
            .GroupBy(n => n.ItemId?.ToString() ?? "name:" + n.Name.ToLowerInvariant()).Select(g =>
            {
                var first = g.First();
                bool linked = first.ItemId != null;
                decimal toBuy = g.Where(n => n.Status == "needed").Sum(n => n.Quantity);
                decimal ordered = g.Where(n => n.Status == "ordered").Sum(n => n.Quantity);
                decimal free = linked ? s.Lots.Where(l => l.ItemId == first.ItemId && l.OrderId == null).Sum(l => l.Balance) : 0m;
                decimal shortage = Math.Max(0m, toBuy - free);
                var deadline = g.Select(n => Day(s.Orders.FirstOrDefault(o => o.Id == n.OrderId)?.Deadline)).Where(d => d != null).Min();
                bool late = g.Any(n => n.Status == "ordered" && Day(n.ExpectedDate) < today);
                decimal price = (linked ? s.Lots.Where(l => l.ItemId == first.ItemId).OrderByDescending(l => l.Id).Select(l => (decimal?)l.UnitPrice).FirstOrDefault() : null)
                    ?? g.Select(n => n.ExpectedPrice).FirstOrDefault(p => p != null) ?? 0m;
                return new
                {
                    name = first.Name, unit = first.Unit, to_buy = toBuy, free_stock = free, shortage, ordered,
                    orders_count = g.Select(n => n.OrderId).Distinct().Count(), earliest_deadline = deadline == null ? null : Ymd(deadline.Value),
                    days_left = deadline == null ? (int?)null : Days(deadline.Value, today),
                    status = toBuy > 0 ? (shortage > 0 ? "buy" : "from_stock") : late ? "late" : "waiting",
                    shortage_sum = R(shortage * price), linked,
                };
            }).OrderBy(r => r.days_left ?? int.MaxValue).ThenBy(r => r.name).ToList();
        return new
        {
            rows,
            totals = new
            {
                items = rows.Count, buy = rows.Count(r => r.status == "buy"), from_stock = rows.Count(r => r.status == "from_stock"),
                waiting = rows.Count(r => r.status == "waiting"), late = rows.Count(r => r.status == "late"),
                unlinked = rows.Count(r => !r.linked), shortage_sum = rows.Sum(r => r.shortage_sum),
            },
        };
    }
}
