using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace RenriRia.Core.Data;

/// <summary>
/// Remembers a display name for a phone number, keyed on the E.164 number — so a conversation or the
/// inbox can show a name instead of a raw number.
/// </summary>
public sealed class ContactRepository
{
    private readonly Database _db;

    public ContactRepository(Database db) => _db = db;

    /// <summary>Records (or refreshes) the display name for a number. Blank numbers/names are ignored.</summary>
    public void Upsert(string e164, string name)
    {
        // A blank number or name returns without writing, so an existing name can't be cleared
        // through this method.
        if (string.IsNullOrWhiteSpace(e164) || string.IsNullOrWhiteSpace(name)) return;
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO contacts (number, name, updated_at) VALUES ($n, $name, $ts)
            ON CONFLICT(number) DO UPDATE SET name = excluded.name, updated_at = excluded.updated_at
            """;
        cmd.Parameters.AddWithValue("$n", e164);
        // Only the name is trimmed. The number is stored exactly as passed, so lookups match only
        // when callers use the same normalised form.
        cmd.Parameters.AddWithValue("$name", name.Trim());
        cmd.Parameters.AddWithValue("$ts", SmsLogRepository.LocalTimestamp());
        cmd.ExecuteNonQuery();
    }

    /// <summary>The saved display name for a number, or <c>null</c> if we never learned one.</summary>
    public string? NameFor(string e164)
    {
        if (string.IsNullOrEmpty(e164)) return null;
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT name FROM contacts WHERE number = $n LIMIT 1";
        cmd.Parameters.AddWithValue("$n", e164);
        // No row gives null from ExecuteScalar, and "as string" also turns any non-text value into
        // null.
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>Every saved name, keyed by number — for label lookups in bulk (inbox, conversation list).</summary>
    public Dictionary<string, string> AllNames()
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT number, name FROM contacts";
        using var reader = cmd.ExecuteReader();
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        while (reader.Read())
            if (!reader.IsDBNull(0) && !reader.IsDBNull(1)) map[reader.GetString(0)] = reader.GetString(1);
        return map;
    }
}
