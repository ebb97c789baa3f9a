/*
 * Runs each inventory job once through InventoryService, then the scope, idempotency and
 * validation rules those jobs rest on.
 */
using Platform.Shared.Contracts;

namespace Platform.Modules.Inventory.Tests;

public sealed class InventoryServiceTests
{
    /// <summary>
    /// These ids are static and so shared by every test. The service field below is not static, so
    /// each test gets its own instance and empty state.
    /// </summary>
    static readonly Guid Tenant = Guid.NewGuid(), Branch = Guid.NewGuid(), OtherBranch = Guid.NewGuid();
    static readonly Guid Flour = Guid.NewGuid(), Sugar = Guid.NewGuid(), Cake = Guid.NewGuid();
    /// <summary>
    /// Two branches of one tenant are allowed so that cross-branch tests can write in OtherBranch,
    /// while any other tenant is refused.
    /// </summary>
    readonly InventoryService _inventory = new(new Allow((Tenant, Branch), (Tenant, OtherBranch)));

    /// <summary>
    /// The key doubles as the warehouse name and its idempotency key. Calling this twice with one
    /// key in one scope returns the stored warehouse.
    /// </summary>
    WarehouseDto Warehouse(string key, Guid? branch = null) => _inventory.CreateWarehouse(new(Tenant, branch ?? Branch, key, new(key)));
    /// <summary>
    /// The reference id is fresh on every call, so only the key decides whether a repeat is
    /// recognised.
    /// </summary>
    AppendStockRequest Purchase(Guid warehouse, decimal quantity, string key, Guid? branch = null) =>
        new(Tenant, branch ?? Branch, warehouse, Flour, quantity, StockMovementKind.Purchase, Guid.NewGuid(), new(key));

    [Fact]
    public void CreateWarehouse_StoresTrimmedName_AndRequiresOne()
    {
        Assert.Equal("Main", _inventory.CreateWarehouse(new(Tenant, Branch, "  Main ", new("k"))).Name);
        Assert.Throws<ArgumentException>(() => _inventory.CreateWarehouse(new(Tenant, Branch, " ", new("k2"))));
    }

    [Fact]
    public void Warehouses_ListsOnlyThatScope()
    {
        Warehouse("a"); Warehouse("b", OtherBranch);
        Assert.Equal(["a"], _inventory.Warehouses(Tenant, Branch).Select(x => x.Name));
    }

    [Fact]
    public void SetRecipe_LaterRecipeReplaces_RejectedOneLeavesIt()
    {
        var main = Warehouse("main");
        _inventory.SetRecipe(Tenant, Branch, new(Cake, [new(Flour, 1)]));
        _inventory.SetRecipe(Tenant, Branch, new(Cake, [new(Sugar, 2)]));
        // Neither rejected recipe replaces the stored one. The sale below still deducts 2 sugar ×
        // 1 cake = -2, from the second recipe.
        Assert.Throws<ArgumentException>(() => _inventory.SetRecipe(Tenant, Branch, new(Cake, [])));
        Assert.Throws<ArgumentException>(() => _inventory.SetRecipe(Tenant, Branch, new(Cake, [new(Flour, 0)])));
        var sold = _inventory.Consume(new(Tenant, Branch, main.Id, Guid.NewGuid(), [(Cake, 1m)], new("sale")));
        Assert.Equal((Sugar, -2m), (sold.Single().ProductId, sold.Single().Quantity));
    }

    [Fact]
    public void Append_WritesMovementOfItsKind()
    {
        var main = Warehouse("main");
        var waste = _inventory.Append(new(Tenant, Branch, main.Id, Flour, -2, StockMovementKind.Waste, Guid.NewGuid(), new("w")));
        Assert.Equal((StockMovementKind.Waste, -2m), (waste.Kind, waste.Quantity));
        Assert.Equal(waste, _inventory.Movements(Tenant, Branch).Single());
    }

    [Fact]
    public void Append_ZeroQuantity_RejectedEvenWithUsedKey()
    {
        var main = Warehouse("main");
        _inventory.Append(Purchase(main.Id, 5, "p"));
        // Key "p" is already used, yet the zero quantity throws instead of returning the stored
        // movement. So validation runs before the key lookup.
        Assert.Throws<ArgumentException>(() => _inventory.Append(Purchase(main.Id, 0, "p")));
    }

