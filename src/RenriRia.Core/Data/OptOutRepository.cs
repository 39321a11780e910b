/*
 * Keeps the stop list in sms_opt_outs, one row per number, and each method opens and disposes its
 * own connection from Database. Lookups match the stored number exactly, so callers must pass the
 * same normalised form to IsOptedOut, Add and Remove.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using RenriRia.Core.Models;

namespace RenriRia.Core.Data;

/// <summary>
/// Stop list, keyed on the normalised E.164 number.
/// </summary>
public sealed class OptOutRepository
{
    private readonly Database _db;

    public OptOutRepository(Database db) => _db = db;

    public bool IsOptedOut(string e164)
    {
        // An empty number counts as not opted out, and the database is never queried for it.
        if (string.IsNullOrEmpty(e164)) return false;
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM sms_opt_outs WHERE number = $n LIMIT 1";
        cmd.Parameters.AddWithValue("$n", e164);
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>Adds or updates an opt-out. Safe to call repeatedly (upsert on the primary key).</summary>
    public void Add(string e164, string? reason)
    {
        if (string.IsNullOrEmpty(e164)) return;
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // On a repeat add only the reason is replaced. created_at keeps the time of the first
        // opt-out, and a null reason overwrites any earlier reason with NULL.
        cmd.CommandText = """
            INSERT INTO sms_opt_outs (number, reason, created_at) VALUES ($n, $r, $ts)
            ON CONFLICT(number) DO UPDATE SET reason = excluded.reason
            """;
        cmd.Parameters.AddWithValue("$n", e164);
        cmd.Parameters.AddWithValue("$r", (object?)reason ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ts", SmsLogRepository.LocalTimestamp());
        cmd.ExecuteNonQuery();
    }

    public void Remove(string e164)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Removing a number that isn't listed deletes nothing and raises no error.
        cmd.CommandText = "DELETE FROM sms_opt_outs WHERE number = $n";
        cmd.Parameters.AddWithValue("$n", e164);
        cmd.ExecuteNonQuery();
    }

    public int Count()
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM sms_opt_outs";
        // SQLite returns COUNT(*) as a 64-bit integer, hence the conversion.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    public IReadOnlyList<OptOut> All()
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Newest opt-outs come first, and number breaks ties between rows stamped with the same
        // created_at text.
        cmd.CommandText = "SELECT number, reason, created_at FROM sms_opt_outs ORDER BY created_at DESC, number";
        using var reader = cmd.ExecuteReader();
        var result = new List<OptOut>();
        while (reader.Read())
        {
            result.Add(new OptOut
            {
                Number = reader.GetString(0),
                Reason = reader.IsDBNull(1) ? null : reader.GetString(1),
                CreatedAt = SmsLogRepository.ParseTimestamp(reader.IsDBNull(2) ? null : reader.GetString(2)),
            });
        }
        return result;
    }
}
