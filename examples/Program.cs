/*
 * Example caller: allows one tenant and branch, then runs each inventory job once on the real
 * InventoryService and prints what comes back.
 */
using Platform.Modules.Inventory;

var (tenant, branch) = (Guid.NewGuid(), Guid.NewGuid());
var (flour, sugar, cake) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
// The service gets only the OneScope authorization, so every call below must pass this same tenant
// and branch to be allowed.
var inventory = new InventoryService(new OneScope(tenant, branch));

// The padded name "  Main  " is expected to come back trimmed, as the tests check. Each write
// carries its own idempotency key.
var main = inventory.CreateWarehouse(new(tenant, branch, "  Main  ", new("wh-main")));
var store = inventory.CreateWarehouse(new(tenant, branch, "Store", new("wh-store")));
Console.WriteLine($"1. created warehouse '{main.Name}'");
Console.WriteLine($"2. warehouses: {string.Join(", ", inventory.Warehouses(tenant, branch).Select(x => x.Name))}");
// Per cake sold this deducts 0.2 flour and 0.1 sugar, which Consume multiplies by the quantity
// sold.
inventory.SetRecipe(tenant, branch, new(cake, [new(flour, 0.2m), new(sugar, 0.1m)]));
Console.WriteLine("3. recipe set: cake = 0.2 flour + 0.1 sugar");
var bought = inventory.Append(new(tenant, branch, main.Id, flour, 10, StockMovementKind.Purchase, Guid.NewGuid(), new("buy-1")));
Console.WriteLine($"4. appended {bought.Kind} {bought.Quantity}");
var moved = inventory.Transfer(new(tenant, branch, main.Id, store.Id, flour, 4, Guid.NewGuid(), new("move-1")));
Console.WriteLine($"5. transfer: {string.Join(", ", moved.Select(x => x.Quantity))}");
var adjusted = inventory.Adjust(new(tenant, branch, main.Id, flour, -1, Guid.NewGuid(), "spilled", new("adj-1")));
Console.WriteLine($"6. adjusted {adjusted.Kind} {adjusted.Quantity}");
// Three cakes give 3 × 0.2 = 0.6 flour and 3 × 0.1 = 0.3 sugar, expected as the movements -0.6 and
// -0.3.
var sold = inventory.Consume(new(tenant, branch, main.Id, Guid.NewGuid(), [(cake, 3m)], new("sale-1")));
Console.WriteLine($"7. consumed: {string.Join(", ", sold.Select(x => x.Quantity))}");
// Flour in Main should be 10 − 4 − 1 − 0.6 = 4.4, and in Store 4, because each balance sums that
// product's movements in that warehouse.
Console.WriteLine($"8. flour in Main: {inventory.Balance(tenant, branch, main.Id, flour)}, in Store: {inventory.Balance(tenant, branch, store.Id, flour)}");
var log = inventory.Movements(tenant, branch);
// log[^1] is the last movement in the list; it exists because the earlier steps wrote several.
Console.WriteLine($"9. movements: {log.Count}, last at {log[^1].OccurredAt:O}");
// A fresh tenant id never matches OneScope, so this read is refused.
try { inventory.Warehouses(Guid.NewGuid(), branch); }
catch (UnauthorizedAccessException e) { Console.WriteLine($"refused: {e.Message}"); }
// A zero quantity is rejected whatever the movement kind.
try { inventory.Append(new(tenant, branch, main.Id, flour, 0, StockMovementKind.Waste, Guid.NewGuid(), new("waste-1"))); }
catch (ArgumentException e) { Console.WriteLine($"rejected: {e.Message}"); }

sealed class OneScope(Guid allowedTenant, Guid allowedBranch) : IInventoryAuthorization
{
    public bool CanAccess(Guid tenantId, Guid branchId) => tenantId == allowedTenant && branchId == allowedBranch;
}
