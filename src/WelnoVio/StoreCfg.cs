/*
 * Holds store display and database settings in static string fields that are loaded from
 * settings.json in the program directory and later updated from a dictionary of values. Load
 * should run first, because it records the file path; without that path Apply still changes the
 * fields but writes nothing to disk. Empty strings become null both when loading and when
 * applying. Apply rewrites only the keys it received and keeps every other key already in the
 * file. ConnStr and LogoBytes build a MySQL connection string and the decoded logo bytes from
 * whatever the fields hold at call time.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace WelnoVio;

/// <summary>
/// 门店资料（网站可调）：从程序目录的 settings.json 读；网站改完自动回写。
/// </summary>
public static class StoreCfg
{
    /// <summary>
    /// Each field is null when its key is missing, holds a non-string value, or is empty.
    /// </summary>
    public static string? Tienda, Subtitle, Slogan, LogoB64, FontScale, AutoStart, PriceMode, DbHost, DbPort, DbName, DbUser, DbPass;
    private static string? _path;

    public static void Load(string exeDir)
    {
        // The path is stored even when the file doesn't exist yet, so a later Apply can create it.
        _path = Path.Combine(exeDir, "settings.json");
        if (!File.Exists(_path)) return;
        try
        {
            // A read or parse failure throws before any field is assigned, so all previous values
            // remain.
            var r = JsonDocument.Parse(File.ReadAllText(_path)).RootElement;
            Tienda = Str(r, "tienda"); Subtitle = Str(r, "subtitle"); Slogan = Str(r, "slogan"); LogoB64 = Str(r, "logo"); FontScale = Str(r, "fontScale"); AutoStart = Str(r, "autoStart"); PriceMode = Str(r, "priceMode");
            DbHost = Str(r, "dbHost"); DbPort = Str(r, "dbPort"); DbName = Str(r, "dbName"); DbUser = Str(r, "dbUser"); DbPass = Str(r, "dbPass");
        }
        catch { }
    }

    private static string? Str(JsonElement r, string k)
    {
        // Non-string JSON values yield null: "fontScale": 1.2 is ignored, while "fontScale": "1.2"
        // is kept.
        try { if (r.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.String) { var s = p.GetString(); return string.IsNullOrEmpty(s) ? null : s; } }
        catch { }
        return null;
    }

    /// <summary>网站下了带网微调就套上 + 回写档案。</summary>
    public static void Apply(Dictionary<string, object> vals)
    {
        // A key is applied only when its value is a string; an empty string clears the field to
        // null, and keys with non-string values are skipped entirely.
        if (Has(vals, "tienda")) Tienda = Norm(vals["tienda"]);
        if (Has(vals, "subtitle")) Subtitle = Norm(vals["subtitle"]);
        if (Has(vals, "slogan")) Slogan = Norm(vals["slogan"]);
        if (Has(vals, "logo")) LogoB64 = Norm(vals["logo"]);
        if (Has(vals, "fontScale")) FontScale = Norm(vals["fontScale"]);
        if (Has(vals, "autoStart")) AutoStart = Norm(vals["autoStart"]);
        if (Has(vals, "priceMode")) PriceMode = Norm(vals["priceMode"]);
        if (Has(vals, "dbHost")) DbHost = Norm(vals["dbHost"]);
        if (Has(vals, "dbPort")) DbPort = Norm(vals["dbPort"]);
        if (Has(vals, "dbName")) DbName = Norm(vals["dbName"]);
        if (Has(vals, "dbUser")) DbUser = Norm(vals["dbUser"]);
        if (Has(vals, "dbPass")) DbPass = Norm(vals["dbPass"]);
        // Without a prior Load there is no path, so the changes stay in memory only.
        if (_path == null) return;
        try
        {
            var obj = new Dictionary<string, object?>();
            // If the existing file can't be parsed, the method returns without writing and leaves
            // that file as it is, although the in-memory fields are already updated.
            if (File.Exists(_path)) { try { obj = JsonSerializer.Deserialize<Dictionary<string, object?>>(File.ReadAllText(_path)) ?? obj; } catch { return; } }
            // Keys that weren't sent keep their current file values, so unrelated settings survive
            // the rewrite.
            if (Has(vals, "tienda")) Set("tienda", Tienda);
            if (Has(vals, "subtitle")) Set("subtitle", Subtitle);
            if (Has(vals, "slogan")) Set("slogan", Slogan);
            if (Has(vals, "logo")) Set("logo", LogoB64);
            if (Has(vals, "fontScale")) Set("fontScale", FontScale);
            if (Has(vals, "autoStart")) Set("autoStart", AutoStart);
            if (Has(vals, "priceMode")) Set("priceMode", PriceMode);
            if (Has(vals, "dbHost")) Set("dbHost", DbHost);
            if (Has(vals, "dbPort")) Set("dbPort", DbPort);
            if (Has(vals, "dbName")) Set("dbName", DbName);
            if (Has(vals, "dbUser")) Set("dbUser", DbUser);
            if (Has(vals, "dbPass")) Set("dbPass", DbPass);
            File.WriteAllText(_path, JsonSerializer.Serialize(obj, new JsonSerializerOptions { WriteIndented = true }));
            // A cleared value removes the key instead of writing an empty string, which matches
            // how Load treats empty values.
            void Set(string k, string? v) { if (string.IsNullOrEmpty(v)) obj.Remove(k); else obj[k] = v; }
        }
        catch { }
    }

    private static bool Has(Dictionary<string, object> v, string k) => v.ContainsKey(k) && v[k] is string;
    private static string? Norm(object? o) => o is string s && !string.IsNullOrEmpty(s) ? s : null;

    /// <summary>门店 MySQL 连线字串（由 dbHost/dbPort/dbName/dbUser/dbPass 组）。
    /// 没填 dbHost → null。</summary>
    public static string? ConnStr()
    {
        // Without a host the result is null; a host "db1" with nothing else set gives port 3306,
        // database dornetra and user posuser.
        if (string.IsNullOrWhiteSpace(DbHost)) return null;
        string port = string.IsNullOrWhiteSpace(DbPort) ? "3306" : DbPort!.Trim();
        string db = string.IsNullOrWhiteSpace(DbName) ? "dornetra" : DbName!.Trim();
        string user = string.IsNullOrWhiteSpace(DbUser) ? "posuser" : DbUser!.Trim();
        // A null password falls back to a fixed value, and the password is used untrimmed, unlike
        // the other parts.
        string pass = DbPass ?? "<db-password>";
        // Database.Timeouts is appended after the trailing semicolon of the fixed options.
        return $"Server={DbHost!.Trim()};Port={port};Database={db};Uid={user};Pwd={pass};"
             + "AllowPublicKeyRetrieval=true;CharacterSet=utf8mb4;ConvertZeroDateTime=True;" + Database.Timeouts;
    }

    public static byte[]? LogoBytes()
    {
        if (string.IsNullOrEmpty(LogoB64)) return null;
        try
        {
            string b = LogoB64!.Trim();
            // A data URI prefix such as "data:image/png;base64," is stripped by keeping everything
            // after the first comma; plain base64 is decoded as it is.
            int c = b.IndexOf(','); if (b.StartsWith("data:") && c > 0) b = b[(c + 1)..];
            // Malformed base64 returns null rather than throwing.
            return Convert.FromBase64String(b);
        }
        catch { return null; }
    }
}