    [Fact]
    public void Transfer_MovesQuantityUnderOneTransferId()
    {
        var (from, to) = (Warehouse("from"), Warehouse("to"));
        var transferId = Guid.NewGuid();
        var moved = _inventory.Transfer(new(Tenant, Branch, from.Id, to.Id, Flour, 4, transferId, new("t")));
        // The source movement comes first with -4, then the destination with +4.
        Assert.Equal([-4m, 4m], moved.Select(x => x.Quantity));
        Assert.All(moved, x => Assert.Equal((StockMovementKind.Transfer, transferId), (x.Kind, x.ReferenceId)));
    }

    [Fact]
    public void Transfer_RejectsNonPositive_AndMissingDestinationWritesNothing()
    {
        var from = Warehouse("from");
        Assert.Throws<ArgumentException>(() => _inventory.Transfer(new(Tenant, Branch, from.Id, from.Id, Flour, 0, Guid.NewGuid(), new("t0"))));
        // The destination id names no warehouse, so KeyNotFoundException is expected. The next
        // assertion shows that the source movement was not written either.
        Assert.Throws<KeyNotFoundException>(() => _inventory.Transfer(new(Tenant, Branch, from.Id, Guid.NewGuid(), Flour, 1, Guid.NewGuid(), new("t"))));
        Assert.Empty(_inventory.Movements(Tenant, Branch));
    }

    [Fact]
    public void Adjust_WritesAdjustment_AndRequiresReason()
    {
        var main = Warehouse("main");
        var adjusted = _inventory.Adjust(new(Tenant, Branch, main.Id, Flour, -1, Guid.NewGuid(), "spilled", new("a")));
        Assert.Equal((StockMovementKind.Adjustment, -1m), (adjusted.Kind, adjusted.Quantity));
        Assert.Throws<ArgumentException>(() => _inventory.Adjust(new(Tenant, Branch, main.Id, Flour, -1, Guid.NewGuid(), " ", new("a2"))));
    }

    [Fact]
    public void Consume_DeductsRecipeTimesSold_AndSkipsProductsWithoutRecipe()
    {
        var main = Warehouse("main");
        var order = Guid.NewGuid();
        _inventory.SetRecipe(Tenant, Branch, new(Cake, [new(Flour, 0.2m), new(Sugar, 0.1m)]));
        // The second product has no recipe, so it adds no movement instead of throwing.
        var sold = _inventory.Consume(new(Tenant, Branch, main.Id, order, [(Cake, 3m), (Guid.NewGuid(), 5m)], new("s")));
        // Each ingredient movement is the recipe amount times the quantity sold, made negative:
        // 0.2 × 3 → -0.6 and 0.1 × 3 → -0.3. They keep the recipe's order.
        Assert.Equal([(Flour, -0.6m), (Sugar, -0.3m)], sold.Select(x => (x.ProductId, x.Quantity)));
        Assert.All(sold, x => Assert.Equal((StockMovementKind.Sale, order), (x.Kind, x.ReferenceId)));
    }

    [Fact]
    public void Balance_SumsMovementsOfThatProductAndWarehouse()
    {
        var (main, other) = (Warehouse("main"), Warehouse("other"));
        _inventory.Append(Purchase(main.Id, 10, "p1"));
        // A negative purchase is accepted, so main sums to 10 − 3 = 7. The purchase of 7 in the
        // other warehouse is not counted.
        _inventory.Append(Purchase(main.Id, -3, "p2"));
        _inventory.Append(Purchase(other.Id, 7, "p3"));
        Assert.Equal(7, _inventory.Balance(Tenant, Branch, main.Id, Flour));
        // Sugar has no movements there, so its balance is 0 rather than an error.
        Assert.Equal(0, _inventory.Balance(Tenant, Branch, main.Id, Sugar));
    }

    [Fact]
    public void Movements_ListOnlyThatScope_StampedByTheInjectedClock()
    {
        var at = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
        // Here the clock is injected as the second argument so that OccurredAt can be compared
        // exactly.
        var inventory = new InventoryService(new Allow((Tenant, Branch), (Tenant, OtherBranch)), new FixedClock(at));
        var main = inventory.CreateWarehouse(new(Tenant, Branch, "main", new("w")));
        // Key "w" is reused in another branch and still creates a second warehouse, because keys
        // are kept per scope.
        var other = inventory.CreateWarehouse(new(Tenant, OtherBranch, "other", new("w")));
        inventory.Append(Purchase(main.Id, 1, "p"));
        inventory.Append(Purchase(other.Id, 2, "p", OtherBranch));
        // Single() also proves that the OtherBranch purchase is left out of this scope.
        Assert.Equal(at, inventory.Movements(Tenant, Branch).Single().OccurredAt);
    }

