/*
 * Declares three immutable request records for stock operations, each scoped by tenant and branch
 * and carrying an idempotency key; being records, two requests with equal fields compare equal.
 */
using Platform.Shared.Contracts;

namespace Platform.Modules.Inventory;

public sealed record AppendStockRequest(
    Guid TenantId,
    Guid BranchId,
    Guid WarehouseId,
    Guid ProductId,
    decimal Quantity,
    StockMovementKind Kind,
    Guid ReferenceId,
    IdempotencyKey IdempotencyKey) : IIdempotentRequest;

/// <summary>
/// One TenantId and BranchId cover both warehouses, so a transfer's source and destination share
/// the same tenant and branch.
/// </summary>
public sealed record TransferStockRequest(
    Guid TenantId,
    Guid BranchId,
    Guid SourceWarehouseId,
    Guid DestinationWarehouseId,
    Guid ProductId,
    decimal Quantity,
    Guid TransferId,
    IdempotencyKey IdempotencyKey) : IIdempotentRequest;

/// <summary>
/// Reason is compared along with the other fields in record equality.
/// </summary>
public sealed record AdjustStockRequest(
    Guid TenantId,
    Guid BranchId,
    Guid WarehouseId,
    Guid ProductId,
    decimal Quantity,
    Guid AdjustmentId,
    string Reason,
    IdempotencyKey IdempotencyKey) : IIdempotentRequest;
