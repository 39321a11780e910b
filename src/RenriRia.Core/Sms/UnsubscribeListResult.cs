/*
 * Result of an unsubscribe-list fetch: Ok or Error, plus Total and Numbers, which starts empty.
 */
namespace RenriRia.Core.Sms;

public sealed class UnsubscribeListResult
{
    public bool Ok { get; init; }

    public int Total { get; init; }

    public List<string> Numbers { get; init; } = new();

    public string? Error { get; init; }

    public int HttpCode { get; init; }
}
