/*
 * Tests the order screens against the shared in-process server, using ApiService as the desktop
 * does: list search and status filters, editing with audit history, payment marks, production
 * tasks seen by admin and master, and printed PDF documents. Each test puts a fresh
 * ServerFixture.Tag into its client names, so searches and filters see only that test's rows in
 * the store the collection shares.
 */
using System.Text;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using Xunit;

namespace FurnitureCrm.Tests.Api;

/// <summary>Orders list, order card (fields, payment, tasks, history, print) and the tasks screen.</summary>
[Collection("server")]
public class OrdersTests(ServerFixture server)
{
    [Fact]
    public async Task Orders_list_searches_and_filters_by_status()
    {
        var api = await server.LoginAsync();
        var tag = ServerFixture.Tag();
        var first = await ServerFixture.NewOrderAsync(api, "Иванов " + tag);
        var second = await ServerFixture.NewOrderAsync(api, "Петров " + tag);
        second.Status = "in_progress";
        await api.UpdateOrderAsync(second.Id, second);

        // With no status, searching by the tag returns both orders, and the expected sequence puts
        // second, the later-created and later-updated order, before first.
        Assert.Equal(new[] { second.Id, first.Id }, (await api.GetOrdersAsync(null, tag)).Select(o => o.Id));
        // Only second was moved to "in_progress", so the status filter plus the tag leaves exactly
        // one order.
        Assert.Equal(second.Id, Assert.Single(await api.GetOrdersAsync("in_progress", tag)).Id);
        // The search text is first's full client name, which narrows the tagged pair to first
        // alone.
        Assert.Equal(first.Id, Assert.Single(await api.GetOrdersAsync(null, "Иванов " + tag)).Id);
        Assert.Empty(await api.GetOrdersAsync("completed", tag));
    }

    [Fact]
    public async Task Order_is_created_edited_and_keeps_its_history()
    {
        var api = await server.LoginAsync();
        // showSystem: false still lists the seeded "manager" account; only its Id and Name are
        // used below.
        var manager = (await api.GetEmployeesAsync(null, showSystem: false)).First(e => e.Username == "manager");
        var order = await ServerFixture.NewOrderAsync(api, "Сидоров " + ServerFixture.Tag(), 25000m, "2030-01-15");
        order.Items = "Диван, 2 кресла";
        order.Materials = new() { new OrderMaterial { Name = "Велюр", Quantity = 6, Unit = "м" } };
        order.ManagerId = manager.Id;
        order.Status = "ready";
        var saved = await api.UpdateOrderAsync(order.Id, order);
        // The saved order resolves ManagerName from the ManagerId set above, so the name comes
        // from the employee record.
        Assert.Equal(manager.Name, saved!.ManagerName);

        var again = await api.GetOrderAsync(order.Id);
        // A fresh read compares the edited fields as one tuple: amount 25000 and deadline
        // "2030-01-15" come from creation, Items and Status from the update.
        Assert.Equal(("Диван, 2 кресла", "ready", 25000m, "2030-01-15"), (again!.Items, again.Status, again.EstimatedAmount!.Value, again.Deadline));
        // Materials set on the order come back through the legacy per-order materials endpoint.
        Assert.Equal("Велюр", Assert.Single(await api.GetLegacyOrderMaterialsAsync(order.Id)).Name);
        var history = await api.GetOrderAuditAsync(order.Id, limit: 50);
        // History is newest first and holds exactly two entries: one "update" from the single
        // UpdateOrderAsync call and one "create".
        Assert.Equal(new[] { "update", "create" }, history.Select(h => h.Action));
    }

    [Fact]
    public async Task Payment_marks_are_echoed()
    {
        var api = await server.LoginAsync();
        var order = await ServerFixture.NewOrderAsync(api, "Оплата " + ServerFixture.Tag());
        // UpdatePaymentStatusAsync takes the field name and the new value, and returns the order
        // with that mark set.
        Assert.Equal("paid", (await api.UpdatePaymentStatusAsync(order.Id, "prepayment_status", "paid"))!.PrepaymentStatus);
        var updated = await api.UpdatePaymentStatusAsync(order.Id, "remainder_status", "paid");
        // Setting the remainder mark leaves the earlier prepayment mark in place.
        Assert.Equal(("paid", "paid"), (updated!.PrepaymentStatus, updated.RemainderStatus));
    }

    [Fact]
    public async Task Task_is_added_started_and_completed()
    {
        var api = await server.LoginAsync();
        var order = await ServerFixture.NewOrderAsync(api, "Задания " + ServerFixture.Tag());
        var master = (await api.GetEmployeesAsync(null, showSystem: false)).First(e => e.Username == "master");
        var task = await api.CreateTaskAsync(new ProductionTaskCreate
        {
            OrderId = order.Id, Department = "upholstery", Title = "Перетянуть сиденье", AssignedTo = master.Id, Priority = 2,
        });
        // A new task starts as "pending", and the server fills AssignedName from the AssignedTo
        // employee.
        Assert.Equal((order.Id, "pending", master.Name), (task!.OrderId, task.Status, task.AssignedName));
        Assert.Contains(await api.GetOrderTasksAsync(order.Id), t => t.Id == task.Id);
        Assert.Contains(await api.GetTasksAsync("upholstery", "pending"), t => t.Id == task.Id);
        // The department filter holds: an upholstery task is absent from the sewing list.
        Assert.DoesNotContain(await api.GetTasksAsync("sewing", null), t => t.Id == task.Id);

        // The master signs in on a separate client; the fixture uses the login as the password.
        var masterApi = await server.LoginAsync("master");
        await masterApi.StartTaskAsync(task.Id);
        Assert.Contains(await masterApi.GetTasksAsync(null, "in_progress"), t => t.Id == task.Id);
        await masterApi.CompleteTaskAsync(task.Id);
        // Single also confirms the order has no other task, and the admin sees the master's
        // completion.
        Assert.Equal("completed", (await api.GetOrderTasksAsync(order.Id)).Single().Status);
    }

    [Fact]
    public async Task Documents_print_as_pdf_with_their_data()
    {
        var api = await server.LoginAsync();
        var order = await ServerFixture.NewOrderAsync(api, "Pechat " + ServerFixture.Tag());
        var lot = await api.CreateStockLotAsync(new StockLotCreate
        {
            ItemId = (await ServerFixture.NewItemAsync(api, "Велюр " + ServerFixture.Tag())).Id, Quantity = 4, UnitPrice = 500,
        });
        // Each pair is a document path and text the PDF must contain. The write-off act is asked
        // for a date range wide enough to cover today.
        foreach (var (path, expected) in new[]
        {
            ($"order/{order.Id}/quote", order.ClientName), ($"lot/{lot!.Id}/receipt", $"N{lot.Id}"),
            ("writeoff?date_from=2026-01-01&date_to=2030-12-31", "Akt spisaniya"),
        })
        {
            // The expected strings are plain Latin text, because ASCII decoding turns every byte
            // above 127 into '?'.
            var text = Encoding.ASCII.GetString(await api.DownloadDocumentAsync(path));
            // A PDF must begin with its header and end with the "%%EOF" trailer and a newline.
            Assert.StartsWith("%PDF-", text);
            Assert.Contains(expected, text);
            Assert.EndsWith("%%EOF\n", text);
        }
    }
}
