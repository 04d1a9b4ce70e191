/*
 * Tests the stock module against the shared server: items within seeded categories, lots and the
 * movements that set their balance, inventory counts confirmed or cancelled, and an order's
 * material needs moving from needed to issued. Seeded categories are found by name, and
 * ServerFixture.NewItemAsync files items under "Ткань" unless told otherwise. Each test works on
 * its own tagged item and lots, and expected balances and costs follow from the quantities and
 * prices it sets.
 */
using FurnitureCrm.Core.Models;
using Xunit;

namespace FurnitureCrm.Tests.Api;

/// <summary>Nomenclature, lots and movements, inventory, and an order's material needs.</summary>
[Collection("server")]
public class StockTests(ServerFixture server)
{
    [Fact]
    public async Task Items_are_created_edited_searched_and_filtered()
    {
        var api = await server.LoginAsync();
        var tag = ServerFixture.Tag();
        // The seeded foam category supplies DefaultUnit, which the item takes as its unit.
        var foam = (await api.GetStockCategoriesAsync(false)).Single(c => c.Name == "Поролон");
        var item = await api.CreateStockItemAsync(new StockItemCreate
        {
            CategoryId = foam.Id, Collection = "ST", Variant = "2536 " + tag, Unit = foam.DefaultUnit, DensityKgM3 = 25, HardnessKpa = 3.6m,
        });
        // No Name was given: the server builds it from Collection and Variant, giving "ST 2536 "
        // plus the tag. The unit "лист" is the category default.
        Assert.Equal(($"ST 2536 {tag}", "Поролон", "лист", true), (item!.Name, item.CategoryName, item.Unit, item.IsActive));
        // Searching by the tag within the foam category, with the last flag false, finds the
        // single new item.
        Assert.Equal(item.Id, Assert.Single(await api.GetStockItemsAsync(tag, foam.Id, false)).Id);

        await api.UpdateStockItemAsync(item.Id, new StockItemUpdate { CategoryId = foam.Id, Name = item.Name, Unit = "лист", IsActive = false });
        // Once the item is switched off, the search with false returns nothing and the search with
        // true shows it inactive.
        Assert.Empty(await api.GetStockItemsAsync(tag, null, false));
        Assert.False(Assert.Single(await api.GetStockItemsAsync(tag, null, true)).IsActive);
    }

    [Fact]
    public async Task Lot_is_received_and_moved()
    {
        var api = await server.LoginAsync();
        var item = await ServerFixture.NewItemAsync(api, "Рогожка " + ServerFixture.Tag());
        var order = await ServerFixture.NewOrderAsync(api, "Партия " + ServerFixture.Tag());
        var lot = await api.CreateStockLotAsync(new StockLotCreate { ItemId = item.Id, Quantity = 10, UnitPrice = 300, Supplier = "ТканьОпт", ReceivedAt = DateTime.Today.ToString("yyyy-MM-dd") });
        // A new lot starts with its received quantity as balance, a single "receipt" movement and
        // the free-stock owner text.
        Assert.Equal((10m, "receipt", "Свободный остаток"), (lot!.Balance, Assert.Single(lot.Movements).MovementType, lot.OwnerText));

        await api.AddStockMovementAsync(lot.Id, new StockMovementCreate { MovementType = "issue", Quantity = 4, OrderId = order.Id });
        await api.AddStockMovementAsync(lot.Id, new StockMovementCreate { MovementType = "return", Quantity = 1, OrderId = order.Id });
        await api.AddStockMovementAsync(lot.Id, new StockMovementCreate { MovementType = "writeoff", Quantity = 0.5m });
        // The balance is 10 - 4 issued + 1 returned - 0.5 written off - 0.5 adjusted, which gives
        // 6.
        var detail = await api.AddStockMovementAsync(lot.Id, new StockMovementCreate { MovementType = "adjustment", Quantity = -0.5m, Note = "Пересчёт" });
        Assert.Equal(6m, detail!.Balance);
        // A lot's movements are listed newest first.
        Assert.Equal(new[] { "adjustment", "writeoff", "return", "issue", "receipt" }, (await api.GetStockLotAsync(lot.Id))!.Movements.Select(m => m.MovementType));

        var journal = await api.GetStockMovementsAsync(null, null, null, 300);
        // In the journal, an issue against an order carries order text that starts with "Заказ #"
        // and the order id.
        Assert.Contains(journal, m => m.LotId == lot.Id && m.MovementType == "issue" && m.OrderText.StartsWith($"Заказ #{order.Id}"));
        // Issuing to an order does not reserve the lot: it stays under "free" and the "reserved"
        // filter is empty.
        Assert.Equal(lot.Id, Assert.Single(await api.GetStockLotsAsync("free", item.Name, false, null, null)).Id);
        Assert.Empty(await api.GetStockLotsAsync("reserved", item.Name, false, null, null));
    }

