/*
 * Keeps warehouses, stock movements, recipes and replayed results in memory inside one service
 * instance. Each public call first checks tenant and branch access. Each write runs through
 * Execute, which stores its result under a key scoped to tenant and branch, so a repeated request
 * gets the stored result back without writing again. Writes go through AppendCore, which checks
 * that the warehouse belongs to the same scope before it adds a timestamped movement. Balances are
 * not stored but summed from the movements each time they are asked for.
 */
using Platform.Shared.Contracts;

namespace Platform.Modules.Inventory;

public interface IInventoryAuthorization
{
    bool CanAccess(Guid tenantId, Guid branchId);
}
public enum StockMovementKind
{
    Sale = 0,
    Purchase = 1,
    Transfer = 2,
    Waste = 3,
    Count = 4,
    Adjustment = 5,
    Return = 6,
    Production = 7
}
public sealed class InventoryService(IInventoryAuthorization authorization, IClock? clock = null)
{
    readonly IInventoryAuthorization _authorization = authorization;
    /// <summary>
    /// Without an injected clock, movement timestamps come from the system's UTC time.
    /// </summary>
    readonly IClock _clock = clock ?? new SystemClock();
    readonly List<WarehouseDto> _warehouses = [];
    readonly List<StockMovementDto> _movements = [];
    /// <summary>
    /// Holds one recipe per product within a tenant and branch; SetRecipe replaces any earlier one.
    /// </summary>
    readonly Dictionary<(Guid TenantId, Guid BranchId, Guid ProductId), RecipeDto> _recipes = [];
    /// <summary>
    /// Maps scoped idempotency keys to the first result; ordinal comparison makes keys
    /// case-sensitive.
    /// </summary>
    readonly Dictionary<string, object> _idempotent = new(StringComparer.Ordinal);
    public IReadOnlyList<StockMovementDto> Movements(Guid tenantId, Guid branchId)
    {
        Authorize(tenantId, branchId); return _movements.Where(x => x.TenantId == tenantId && x.BranchId == branchId).ToArray();
    }

