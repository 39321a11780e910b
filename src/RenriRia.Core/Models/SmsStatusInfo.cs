namespace RenriRia.Core.Models;

public sealed class SmsStatusInfo
{
    public bool Configured { get; init; }
    /// <summary>
    /// Reflects the sms_live setting alone; a real send also needs Configured.
    /// </summary>
    public bool Live { get; init; }
    public bool HasSecret { get; init; }
    /// <summary>
    /// The key is returned as stored; the secret is exposed only through HasSecret.
    /// </summary>
    public string ApiKey { get; init; } = "";
    public string Sender { get; init; } = "";
    // "ready" | "dryrun" | "live"
    public string State { get; init; } = "ready";
    public string Label { get; init; } = "";
    // Mobile Message needs a registered Sender ID, so SenderRequired is always true.
    public bool SenderRequired => true;
    public string ProviderLabel => "Mobile Message";
}
