/*
 * Result of a hex driver operation: success, cancellation, and log text.
 */
namespace Comfort.Core.Kw1281
{
    public sealed record HexDriverOperationResult(bool Success, bool Cancelled, string Log);
}
