/*
 * Checks the text and action flags the stock models compute for display. Lots, inventory acts and
 * material needs each build their strings from optional fields, skip or replace the parts left
 * empty, and switch wording by status. The needs theory pins down which actions each status allows
 * for own and client material.
 */
using FurnitureCrm.Core.Models;
using Xunit;

namespace FurnitureCrm.Tests;

public class StockModelTests
{
    [Fact]
    public void LotShowsOwnerSizesAndRoundedAmounts()
    {
        // Amounts drop trailing zeros, so 12.500 becomes 12.5, and prices round to two places, so
        // 3.456 becomes 3.46.
        var lot = new StockLot { Id = 7, ItemName = "ЛДСП", Unit = "м", Balance = 12.500m, UnitPrice = 3.456m };
        // A lot with no OrderId counts as free stock.
        Assert.Equal("Свободный остаток", lot.OwnerText);
        Assert.Equal("", lot.DimensionsText);
        Assert.Equal("12.5 м", lot.BalanceText);
        Assert.Equal("3.46 ₽", lot.UnitPriceText);
        Assert.Equal("#7 · ЛДСП · остаток 12.5 м · 3.46 ₽", lot.DisplayText);

        lot.OrderId = 15;
        // A whitespace-only client name is left out of the owner text.
        lot.OrderClient = " ";
        Assert.Equal("Заказ #15", lot.OwnerText);
        lot.OrderClient = "Иванов";
        Assert.Equal("Заказ #15 (Иванов)", lot.OwnerText);

        lot.LengthMm = 2800;
        lot.ThicknessMm = 18;
        // A missing width is shown as "?", and the dimensions are added to DisplayText only once a
        // size is set.
        Assert.Equal("2800×?×18 мм", lot.DimensionsText);
        Assert.EndsWith(" · 2800×?×18 мм", lot.DisplayText);
    }

    [Fact]
    public void InventoryTextsFollowStatusAndCounters()
    {
        // A new act with the default status counts as open. With no CreatedAt, the title ends
        // right after "от".
        var act = new StockInventory { Id = 4, LinesTotal = 10, LinesCounted = 6, LinesDiffering = 2 };
        Assert.True(act.IsOpen);
        Assert.Equal("Идёт пересчёт", act.StatusText);
        Assert.Equal("Все свободные остатки", act.ScopeText);
        Assert.Equal("6 из 10", act.ProgressText);
        Assert.Equal("№4 от ", act.TitleText);
        Assert.Equal("Посчитано 6 из 10 · расхождений: 2", act.SummaryText);

        act.SurplusValue = 150.5m;
        act.ShortageValue = 20m;
        // Surplus and shortage are added only once set, and the shortage uses a minus sign before
        // its amount.
        Assert.Equal("Посчитано 6 из 10 · расхождений: 2 · излишки +150.5 ₽ · недостача −20 ₽", act.SummaryText);

        act.CategoryName = "Поролон";
        act.Status = "confirmed";
        Assert.Equal("Поролон", act.ScopeText);
        Assert.False(act.IsOpen);
        Assert.Equal("Подтверждена", act.StatusText);
        act.Status = "cancelled";
        Assert.Equal("Отменена", act.StatusText);
        act.Status = "odd";
        // An unknown status is shown as its raw code.
        Assert.Equal("odd", act.StatusText);

        var created = new DateTime(2026, 3, 5, 9, 30, 0, DateTimeKind.Utc);
        act.CreatedAt = created;
        // CreatedAt is stored in UTC and shown in local time.
        Assert.Equal($"№4 от {created.ToLocalTime():dd.MM.yyyy HH:mm}", act.TitleText);
    }

    /// <summary>
    /// Client material is never ordered or taken from stock, and a needed client material can be
    /// issued directly. Deletion is allowed only in the needed and cancelled states.
    /// </summary>
    [Theory]
    // status, client material, CanOrder, CanReceive, CanTakeFromStock, CanIssue, CanCancel, CanDelete
    [InlineData("needed", false, true, true, true, false, true, true)]
    [InlineData("needed", true, false, true, false, true, true, true)]
    [InlineData("ordered", false, false, true, true, false, true, false)]
    [InlineData("ordered", true, false, true, false, true, true, false)]
    [InlineData("received", false, false, false, false, true, false, false)]
    [InlineData("received", true, false, false, false, true, false, false)]
    [InlineData("issued", false, false, false, false, false, false, false)]
    [InlineData("cancelled", false, false, false, false, false, false, true)]
    public void NeedFlagsFollowStatusAndOwner(string status, bool client, bool order, bool receive,
        bool fromStock, bool issue, bool cancel, bool delete)
    {
        var need = new StockNeed { Status = status, IsClientMaterial = client };
        Assert.Equal(order, need.CanOrder);
        Assert.Equal(receive, need.CanReceive);
        Assert.Equal(fromStock, need.CanTakeFromStock);
        Assert.Equal(issue, need.CanIssue);
        Assert.Equal(cancel, need.CanCancel);
        Assert.Equal(delete, need.CanDelete);
    }

    [Fact]
    public void NeedTextsSkipEmptyParts()
    {
        var need = new StockNeed { Unit = "м", Quantity = 2.50m };
        // The quantity drops trailing zeros: 2.50 becomes 2.5.
        Assert.Equal("2.5 м", need.QuantityText);
        Assert.Equal("", need.DetailsText);
        Assert.Equal("", need.CostText);
        Assert.False(need.HasLeftover);
        Assert.Equal("", need.LeftoverText);

        // A zero leftover counts as no leftover, the same as null.
        need.LeftoverQuantity = 0;
        Assert.False(need.HasLeftover);
        need.LeftoverQuantity = 0.75m;
        need.Cost = 1200.456m;
        Assert.Equal("Остаток: 0.75 м", need.LeftoverText);
        Assert.Equal("1200.46 ₽", need.CostText);

        need.IsClientMaterial = true;
        need.Supplier = "Мебельторг";
        need.ExpectedDate = "2026-04-01";
        need.UsedQuantity = 1.5m;
        need.LotId = 9;
        need.Note = "срочно";
        // The parts are joined with " · ", and empty ones are skipped.
        Assert.Equal("материал клиента · Мебельторг · использовано 1.5 м · партия #9 · срочно", need.DetailsText);
        need.Status = "ordered";
        // The expected date appears only once the status is "ordered".
        Assert.Equal("материал клиента · Мебельторг · ждём к 2026-04-01 · использовано 1.5 м · партия #9 · срочно",
            need.DetailsText);
    }
}
