/*
 * Describes a sale whose product lines Consume turns, through stored recipes, into ingredient
 * deductions.
 */
using Platform.Shared.Contracts;

namespace Platform.Modules.Inventory;

public sealed record ConsumeRequest(
    Guid TenantId,
    Guid BranchId,
    Guid WarehouseId,
    Guid OrderId,
    IReadOnlyList<(Guid ProductId, decimal Quantity)> Lines,
    IdempotencyKey IdempotencyKey) : IIdempotentRequest;
