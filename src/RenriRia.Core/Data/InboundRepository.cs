using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using RenriRia.Core.Models;

namespace RenriRia.Core.Data;

/// <summary>
/// Inbound replies and their read state. One
/// subscriber's thread = this store's messages for a number plus the outbound sms_log rows for that number.
/// </summary>
public sealed class InboundRepository
{
    // Statuses that count as the outbound side of a conversation (successful or not).
    // Excludes draft/cancelled rows, so a campaign that was composed but never sent
    // (or was cancelled) doesn't show up in a thread.
    private const string OutboundStatuses = "'sent','dry_run','failed','suppressed','queued'";

    private readonly Database _db;

    public InboundRepository(Database db) => _db = db;

    /// <summary>Stores an inbound reply. Returns true if newly added (false = duplicate, e.g. a re-delivered message).</summary>
    public bool Insert(string fromNumber, string body, string? providerMessageId, DateTime receivedAt)
    {
        // An empty sender is dropped and reported as not added, the same as a duplicate.
        if (string.IsNullOrEmpty(fromNumber)) return false;
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Idempotent: the DB's unique indexes (ux_inbound_pmid / ux_inbound_idless) enforce
        // de-dup atomically, so a re-delivered message or two concurrent polls can't store the same
        // reply twice.
        // INSERT OR IGNORE so a concurrent duplicate is a no-op rather than an error.
        cmd.CommandText = """
            INSERT OR IGNORE INTO inbound_messages (from_number, body, provider_message_id, received_at, is_read, created_at)
            VALUES ($n, $b, $p, $ts, 0, $now)
            """;
        cmd.Parameters.AddWithValue("$n", fromNumber);
        cmd.Parameters.AddWithValue("$b", body);
        // A missing provider id goes in as SQL NULL, not an empty string.
        cmd.Parameters.AddWithValue("$p", (object?)providerMessageId ?? DBNull.Value);
        // The fixed yyyy-MM-dd HH:mm:ss text sorts in time order, which the ORDER BY clauses below
        // rely on.
        cmd.Parameters.AddWithValue("$ts", SmsLogRepository.Timestamp(receivedAt));
        cmd.Parameters.AddWithValue("$now", SmsLogRepository.LocalTimestamp());
        // Zero rows affected means the insert was ignored as a duplicate of a stored row.
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>Total unread across all conversations.</summary>
    public int UnreadTotal()
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM inbound_messages WHERE is_read = 0";
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture);
    }

    /// <summary>Marks every unread inbound message from this number as read.</summary>
    public void MarkRead(string e164)
    {
        if (string.IsNullOrEmpty(e164)) return;
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // The is_read = 0 filter leaves read rows untouched, so calling this twice is harmless.
        cmd.CommandText = "UPDATE inbound_messages SET is_read = 1 WHERE from_number = $n AND is_read = 0";
        cmd.Parameters.AddWithValue("$n", e164);
        cmd.ExecuteNonQuery();
    }

    /// <summary>All conversations (one per number that's texted us), most-recent first.</summary>
    public IReadOnlyList<ConversationSummary> Conversations()
    {
        using var conn = _db.OpenConnection();

        // Latest + unread count per number, from inbound.
        var latest = new Dictionary<string, (string Body, DateTime At, int Unread)>(StringComparer.Ordinal);
        using (var cmd = conn.CreateCommand())
        {
            // Oldest first, so the last row seen per number is its latest; id breaks ties between
            // equal timestamps.
            cmd.CommandText = "SELECT from_number, body, received_at, is_read FROM inbound_messages ORDER BY received_at, id";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var number = reader.GetString(0);
                var at = SmsLogRepository.ParseTimestamp(reader.IsDBNull(2) ? null : reader.GetString(2));
                // A NULL is_read counts as unread.
                var isRead = !reader.IsDBNull(3) && reader.GetInt64(3) != 0;
                // On a number's first row prev is default, so Unread starts at 0. Example: rows
                // read, unread, unread give Unread 2 and the third row's body.
                latest.TryGetValue(number, out var prev);
                latest[number] = (reader.GetString(1), at, prev.Unread + (isRead ? 0 : 1));
            }
        }
        // Conversations only exist for numbers that have texted in, so a number with only outbound
        // messages never appears.
        if (latest.Count == 0) return Array.Empty<ConversationSummary>();

        // Latest outbound message per number; whichever of inbound-latest / outbound-latest is
        // more recent is shown.
        var lastOutbound = new Dictionary<string, (string Body, DateTime At)>(StringComparer.Ordinal);
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = $"SELECT to_number, body, created_at FROM sms_log WHERE status IN ({OutboundStatuses}) ORDER BY created_at, id";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var number = reader.GetString(0);
                // Outbound rows for numbers with no inbound message are skipped.
                if (!latest.ContainsKey(number)) continue;
                // Ascending order, so the last assignment is the newest outbound row for the
                // number.
                lastOutbound[number] = (reader.GetString(1), SmsLogRepository.ParseTimestamp(reader.IsDBNull(2) ? null : reader.GetString(2)));
            }
        }

        var result = new List<ConversationSummary>();
        foreach (var kvp in latest)
        {
            var (body, at, unread) = kvp.Value;
            var resolvedBody = body;
            var resolvedAt = at;
            var lastWasInbound = true;
            // Strictly later only: on an equal timestamp the inbound message is shown.
            if (lastOutbound.TryGetValue(kvp.Key, out var outbound) && outbound.At > at)
            {
                resolvedBody = outbound.Body;
                resolvedAt = outbound.At;
                lastWasInbound = false;
            }
            result.Add(new ConversationSummary { Number = kvp.Key, LastMessage = resolvedBody, LastAt = resolvedAt, LastWasInbound = lastWasInbound, UnreadCount = unread });
        }

        // Newest first; a malformed timestamp parses to MinValue and sinks to the end.
        result.Sort((a, b) => b.LastAt.CompareTo(a.LastAt));
        return result;
    }

    /// <summary>The full two-way thread for one number, oldest first.</summary>
    public IReadOnlyList<ConversationMessage> Thread(string e164)
    {
        var messages = new List<ConversationMessage>();
        // An empty number gives an empty list without opening a connection.
        if (string.IsNullOrEmpty(e164)) return messages;
        using var conn = _db.OpenConnection();

        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT body, received_at FROM inbound_messages WHERE from_number = $n";
            cmd.Parameters.AddWithValue("$n", e164);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                messages.Add(new ConversationMessage
                {
                    Inbound = true,
                    Body = reader.GetString(0),
                    At = SmsLogRepository.ParseTimestamp(reader.IsDBNull(1) ? null : reader.GetString(1)),
                });
            }
        }

        using (var cmd = conn.CreateCommand())
        {
            // Status is read so a failed or suppressed send shows as such in the thread.
            cmd.CommandText = $"SELECT body, status, created_at FROM sms_log WHERE to_number = $n AND status IN ({OutboundStatuses})";
            cmd.Parameters.AddWithValue("$n", e164);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                messages.Add(new ConversationMessage
                {
                    Inbound = false,
                    Body = reader.GetString(0),
                    Status = reader.IsDBNull(1) ? null : reader.GetString(1),
                    At = SmsLogRepository.ParseTimestamp(reader.IsDBNull(2) ? null : reader.GetString(2)),
                });
            }
        }

        // Merges both sides by time. List.Sort is unstable, so messages with equal timestamps keep
        // no fixed order. Unparsable ones (MinValue) come first.
        messages.Sort((a, b) => a.At.CompareTo(b.At));
        return messages;
    }
}
