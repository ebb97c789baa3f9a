/*
 * Immutable records for warehouse, stock movement and recipe data, plus a warehouse-creation
 * request that carries an IdempotencyKey and implements IIdempotentRequest.
 */
using Platform.Shared.Contracts;


namespace Platform.Modules.Inventory;

/// <summary>Плоские DTO/запросы модуля.</summary>
public sealed record WarehouseDto(Guid Id, Guid TenantId, Guid BranchId, string Name);

public sealed record StockMovementDto(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    Guid WarehouseId,
    Guid ProductId,
    decimal Quantity,
    StockMovementKind Kind,
    Guid ReferenceId,
    DateTimeOffset OccurredAt);

public sealed record RecipeLineDto(Guid ProductId, decimal Quantity);

/// <summary>
/// Record equality compares Lines through the list's own Equals, which for ordinary lists is by
/// reference, not by contents.
/// </summary>
public sealed record RecipeDto(Guid ProductId, IReadOnlyList<RecipeLineDto> Lines);

public sealed record CreateWarehouseRequest(
    Guid TenantId,
    Guid BranchId,
    string Name,
    IdempotencyKey IdempotencyKey) : IIdempotentRequest;
