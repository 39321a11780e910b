/*
 * Stores SMS campaigns in the sms_campaigns table and reads them back, while live per-campaign
 * status tallies come from grouping sms_log rows by campaign_id. A caller first creates a campaign
 * row and gets its rowid, then later writes the final sent, dry-run and failed numbers against
 * that id with UpdateTallies. Each method opens its own connection from Database and disposes it
 * before returning. Recent and Get share Map to turn a row into a Campaign, and timestamps are
 * written and parsed through SmsLogRepository helpers.
 */
using Microsoft.Data.Sqlite;
using RenriRia.Core.Models;

namespace RenriRia.Core.Data;

public sealed class CampaignRepository
{
    private readonly Database _db;
    public CampaignRepository(Database db) { _db = db; }

    /// <summary>Logs a new campaign up front; counts are patched in by <see cref="UpdateTallies"/>.</summary>
    public long Create(long? createdBy, string itemCode, string dateFrom, string dateTo, string message, int recipientCount)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
INSERT INTO sms_campaigns (created_by, item_code, date_from, date_to, message, recipient_count, created_at)
VALUES ($by, $item, $from, $to, $msg, $count, $ts)";
        cmd.Parameters.AddWithValue("$by", (object?)createdBy ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$item", itemCode);
        cmd.Parameters.AddWithValue("$from", dateFrom);
        cmd.Parameters.AddWithValue("$to", dateTo);
        cmd.Parameters.AddWithValue("$msg", message);
        cmd.Parameters.AddWithValue("$count", recipientCount);
        cmd.Parameters.AddWithValue("$ts", SmsLogRepository.LocalTimestamp());
        cmd.ExecuteNonQuery();
        // SQLite's last_insert_rowid is tracked per connection, so it must run on the same conn as
        // the INSERT, before that connection is disposed.
        using var idCmd = conn.CreateCommand();
        idCmd.CommandText = "SELECT last_insert_rowid()";
        // SQLite returns integers as Int64, so the boxed result unboxes directly to long; 0 is
        // returned only if the scalar comes back null.
        return (long)(idCmd.ExecuteScalar() ?? 0L);
    }

    /// <summary>
    /// Overwrites the three counts outright rather than adding to them, and leaves recipient_count
    /// untouched; an id with no row updates nothing and does not throw.
    /// </summary>
    public void UpdateTallies(long id, int sent, int dryRun, int failed)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE sms_campaigns SET sent_count = $sent, dry_run_count = $dry, failed_count = $failed WHERE id = $id";
        cmd.Parameters.AddWithValue("$sent", sent);
        cmd.Parameters.AddWithValue("$dry", dryRun);
        cmd.Parameters.AddWithValue("$failed", failed);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public IReadOnlyList<Campaign> Recent(int limit = 25)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // A limit of 0 or below falls back to 25, so Recent(0) returns up to the 25 newest
        // campaigns by id.
        cmd.CommandText = "SELECT * FROM sms_campaigns ORDER BY id DESC LIMIT " + (limit < 1 ? 25 : limit);
        using var r = cmd.ExecuteReader();
        var list = new List<Campaign>();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    public Campaign? Get(long id)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM sms_campaigns WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        // Only the first row is read; null means no campaign has that id.
        return r.Read() ? Map(r) : null;
    }

    /// <summary>Live status counts per campaign, keyed by campaign id. Queued rows are sends not yet attempted.</summary>
    public Dictionary<long, CampaignCounts> StatusCounts()
    {
        var map = new Dictionary<long, CampaignCounts>();
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT campaign_id, status, COUNT(*) AS c
FROM sms_log
WHERE campaign_id IS NOT NULL
GROUP BY campaign_id, status";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var id = r.GetInt64(0);
            var status = r.GetString(1);
            int count = r.GetInt32(2);
            // The first row seen for an id creates and stores its CampaignCounts; later rows for
            // that id modify the same instance through c.
            if (!map.TryGetValue(id, out var c)) { c = new CampaignCounts(); map[id] = c; }
            // Matching is exact and case-sensitive, and any other status only adds to Total. For
            // example, rows (7,"sent",3), (7,"failed",1) and (7,"bounced",2) give Sent 3, Failed 1
            // and Total 6.
            switch (status)
            {
                // GROUP BY yields one row per campaign and status, so plain assignment cannot
                // overwrite an earlier count for the same status.
                case "sent": c.Sent = count; break;
                case "dry_run": c.DryRun = count; break;
                case "failed": c.Failed = count; break;
                case "queued": c.Queued = count; break;
            }
            c.Total += count;
        }
        return map;
    }

    /// <summary>
    /// Columns are looked up by name, so the column order of SELECT * does not matter. Only
    /// created_by and created_at are checked for NULL; every other column is read as a non-null
    /// value.
    /// </summary>
    private static Campaign Map(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("id")),
        CreatedBy = r.IsDBNull(r.GetOrdinal("created_by")) ? null : r.GetInt64(r.GetOrdinal("created_by")),
        ItemCode = r.GetString(r.GetOrdinal("item_code")),
        DateFrom = r.GetString(r.GetOrdinal("date_from")),
        DateTo = r.GetString(r.GetOrdinal("date_to")),
        Message = r.GetString(r.GetOrdinal("message")),
        RecipientCount = r.GetInt32(r.GetOrdinal("recipient_count")),
        SentCount = r.GetInt32(r.GetOrdinal("sent_count")),
        DryRunCount = r.GetInt32(r.GetOrdinal("dry_run_count")),
        FailedCount = r.GetInt32(r.GetOrdinal("failed_count")),
        CreatedAt = SmsLogRepository.ParseTimestamp(r.IsDBNull(r.GetOrdinal("created_at")) ? null : r.GetString(r.GetOrdinal("created_at"))),
    };
}

/// <summary>
/// Mutable holder that StatusCounts fills one grouped row at a time.
/// </summary>
public sealed class CampaignCounts
{
    public int Sent { get; set; }
    public int DryRun { get; set; }
    public int Failed { get; set; }
    public int Queued { get; set; }
    /// <summary>Sum of every status count, including unlisted statuses.</summary>
    public int Total { get; set; }
}