    [Fact]
    public void RefusedScope_ThrowsForReadsAndWrites()
    {
        var stranger = Guid.NewGuid();
        Assert.Throws<UnauthorizedAccessException>(() => _inventory.Warehouses(stranger, Branch));
        Assert.Throws<UnauthorizedAccessException>(() => _inventory.CreateWarehouse(new(stranger, Branch, "x", new("k"))));
        Assert.Throws<UnauthorizedAccessException>(() => _inventory.SetRecipe(stranger, Branch, new(Cake, [new(Flour, 1)])));
        Assert.Throws<UnauthorizedAccessException>(() => _inventory.Movements(stranger, Branch));
        // The refused CreateWarehouse left nothing behind in the allowed scope.
        Assert.Empty(_inventory.Warehouses(Tenant, Branch));
    }

    [Fact]
    public void WarehouseOfAnotherScope_IsNotFound()
    {
        var elsewhere = Warehouse("elsewhere", OtherBranch);
        // OtherBranch is allowed, but its warehouse is not found when used from Branch. Warehouse
        // lookup is limited to the request's scope.
        Assert.Throws<KeyNotFoundException>(() => _inventory.Append(Purchase(elsewhere.Id, 1, "p")));
        Assert.Throws<KeyNotFoundException>(() => _inventory.Balance(Tenant, Branch, elsewhere.Id, Flour));
    }

    [Fact]
    public void RepeatedKey_ReturnsStoredResultWithoutWritingAgain()
    {
        var main = Warehouse("main");
        var first = _inventory.Append(Purchase(main.Id, 5, "p"));
        // The repeated key returns the very same object, and its quantity of 9 is ignored.
        Assert.Same(first, _inventory.Append(Purchase(main.Id, 9, "p")));
        Assert.Single(_inventory.Movements(Tenant, Branch));
        // The helper stored key "main", so a new name under that key still returns the original
        // warehouse.
        Assert.Same(main, _inventory.CreateWarehouse(new(Tenant, Branch, "again", new("main"))));
        Assert.Single(_inventory.Warehouses(Tenant, Branch));
    }

    [Fact]
    public void EqualKeysInTwoScopes_StayApart()
    {
        var here = _inventory.CreateWarehouse(new(Tenant, Branch, "here", new("same")));
        var there = _inventory.CreateWarehouse(new(Tenant, OtherBranch, "there", new("same")));
        Assert.NotEqual(here.Id, there.Id);
    }

    [Fact]
    public void FailedWrite_CanBeRetriedWithItsKey()
    {
        Assert.Throws<ArgumentException>(() => _inventory.CreateWarehouse(new(Tenant, Branch, "", new("k"))));
        // The earlier call failed validation, so key "k" was not used up and this retry succeeds.
        Assert.Equal("main", _inventory.CreateWarehouse(new(Tenant, Branch, "main", new("k"))).Name);
    }

    [Fact]
    public void BlankOrDefaultKey_IsRejected()
    {
        Assert.Throws<ArgumentException>(() => _inventory.CreateWarehouse(new(Tenant, Branch, "main", new(" "))));
        // A default IdempotencyKey has a null Value, which is rejected just like a blank one.
        Assert.Throws<ArgumentException>(() => _inventory.CreateWarehouse(new(Tenant, Branch, "main", default)));
        Assert.Empty(_inventory.Warehouses(Tenant, Branch));
    }

    sealed class Allow(params (Guid TenantId, Guid BranchId)[] scopes) : IInventoryAuthorization
    {
        /// <summary>
        /// The tenant and branch are compared as a tuple, so both must match the same allowed pair.
        /// </summary>
        public bool CanAccess(Guid tenantId, Guid branchId) => scopes.Contains((tenantId, branchId));
    }
    sealed class FixedClock(DateTimeOffset at) : IClock { public DateTimeOffset UtcNow => at; }
}