    [Fact]
    public async Task Inventory_is_counted_and_confirmed_or_cancelled()
    {
        var api = await server.LoginAsync();
        var cat = (await api.GetStockCategoriesAsync(false)).Single(c => c.Name == "Фурнитура");
        var item = await ServerFixture.NewItemAsync(api, "Ножки " + ServerFixture.Tag(), "Фурнитура");
        var lot = await api.CreateStockLotAsync(new StockLotCreate { ItemId = item.Id, Quantity = 20, UnitPrice = 150 });

        // The inventory is limited to one category, and its lines list the lots in scope with
        // their expected quantities.
        var inv = await api.StartStockInventoryAsync(cat.Id);
        Assert.Equal(("open", "Фурнитура"), (inv!.Status, inv.ScopeText));
        var line = inv.Lines.Single(l => l.LotId == lot!.Id);
        Assert.Equal(20m, line.ExpectedQuantity);
        inv = await api.SetInventoryLineCountAsync(inv.Id, line.Id, 18);
        line = inv!.Lines.Single(l => l.LotId == lot!.Id);
        // Counting 18 against 20 expected gives a difference of -2, valued at -2 × 150 = -300,
        // with one line counted.
        Assert.Equal((-2m, -300m, 1), (line.Difference!.Value, line.DifferenceValue!.Value, inv.LinesCounted));
        // ShortageValue reports the shortfall as a positive 300.
        Assert.Equal(300m, inv.ShortageValue);
        Assert.Contains(await api.GetStockInventoriesAsync(), i => i.Id == inv.Id && i.IsOpen);

        var done = await api.ConfirmStockInventoryAsync(inv.Id);
        Assert.Equal("confirmed", done!.Status);
        var after = await api.GetStockLotAsync(lot!.Id);
        // Confirming adds an "adjustment" movement, now the newest, that sets the balance to the
        // counted 18.
        Assert.Equal((18m, "adjustment"), (after!.Balance, after.Movements.First().MovementType));
        // The inventory PDF contains its number in Latin letters, so ASCII decoding can find it.
        Assert.Contains($"Inventarizatsiya N{inv.Id}", System.Text.Encoding.ASCII.GetString(await api.DownloadDocumentAsync($"inventory/{inv.Id}")));

        // A null scope starts an inventory over every category; cancelling it after a count of 5
        // leaves the balance at 18.
        var second = await api.StartStockInventoryAsync(null);
        await api.SetInventoryLineCountAsync(second!.Id, second.Lines.Single(l => l.LotId == lot.Id).Id, 5);
        Assert.Equal("cancelled", (await api.CancelStockInventoryAsync(second.Id))!.Status);
        Assert.Equal(18m, (await api.GetStockLotAsync(lot.Id))!.Balance);
    }

