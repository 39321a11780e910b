using System.Globalization;
using Microsoft.Data.Sqlite;
using RenriRia.Core.Models;

namespace RenriRia.Core.Data;

/// <summary>
/// Every outbound send attempt (sent, dry run, failed, suppressed), and the timestamp format all the tables share.
/// </summary>
public sealed class SmsLogRepository
{
    /// <summary>
    /// Second precision, no offset. Stored times are wall-clock text, and in this layout text order
    /// equals time order.
    /// </summary>
    private const string TimestampFormat = "yyyy-MM-dd HH:mm:ss";

    private readonly Database _db;

    public SmsLogRepository(Database db) => _db = db;

    /// <summary>Local time as the tables store it.</summary>
    public static string LocalTimestamp() => Timestamp(DateTime.Now);

    /// <summary>A time as the tables store it.</summary>
    public static string Timestamp(DateTime at) => at.ToString(TimestampFormat, CultureInfo.InvariantCulture);

    /// <summary>Reads a stored timestamp; a blank or malformed one gives <see cref="DateTime.MinValue"/>.</summary>
    public static DateTime ParseTimestamp(string? s)
        => DateTime.TryParseExact(s, TimestampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.MinValue;

    /// <summary>Logs one send attempt and returns its row id.</summary>
    public long Insert(string to, string body, string status, long? bookingId, string? providerMessageId, string? error, long? campaignId)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // last_insert_rowid in the same batch on the same connection returns the id of this
        // insert.
        cmd.CommandText = """
            INSERT INTO sms_log (booking_id, campaign_id, to_number, body, status, provider_message_id, error, created_at)
            VALUES ($booking, $campaign, $to, $body, $status, $pmid, $error, $ts);
            SELECT last_insert_rowid();
            """;
        cmd.Parameters.AddWithValue("$booking", (object?)bookingId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$campaign", (object?)campaignId ?? DBNull.Value);
        // Null to or body is stored as an empty string, so Recent can read them with GetString.
        cmd.Parameters.AddWithValue("$to", to ?? "");
        cmd.Parameters.AddWithValue("$body", body ?? "");
        cmd.Parameters.AddWithValue("$status", status);
        cmd.Parameters.AddWithValue("$pmid", (object?)providerMessageId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$error", (object?)error ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ts", LocalTimestamp());
        // The fallback of 0 only applies if the batch returns nothing.
        return (long)(cmd.ExecuteScalar() ?? 0L);
    }

    /// <summary>Newest rows first, optionally of one status, each with its campaign's item code.</summary>
    public IReadOnlyList<SmsLogEntry> Recent(int limit = 200, string? status = null)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Ordered by id, so insertion order decides "newest", not created_at.
        cmd.CommandText = """
            SELECT l.id, l.to_number, l.body, l.status, l.booking_id, l.campaign_id, c.item_code,
                   l.provider_message_id, l.error, l.created_at
            FROM sms_log l LEFT JOIN sms_campaigns c ON c.id = l.campaign_id
            WHERE $status IS NULL OR l.status = $status
            ORDER BY l.id DESC LIMIT $limit
            """;
        // An empty status means no filter: $status IS NULL then matches every row.
        cmd.Parameters.AddWithValue("$status", string.IsNullOrEmpty(status) ? DBNull.Value : status);
        // A limit below 1 falls back to 200; both 0 and -5 give 200.
        cmd.Parameters.AddWithValue("$limit", limit < 1 ? 200 : limit);
        using var r = cmd.ExecuteReader();
        var list = new List<SmsLogEntry>();
        while (r.Read())
        {
            list.Add(new SmsLogEntry
            {
                Id = r.GetInt64(0),
                ToNumber = r.GetString(1),
                Body = r.GetString(2),
                Status = r.GetString(3),
                BookingId = r.IsDBNull(4) ? null : r.GetInt64(4),
                CampaignId = r.IsDBNull(5) ? null : r.GetInt64(5),
                CampaignCode = r.IsDBNull(6) ? null : r.GetString(6),
                ProviderMessageId = r.IsDBNull(7) ? null : r.GetString(7),
                Error = r.IsDBNull(8) ? null : r.GetString(8),
                CreatedAt = ParseTimestamp(r.IsDBNull(9) ? null : r.GetString(9)),
            });
        }
        return list;
    }
}
