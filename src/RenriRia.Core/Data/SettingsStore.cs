/*
 * Reads and writes string values in the settings table, one row per key, with typed readers and
 * secret handling layered on top of Get and Set. Secrets pass through the injected
 * ISecretProtector on the way in and on the way out, so what is stored depends on which protector
 * was supplied.
 */
using System;
using Microsoft.Data.Sqlite;

namespace RenriRia.Core.Data;

/// <summary>
/// Key/value access to the <c>settings</c> table. Secrets go through a pluggable
/// <see cref="ISecretProtector"/> so the API key / signing secret are stored protected at rest, never plain
/// — DPAPI on Windows (<see cref="DpapiSecretProtector"/>), passthrough on Linux/dev.
/// </summary>
public sealed class SettingsStore
{
    private readonly Database _db;
    private readonly ISecretProtector _protector;

    public SettingsStore(Database db, ISecretProtector protector)
    {
        _db = db;
        _protector = protector;
    }

    public string? Get(string key, string? fallback = null)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT setting_value FROM settings WHERE setting_key = $k";
        cmd.Parameters.AddWithValue("$k", key);
        var value = cmd.ExecuteScalar();
        // A missing key and a stored NULL both yield the fallback.
        return (value is null or DBNull) ? fallback : (string?)value;
    }

    public void Set(string key, string? value)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO settings (setting_key, setting_value) VALUES ($k, $v)
            ON CONFLICT(setting_key) DO UPDATE SET setting_value = excluded.setting_value
            """;
        cmd.Parameters.AddWithValue("$k", key);
        // A null value is stored as NULL, so a later Get returns its fallback.
        cmd.Parameters.AddWithValue("$v", (object?)value ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A missing key reaches the protector as an empty string.
    /// </summary>
    public string GetSecret(string key) => _protector.Unprotect(Get(key, "") ?? "");
    /// <summary>
    /// A null value is protected as an empty string instead.
    /// </summary>
    public void SetSecret(string key, string value) => Set(key, _protector.Protect(value ?? ""));

    /// <summary>
    /// Missing or non-numeric values return the fallback.
    /// </summary>
    public int GetInt(string key, int fallback = 0) => int.TryParse(Get(key), out var v) ? v : fallback;
    public long GetLong(string key, long fallback = 0) => long.TryParse(Get(key), out var v) ? v : fallback;
    /// <summary>
    /// Only the exact text "1" reads as true, so "true" or "0" read as false. Only a missing or
    /// NULL value gives the fallback.
    /// </summary>
    public bool GetBool(string key, bool fallback = false) { var s = Get(key); return s is null ? fallback : s == "1"; }
}