    [Fact]
    public async Task Need_goes_ordered_received_issued_and_its_leftover_stays_free()
    {
        var api = await server.LoginAsync();
        var item = await ServerFixture.NewItemAsync(api, "Шенилл " + ServerFixture.Tag());
        var order = await ServerFixture.NewOrderAsync(api, "Потребность " + ServerFixture.Tag());
        var need = await api.CreateStockNeedAsync(new StockNeedCreate { OrderId = order.Id, ItemId = item.Id, Quantity = 3 });
        // The unit "м" comes from the item's default fabric category.
        Assert.Equal(("needed", item.Name, "м"), (need!.Status, need.Name, need.Unit));

        need = await api.OrderStockNeedAsync(need.Id, new StockNeedOrderRequest { Supplier = "ТканьОпт", ExpectedPrice = 400, ExpectedDate = "2030-01-10" });
        Assert.Equal("ordered", need!.Status);
        // Ordering the need also moves the order's material status to "заказано".
        Assert.Equal("заказано", (await api.GetOrderAsync(order.Id))!.MaterialStatus);
        // Receiving 5 at 400 creates a lot with balance 5 and books a "Материалы" expense of 5 ×
        // 400 = 2000 for today against the order.
        need = await api.ReceiveStockNeedAsync(need.Id, new StockNeedReceiveRequest { Quantity = 5, UnitPrice = 400 });
        Assert.Equal(("received", 5m), (need!.Status, need.LotBalance!.Value));
        Assert.Contains(await api.GetExpensesAsync(DateTime.Today, DateTime.Today), e => e.OrderId == order.Id && e.Amount == 2000m && e.Category == "Материалы");

        need = await api.IssueStockNeedAsync(need.Id, new StockNeedIssueRequest { Quantity = 3 });
        // Issuing 3 of the 5 costs 3 × 400 = 1200 and leaves a leftover of 2 м.
        Assert.Equal(("issued", 1200m, true, "Остаток: 2 м"), (need!.Status, need.Cost!.Value, need.HasLeftover, need.LeftoverText));
        var info = await api.GetStockNeedLeftoverAsync(need.Id);
        // A leftover of 2 is above the 0.5 threshold, so the server suggests keeping it as free
        // stock.
        Assert.Equal((2m, "free", 0.5m), (info!.Quantity, info.SuggestedAction, info.Threshold!.Value));
        // "auto" applies the suggested action: the need no longer has a leftover, the lot shows as
        // free for the item, and the order moves to "выдано в работу".
        var result = await api.ResolveStockNeedLeftoverAsync(need.Id, new StockNeedLeftoverRequest { Action = "auto" });
        Assert.False(result!.Need.HasLeftover);
        Assert.Contains("свободным", result.Message);
        Assert.Equal(need.LotId, Assert.Single(await api.GetStockLotsAsync(filter: "free", type: null, all: false, itemId: item.Id)).Id);
        Assert.Equal("выдано в работу", (await api.GetOrderAsync(order.Id))!.MaterialStatus);
        Assert.Single(await api.GetStockNeedsAsync(order.Id));
    }

    [Fact]
    public async Task Needs_are_taken_from_stock_given_by_client_cancelled_and_deleted()
    {
        var api = await server.LoginAsync();
        var item = await ServerFixture.NewItemAsync(api, "Флок " + ServerFixture.Tag());
        var order = await ServerFixture.NewOrderAsync(api, "Со склада " + ServerFixture.Tag());
        var free = await api.CreateStockLotAsync(new StockLotCreate { ItemId = item.Id, Quantity = 8, UnitPrice = 250 });

        var fromStock = await api.CreateStockNeedAsync(new StockNeedCreate { OrderId = order.Id, ItemId = item.Id, Quantity = 2.5m });
        fromStock = await api.TakeStockNeedFromStockAsync(fromStock!.Id, new StockNeedFromStockRequest { LotId = free!.Id });
        // Taking 2.5 from a lot of 8 at 250 costs 2.5 × 250 = 625 and leaves a balance of 8 - 2.5
        // = 5.5. The need goes straight to "issued" with no leftover.
        Assert.Equal(("issued", 625m, 5.5m, false), (fromStock!.Status, fromStock.Cost!.Value, fromStock.LotBalance!.Value, fromStock.HasLeftover));

        // A client's own material has a name but no stock item.
        var own = await api.CreateStockNeedAsync(new StockNeedCreate { OrderId = order.Id, Name = "Ткань клиента", Quantity = 4, IsClientMaterial = true });
        // An empty request is enough to receive and then issue client material.
        own = await api.ReceiveStockNeedAsync(own!.Id, new StockNeedReceiveRequest());
        Assert.Equal("received", own!.Status);
        Assert.Equal("issued", (await api.IssueStockNeedAsync(own.Id, new StockNeedIssueRequest()))!.Status);

        var spare = await api.CreateStockNeedAsync(new StockNeedCreate { OrderId = order.Id, Name = "Кант", Quantity = 6 });
        // A need is cancelled before it is deleted; afterwards only the two other needs remain, in
        // the order they were created.
        Assert.Equal("cancelled", (await api.CancelStockNeedAsync(spare!.Id))!.Status);
        await api.DeleteStockNeedAsync(spare.Id);
        Assert.Equal(new[] { fromStock.Id, own.Id }, (await api.GetStockNeedsAsync(order.Id)).Select(n => n.Id));
    }
}
