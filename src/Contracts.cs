/*
 * Shared contracts that the inventory requests and service rely on: the idempotency key every
 * write carries, the interface the requests implement, the clock and the id source.
 */
namespace Platform.Shared.Contracts;

/// <summary>A value type, so a default key reaches the blank-key check with a null Value.</summary>
public readonly record struct IdempotencyKey(string Value);

public interface IIdempotentRequest
{
    IdempotencyKey IdempotencyKey { get; }
}
public interface IClock
{
    DateTimeOffset UtcNow { get; }
}
public static class IdGenerator
{
    public static Guid NewId() => Guid.NewGuid();
}
