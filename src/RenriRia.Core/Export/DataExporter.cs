/*
 * Builds an Excel workbook with ClosedXML from four SQLite tables over a single open connection.
 * The SMS log, campaigns and opt-outs go through the generic query-sheet path. Settings get their
 * own sheet, which replaces the values of keys listed in SecretKeys. Each sheet ends in Finish,
 * which gives it a bold, frozen header row and autofitted columns. The file is written only after
 * every sheet is built, and its folder is created first.
 */
using ClosedXML.Excel;
using RenriRia.Core.Data;
using Microsoft.Data.Sqlite;

namespace RenriRia.Core.Export;

public sealed class DataExporter
{
    private readonly Database _db;

    // Tokens/secrets are never dumped to a plain file anyone might open.
    private static readonly HashSet<string> SecretKeys = new(StringComparer.Ordinal)
    {
        "sms_api_secret", "xero_refresh_token", "xero_access_token",
    };

    public DataExporter(Database db) { _db = db; }

    /// <summary>Writes an .xlsx workbook with the SMS log, campaigns, opt-outs and settings. Returns the given path.</summary>
    public string ExportToExcel(string path)
    {
        using var conn = _db.OpenConnection();
        using var wb = new XLWorkbook();

        // Column headers come from the SELECT aliases, so to_number appears as "to" in the sheet.
        AddQuerySheet(wb, conn, "SMS Log",
            "SELECT id, created_at, to_number AS [to], status, body, provider_message_id, error, campaign_id, booking_id FROM sms_log ORDER BY id DESC");

        AddQuerySheet(wb, conn, "Campaigns",
            "SELECT id, created_at, item_code, date_from, date_to, recipient_count, sent_count, dry_run_count, failed_count, message FROM sms_campaigns ORDER BY id DESC");

        AddQuerySheet(wb, conn, "Opt-outs",
            "SELECT number, reason, created_at FROM sms_opt_outs ORDER BY created_at DESC, number");

        AddSettingsSheet(wb, conn);

        // GetFullPath resolves a bare file name against the current directory, so dir is
        // non-empty; a null dir, as for a root path, skips folder creation.
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        wb.SaveAs(path);
        return path;
    }

    private static void AddQuerySheet(XLWorkbook wb, SqliteConnection conn, string sheetName, string sql)
    {
        // Excel rejects names with certain characters or more than 31 characters, so query sheet
        // names pass through SafeName.
        var ws = wb.Worksheets.Add(SafeName(sheetName));
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var r = cmd.ExecuteReader();
        // The header row is written from the reader's column names even when the query returns no
        // rows.
        for (int i = 0; i < r.FieldCount; i++)
            ws.Cell(1, i + 1).Value = r.GetName(i);
        int row = 2;
        while (r.Read())
        {
            for (int i = 0; i < r.FieldCount; i++)
                ws.Cell(row, i + 1).Value = r.IsDBNull(i) ? "" : r.GetValue(i)?.ToString() ?? "";
            row++;
        }
        Finish(ws, r.FieldCount);
    }

    private static void AddSettingsSheet(XLWorkbook wb, SqliteConnection conn)
    {
        var ws = wb.Worksheets.Add("Settings");
        ws.Cell(1, 1).Value = "setting_key";
        ws.Cell(1, 2).Value = "setting_value";
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT setting_key, setting_value FROM settings ORDER BY setting_key";
        using var r = cmd.ExecuteReader();
        int row = 2;
        while (r.Read())
        {
            string key = r.GetString(0);
            string val = r.IsDBNull(1) ? "" : r.GetString(1);
            ws.Cell(row, 1).Value = key;
            // Redaction needs an exact, case-sensitive key match under the ordinal comparer; the
            // value is replaced while the key stays visible.
            ws.Cell(row, 2).Value = SecretKeys.Contains(key) ? "[redacted]" : val;
            row++;
        }
        Finish(ws, 2);
    }

    private static void Finish(IXLWorksheet ws, int columns)
    {
        // Zero columns means there is nothing to style or size.
        if (columns <= 0) return;
        ws.Row(1).Style.Font.Bold = true;
        ws.SheetView.FreezeRows(1);
        ws.Columns(1, columns).AdjustToContents();
    }

    private static string SafeName(string name)
    {
        // Each forbidden character becomes a hyphen, so "A/B" turns into "A-B", and the result is
        // then cut to 31 characters.
        foreach (char bad in new[] { ':', '\\', '/', '?', '*', '[', ']' })
            name = name.Replace(bad, '-');
        return name.Length <= 31 ? name : name[..31];
    }
}