    public WarehouseDto CreateWarehouse(CreateWarehouseRequest request)
    {
        Authorize(request.TenantId, request.BranchId);
        return Execute(request.TenantId, request.BranchId, request.IdempotencyKey, () =>
        {
            if (string.IsNullOrWhiteSpace(request.Name)) throw new ArgumentException("Warehouse name is required.", nameof(request));
            var warehouse = new WarehouseDto(IdGenerator.NewId(), request.TenantId, request.BranchId, request.Name.Trim());
            _warehouses.Add(warehouse); return warehouse;
        });
    }
    public IReadOnlyList<WarehouseDto> Warehouses(Guid tenantId, Guid branchId)
    {
        Authorize(tenantId, branchId); return _warehouses.Where(x => x.TenantId == tenantId && x.BranchId == branchId).ToArray();
    }
    public void SetRecipe(Guid tenantId, Guid branchId, RecipeDto recipe)
    {
        Authorize(tenantId, branchId);
        // A recipe with no lines, or with any zero or negative ingredient quantity, is rejected
        // and the stored recipe stays unchanged.
        if (recipe.Lines.Count == 0 || recipe.Lines.Any(x => x.Quantity <= 0)) throw new ArgumentException("Recipe quantities must be positive.", nameof(recipe));
        _recipes[(tenantId, branchId, recipe.ProductId)] = recipe;
    }
    public StockMovementDto Append(AppendStockRequest request)
    {
        Authorize(request.TenantId, request.BranchId);
        // This check runs before Execute, so a zero quantity is rejected even when its key was
        // already used.
        if (request.Quantity == 0) throw new ArgumentException("Quantity cannot be zero.", nameof(request));
        return Execute(request.TenantId, request.BranchId, request.IdempotencyKey, () => AppendCore(request.TenantId, request.BranchId, request.WarehouseId, request.ProductId, request.Quantity, request.Kind, request.ReferenceId));
    }
    public IReadOnlyList<StockMovementDto> Transfer(TransferStockRequest request)
    {
        Authorize(request.TenantId, request.BranchId);
        if (request.Quantity <= 0) throw new ArgumentException("Quantity must be positive.", nameof(request));
        return Execute<IReadOnlyList<StockMovementDto>>(request.TenantId, request.BranchId, request.IdempotencyKey, () =>
        {
            // Both warehouses are checked before either movement is written, so a missing
            // destination leaves no one-sided source deduction.
            EnsureWarehouse(request.SourceWarehouseId, request.TenantId, request.BranchId);
            EnsureWarehouse(request.DestinationWarehouseId, request.TenantId, request.BranchId);
            // The two movements share the TransferId: a quantity of 5 writes -5 at the source and
            // +5 at the destination.
            return
            [
                AppendCore(request.TenantId, request.BranchId, request.SourceWarehouseId, request.ProductId, -request.Quantity, StockMovementKind.Transfer, request.TransferId),
                AppendCore(request.TenantId, request.BranchId, request.DestinationWarehouseId, request.ProductId, request.Quantity, StockMovementKind.Transfer, request.TransferId)
            ];
        });
    }
    public StockMovementDto Adjust(AdjustStockRequest request)
    {
        Authorize(request.TenantId, request.BranchId);
        if (string.IsNullOrWhiteSpace(request.Reason)) throw new ArgumentException("Reason is required.", nameof(request));
        return Execute(request.TenantId, request.BranchId, request.IdempotencyKey, () => AppendCore(request.TenantId, request.BranchId, request.WarehouseId, request.ProductId, request.Quantity, StockMovementKind.Adjustment, request.AdjustmentId));
    }
    public IReadOnlyList<StockMovementDto> Consume(ConsumeRequest request)
    {
        Authorize(request.TenantId, request.BranchId);
        return Execute(request.TenantId, request.BranchId, request.IdempotencyKey, () =>
        {
            var movements = new List<StockMovementDto>();
            foreach (var line in request.Lines)
            {
                // Products without a recipe deduct nothing.
                if (!_recipes.TryGetValue((request.TenantId, request.BranchId, line.ProductId), out var recipe)) continue;
                foreach (var ingredient in recipe.Lines)
                {
                    // The ingredient amount is scaled by the sold quantity and negated, so 0.2 per
                    // unit with 3 sold records -0.6. Every line uses the same warehouse, so an
                    // unknown warehouse fails at the first append, before anything is written.
                    movements.Add(AppendCore(request.TenantId, request.BranchId, request.WarehouseId, ingredient.ProductId,
                        -ingredient.Quantity * line.Quantity, StockMovementKind.Sale, request.OrderId));
                }
            }
            return movements;
        });
    }
    public decimal Balance(Guid tenantId, Guid branchId, Guid warehouseId, Guid productId)
    {
        Authorize(tenantId, branchId); EnsureWarehouse(warehouseId, tenantId, branchId);
        // Sums signed quantities of every kind, so a purchase of +10 and a sale of -3 give 7. A
        // product with no movements gives 0.
        return _movements.Where(x => x.TenantId == tenantId && x.BranchId == branchId && x.WarehouseId == warehouseId && x.ProductId == productId).Sum(x => x.Quantity);
    }
    StockMovementDto AppendCore(Guid tenantId, Guid branchId, Guid warehouseId, Guid productId, decimal quantity, StockMovementKind kind, Guid referenceId)
    {
        EnsureWarehouse(warehouseId, tenantId, branchId);
        var movement = new StockMovementDto(IdGenerator.NewId(), tenantId, branchId, warehouseId, productId, quantity, kind, referenceId, _clock.UtcNow);
        _movements.Add(movement); return movement;
    }
    void EnsureWarehouse(Guid id, Guid tenantId, Guid branchId)
    {
        if (!_warehouses.Any(x => x.Id == id && x.TenantId == tenantId && x.BranchId == branchId)) throw new KeyNotFoundException("Warehouse is not in the authorized scope.");
    }
    void Authorize(Guid tenantId, Guid branchId)
    { if (!_authorization.CanAccess(tenantId, branchId)) throw new UnauthorizedAccessException("Inventory scope is not authorized."); }

    T Execute<T>(Guid tenantId, Guid branchId, IdempotencyKey key, Func<T> action)
    {
        if (string.IsNullOrWhiteSpace(key.Value)) throw new ArgumentException("Idempotency key is required.", nameof(key));
        // Putting tenant and branch in front of the key stops equal client keys from colliding
        // across scopes.
        var scopedKey = $"{tenantId:N}/{branchId:N}/{key.Value}";
        // A repeat returns the stored result without running the action or comparing the request
        // contents. If the same key is reused by an operation with another result type, this cast
        // throws.
        if (_idempotent.TryGetValue(scopedKey, out var value)) return (T)value;
        // The result is stored only after the action returns, so a call whose action throws can be
        // retried with the same key.
        var result = action(); _idempotent[scopedKey] = result!; return result;
    }
    internal sealed class SystemClock : IClock { public DateTimeOffset UtcNow => DateTimeOffset.UtcNow; }
}
