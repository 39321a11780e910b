namespace RenriRia.Core.Sms;

/// <summary>The Mobile Message calls the services make; <see cref="MobileMessageClient"/> is the real one.</summary>
public interface IMobileMessageClient
{
    /// <summary>
    /// sender must be a non-blank Sender ID; the real client refuses to send without one.
    /// </summary>
    Task<MobileMessageResult> SendAsync(string username, string password, string to, string body,
        string? sender, CancellationToken ct = default);

    /// <summary>
    /// limit and offset go into the query string to page through the account's list.
    /// </summary>
    Task<UnsubscribeListResult> GetUnsubscribesAsync(string username, string password,
        int limit, int offset, CancellationToken ct = default);

    Task<ReceivedListResult> GetReceivedAsync(string username, string password,
        int limit, int offset, CancellationToken ct = default);

    Task<MobileMessageResult> AddUnsubscribeAsync(string username, string password, string number,
        CancellationToken ct = default);

    Task<MobileMessageResult> RemoveUnsubscribeAsync(string username, string password, string number,
        CancellationToken ct = default);
}
