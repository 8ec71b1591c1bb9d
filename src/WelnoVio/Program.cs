/*
 * Runs a desktop price-lookup app that hosts a local HTTP API next to a WinForms window. Main
 * reads the ini file and then the store config, which can replace the ini connection string. It
 * checks the license or trial before anything else, starts the web server synchronously, then
 * blocks in the window's message loop and stops the server when the window closes. The server
 * serves pages and images from disk with embedded fallbacks, plus config, search, product images
 * and a database health check, and it answers administrative endpoints only for loopback callers.
 * The static fields Port, TiendaOverride, LogoFile and Ui are shared between startup, the
 * endpoints and the UI, so LoadIni must finish before BuildServer binds the port.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace WelnoVio;

public static class Program
{
    /// <summary>
    /// LoadIni replaces this only with values from 1 to 65535. The server binding and the UI
    /// address both read it, so it must be final before BuildServer runs.
    /// </summary>
    public static int    Port        = 8095; // [v2.0.9] 本地 API 端口（调试仍可改 ini）
    public static string? TiendaOverride = null;
    public static string? LogoFile   = null;
    private static WebApplication? _app;
    /// <summary>
    /// Assigned just before Application.Run. Endpoints that marshal work to the UI thread read it
    /// and treat null or disposed as having no window.
    /// </summary>
    public static MainForm? Ui;

    [STAThread]
    public static void Main(string[] args)
    {
        // The ini is read first so that a non-null StoreCfg.ConnStr, applied next, overrides the
        // ini "conn" value.
        LoadIni(AppContext.BaseDirectory, args);
        StoreCfg.Load(RealDir());   // [v3.0] 右侧配置（优先于 ini）
        var cs = StoreCfg.ConnStr(); if (cs != null) Database.ConnStr = cs;
        ApplicationConfiguration.Initialize();

        // Returning here ends the process before the server is built, so no port is bound when the
        // license check fails.
        if (!EnsureLicense(out var status)) return; // [v3.6] 试用/序列号

        // Starting synchronously makes the bind succeed or fail before the window opens. A failure
        // is reported, but the window still opens so the database settings can be changed.
        try { _app = BuildServer(args); _app.StartAsync().GetAwaiter().GetResult(); }
        catch (Exception ex)
        {
            MessageBox.Show($"No se pudo iniciar el servicio (puerto ocupado?):\n{ex.Message}", "Wukong POS", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // 仍然打开 UI（里面有数据库设置可改）
        }

        Ui = new MainForm($"http://127.0.0.1:{Port}/", status);
        Application.Run(Ui);

        // Runs only after the window closes. _app is null if BuildServer threw, and stop errors
        // are ignored because the process is ending.
        try { _app?.StopAsync().GetAwaiter().GetResult(); } catch { }
    }

    /// <summary>
    /// Builds the license summary returned by /api/config, /api/lic and /api/lic-open. It returns
    /// "off" when the gate is disabled and "ok" with the serial when activated. Otherwise it
    /// returns "trial" while days remain and "none" when they don't; for example, TrialDaysLeft 0
    /// gives "none" with left 0.
    /// </summary>
    private static object LicState()
    {
        if (!License.GateEnabled) return new { status = "off", serial = "", left = 0 };
        if (License.IsActivated(out var s)) return new { status = "ok", serial = s, left = 0 };
        int d = License.TrialDaysLeft();
        return new { status = d > 0 ? "trial" : "none", serial = "", left = d };
    }

    /// <summary>
    /// Lets an HTTP handler await the registration dialog: the task completes when the dialog
    /// closes, or at once when no live window exists.
    /// </summary>
    private static Task OpenRegForm()
    {
        var tcs = new TaskCompletionSource();
        var ui = Ui;
        if (ui == null || ui.IsDisposed) { tcs.SetResult(); return tcs.Task; }
        // BeginInvoke queues the dialog on the window's message loop instead of creating a form on
        // the request thread.
        ui.BeginInvoke(new Action(() =>
        {
            try
            {
                bool hadReg = License.IsActivated(out _);
                using var f = new RegForm(expired: false, trialLeft: 0);
                if (hadReg) f.Text += "  ·  Registrado (已注册)";
                f.ShowDialog(ui);
            }
            catch { }
            // Placed after the catch so the awaiting request is released even if the form throws.
            tcs.TrySetResult();
        }));
        return tcs.Task;
    }

    /// <summary>
    /// Checks in a fixed order: gate off, saved activation, online poll, then the dialog. status
    /// stays empty unless the user continues a trial.
    /// </summary>
    private static bool EnsureLicense(out string status)
    {
        status = "";
        if (!License.GateEnabled) return true;                 // 测试期关闭

        if (License.IsActivated(out var serial)) return true;  // 已激活：静默进入

        // 未激活 → 看在线状态，方便掉线时自动恢复
        string r = License.PollActiv(out var code);
        // A polled code counts only if it verifies against this machine's code. Saving it lets the
        // next start pass at IsActivated without polling.
        if (r == "OK" && License.Verify(code, License.MachineCode(), out serial, out _))
        {
            License.Save(code);
            return true;                                    // 在线激活通过，无声放行
        }

        int left = License.TrialDaysLeft();
        // The form is marked expired when no days remain; for example, left 3 gives expired false
        // and trialLeft 3.
        using var f = new RegForm(expired: left <= 0, trialLeft: left);
        var dr = f.ShowDialog();

        // Checked again because activation can happen inside the dialog.
        if (License.IsActivated(out _)) return true;
        // Ignore continues the trial only while days remain. With left 0, Ignore falls through to
        // false and Main exits.
        if (left > 0 && dr == DialogResult.Ignore) { status = $"试用 · 剩 {left} 天"; return true; }
        return false;
    }

    private static WebApplication BuildServer(string[] args)
    {
        var root = AppContext.BaseDirectory;
        // Resolves names under the base directory's wwwroot; only /logo uses it.
        string diskPath(string name) => Path.Combine(root, "wwwroot", name);

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Logging.ClearProviders();
        // Binds every interface, so other machines can reach the API; this is why administrative
        // endpoints check IsLocal.
        builder.WebHost.UseUrls($"http://0.0.0.0:{Port}");
        var app = builder.Build();

        // 页面（磁盘优先，其次内嵌）
        app.MapGet("/", () => WebOrEmb("index.html", "jd_index.html", "text/html; charset=utf-8"));
        app.MapGet("/index.html", () => WebOrEmb("index.html", "jd_index.html", "text/html; charset=utf-8"));
        app.MapGet("/store.png",  () => WebOrEmb("store.png",  "jd_store.png",  "image/png"));
        app.MapGet("/wukong.png", () => WebOrEmb("wukong.png", "jd_wukong.png", "image/png"));
        // [v3.0] 右侧相册图；没有则回退内置
        app.MapGet("/logo", () =>
        {
            // Tries sources in order: the image stored in config (type sniffed from its bytes),
            // then the ini logo file, logo.png and store.png from wwwroot (always labelled
            // image/png), and finally WebOrEmb's store.png.
            var lb = StoreCfg.LogoBytes();
            if (lb != null) return Results.File(lb, Database.SniffType(lb));
            foreach (var c in new[] { LogoFile, "logo.png", "store.png" })
            {
                if (string.IsNullOrWhiteSpace(c)) continue;
                var p = diskPath(c!); if (File.Exists(p)) return Results.File(File.ReadAllBytes(p), "image/png");
            }
            return WebOrEmb("store.png", "jd_store.png", "image/png");
        });

        // 状态/数据库（返回失败原因，方便首启排查）
        app.MapGet("/health", () =>
        {
            // Counts articulo rows as a live query; any open or query error is returned as a
            // problem response with its message.
            try { using var c = Database.Open(); using var cmd = new MySqlConnector.MySqlCommand("SELECT COUNT(*) FROM articulo", c); var n = Convert.ToInt64(cmd.ExecuteScalar()); return Results.Ok(new { ok = true, articulos = n }); }
            catch (Exception ex) { return Results.Problem("db: " + ex.Message); }
        });

        // 配置（读表；失败也返回默认值，UI 不会空白）
        app.MapGet("/api/config", () =>
        {
            // If reading settings fails, defaults are used and warn explains the failure. The
            // store name prefers trimmed StoreCfg.Tienda, then the trimmed ini value, then the
            // table value; for example, a blank StoreCfg and an ini value "X " give "X".
            StoreSettings s; object? warn = null;
            try { using var c = Database.Open(); s = Database.Settings(c); }
            catch (Exception ex)
            {
                s = new StoreSettings();
                var (t, detail) = Database.Explain(ex);
                warn = new { error = t, detail, target = Database.Target() };
            }
            // [v3.0] 右侧填写 > ini > 表值，各字段独立生效
            return Results.Json(new
            {
                tienda   = !string.IsNullOrWhiteSpace(StoreCfg.Tienda) ? StoreCfg.Tienda!.Trim() : (string.IsNullOrWhiteSpace(TiendaOverride) ? s.Tienda : TiendaOverride!.Trim()),
                billete  = s.Billete,
                ventamode = s.Ventamode,
                subtitle = StoreCfg.Subtitle, slogan = StoreCfg.Slogan,
                fontScale = StoreCfg.FontScale ?? "1", // [v4.0]
                autoStart = StoreCfg.AutoStart ?? "0", // [v4.0]
                dbHost    = StoreCfg.DbHost,           // [v4.3] 云/本地模式判断
                logo = StoreCfg.LogoB64 != null ? 1 : 0,
                // [v2.35] 标价柜 products-box 模式：dual=双价 / vp1=禁用 2.º Valor
                priceMode = StoreCfg.PriceMode ?? "dual",
                // [v3.4] 版本以程序为准（不读旧的数据库 version 行）
                version = Updater.Current.ToString(),
                lic = LicState(),
                warn,
            });
        });

        // [v3.6] 授权状态 / 打开注册窗 / 检查更新 / 立即更新
        app.MapGet("/api/lic", () => Results.Json(LicState()));               // [v3.6.1] 软件设置显示
        // Awaits the dialog, so the returned license state reflects anything changed while it was
        // open.
        app.MapPost("/api/lic-open", async (HttpRequest req) =>
        {
            if (!IsLocal(req)) return Results.StatusCode(403);
            await OpenRegForm();
            return Results.Json(LicState());
        });
        app.MapGet("/api/update-check", async (HttpRequest req) =>
        {
            if (!IsLocal(req)) return Results.StatusCode(403);
            return Results.Json(await Updater.Check());
        });
        app.MapPost("/api/update-apply", async (HttpRequest req) =>
        {
            if (!IsLocal(req)) return Results.StatusCode(403);
            try
            {
                // Checks again on apply instead of relying on an earlier /api/update-check result.
                var info = await Updater.Check();
                if (!info.ok)    return Results.Json(new { ok = false, msg = info.msg });
                if (!info.newer) return Results.Json(new { ok = false, msg = "Ya es la última versión (已是最新版)" });
                await Updater.DownloadAndStage();
                var ui = Ui;
                // The 800 ms delay lets the JSON response go out before the app exits through the
                // UI thread. If BeginInvoke throws, the process exits directly.
                _ = Task.Run(async () => { await Task.Delay(800); try { ui?.BeginInvoke(new Action(() => Application.Exit())); } catch { Environment.Exit(0); } });
                return Results.Json(new { ok = true });
            }
            catch (Exception ex) { return Results.Json(new { ok = false, msg = ex.Message }); }
        });

        // [v3.0] 保存打折页右侧配置（标题/副标题/相册图，可选改数据库）
        app.MapPost("/api/settings", async (HttpRequest req) =>
        {
            if (!IsLocal(req)) return Results.StatusCode(403);
            try
            {
                // Keeps only string-valued properties, so clients must send, for example, "1"
                // rather than 1 for flags.
                using var doc = await System.Text.Json.JsonDocument.ParseAsync(req.Body);
                var dict = new System.Collections.Generic.Dictionary<string, object?>();
                foreach (var p in doc.RootElement.EnumerateObject())
                    if (p.Value.ValueKind == System.Text.Json.JsonValueKind.String) dict[p.Name] = p.Value.GetString();
                StoreCfg.Apply(dict);
                try // [v4.0] 开机启动（当前用户，无需管理员）
                {
                    // With AutoStart "1", the quoted exe path is written under the current user's
                    // Run key; any other value deletes the entry without failing if it is absent.
                    // Registry errors are ignored so saving still succeeds.
                    bool on = (StoreCfg.AutoStart ?? "0") == "1";
                    using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
                    if (key != null) { if (on) key.SetValue("WukongPrecio", "\"" + Environment.ProcessPath + "\""); else key.DeleteValue("WukongPrecio", false); }
                }
                catch { }
                // Reapplied so later Database.Open calls use the new host, port or database name.
                var cs = StoreCfg.ConnStr(); if (cs != null) Database.ConnStr = cs;   // 端口/库名等改动立即生效
                return Results.Json(new { ok = true, msg = StoreCfg.DbHost });
            }
            catch (Exception ex) { return Results.Problem("settings: " + ex.Message); }
        });

        // [v3.2] 云端数据库(弹窗里输入)：取值/测试/回填到表单顶部各框(数据库1)
        app.MapGet("/api/db", (HttpRequest req) =>
        {
            // Reports whether a password exists without returning the password.
            if (!IsLocal(req)) return Results.StatusCode(403);
            return Results.Json(new { host = StoreCfg.DbHost, port = StoreCfg.DbPort,
                                      name = StoreCfg.DbName, user = StoreCfg.DbUser,
                                      hasPass = !string.IsNullOrEmpty(StoreCfg.DbPass) });
        });
        app.MapPost("/api/db-test", async (HttpRequest req) =>
        {
            if (!IsLocal(req)) return Results.StatusCode(403);
            try
            {
                using var doc = await System.Text.Json.JsonDocument.ParseAsync(req.Body);
                var v = new System.Collections.Generic.Dictionary<string, object?>();
                foreach (var p in doc.RootElement.EnumerateObject())
                    if (p.Value.ValueKind == System.Text.Json.JsonValueKind.String) v[p.Name] = p.Value.GetString();
                string? G(string k) => v.ContainsKey(k) ? v[k] as string : null;
                // Each field takes the request value if it isn't blank, otherwise the stored
                // value, otherwise a fixed default; for example, a blank dbPort with none stored
                // gives 3306.
                var host = Or(G("dbHost"), StoreCfg.DbHost ?? "127.0.0.1");
                var port = Or(G("dbPort"), StoreCfg.DbPort ?? "3306");
                var nm   = Or(G("dbName"), StoreCfg.DbName ?? "dornetra");
                var uid  = Or(G("dbUser"), StoreCfg.DbUser ?? "posuser");
                var pwd  = Or(G("dbPass"), StoreCfg.DbPass ?? "<DB_PASSWORD>");
                if (string.IsNullOrWhiteSpace(host)) return Results.Json(new { ok = false, msg = "sin host" });
                // Only tests this connection and leaves Database.ConnStr unchanged. The 6-second
                // timeout keeps a failed test from blocking long.
                var cs = $"Server={host};Port={port};Database={nm};Uid={uid};Pwd={pwd};Connection Timeout=6;AllowPublicKeyRetrieval=true;";
                try { using var c = new MySqlConnector.MySqlConnection(cs); await c.OpenAsync(); using var cmd = new MySqlConnector.MySqlCommand("SELECT COUNT(*) FROM articulo", c); var n = Convert.ToInt64(cmd.ExecuteScalar()); return Results.Json(new { ok = true, articulos = n }); }
                catch (Exception ex) { var (t, d) = Database.Explain(ex); return Results.Json(new { ok = false, msg = $"{t} → {d}" }); }
            }
            catch (Exception ex) { return Results.Json(new { ok = false, msg = ex.Message }); }
        });

        // 关键词搜索
        app.MapGet("/api/buscar", (string? q) =>
        {
            // A blank or missing query returns an empty list without opening the database.
            q = (q ?? "").Trim();
            if (q.Length == 0) return Results.Json(new { items = Array.Empty<Item>() });
            try
            {
                using var c = Database.Open();
                return Results.Json(new { items = Database.Search(c, q, 30) });
            }
            catch (Exception ex)
            {
                var (t, detail) = Database.Explain(ex);
                // Errors still include an empty items array, so the client can render the same
                // shape.
                return Results.Json(new { error = true, msg = t, detail, target = Database.Target(), items = Array.Empty<Item>() });
            }
        });

        // 商品图片（数据库）
        app.MapGet("/img", (string? articuloid) =>
        {
            // A missing id, any database error and a null image all map to 404.
            articuloid = (articuloid ?? "").Trim();
            if (articuloid.Length == 0) return Results.NotFound();
            byte[]? bytes;
            try
            {
                using var c = Database.Open();
                bytes = Database.GetImageCached(c, articuloid);  // [v3.7] 内存缓存/重连重试
            }
            catch { return Results.NotFound(); }
            if (bytes == null) return Results.NotFound();  // 无图（artimagen 为空）
            return Results.File(bytes, Database.SniffType(bytes));
        });

        return app;
    }

    /// <summary>优先磁盘 wwwroot，其次内嵌资源。</summary>
    private static IResult WebOrEmb(string diskRel, string embName, string ctype)
    {
        // Reads the disk copy on every request, so edited files in wwwroot take effect without a
        // restart; the embedded name is used only when the file is absent.
        var disk = Path.Combine(AppContext.BaseDirectory, "wwwroot", diskRel);
        if (File.Exists(disk)) return Results.File(File.ReadAllBytes(disk), ctype);
        try
        {
            var asm = typeof(Program).Assembly;
            using var s = asm.GetManifestResourceStream(embName);
            if (s == null) return Results.NotFound();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            return Results.File(ms.ToArray(), ctype);
        }
        catch { return Results.NotFound(); }
    }

    private static bool IsLocal(HttpRequest req)
    {
        // IsLoopback accepts 127.x and ::1. A null remote address, or any exception, counts as not
        // local.
        try { var ip = req.HttpContext.Connection.RemoteIpAddress; return ip != null && System.Net.IPAddress.IsLoopback(ip); }
        catch { return false; }
    }

    /// <summary>
    /// Treats whitespace as missing; for example, Or(" ", "3306") gives "3306".
    /// </summary>
    private static string Or(string? a, string b) => string.IsNullOrWhiteSpace(a) ? (b ?? "") : a!;

    /// <summary>真实 exe 目录（取不到时回退 AppContext.BaseDirectory）。</summary>
    private static string RealDir()
    {
        // Used for the StoreCfg location. It falls back to the base directory when the process
        // path has no directory.
        try { var d = Path.GetDirectoryName(Environment.ProcessPath); if (!string.IsNullOrEmpty(d)) return d!; } catch { }
        return AppContext.BaseDirectory;  // 发布为单文件 exe 时正是 exe 所在目录
    }

    /// <summary>
    /// 读取 welnovio.ini。多个搜索路径（按顺序，找到第一个即用）：
    ///   1) AppContext.BaseDirectory（被启动器设置为 exe 所在目录）
    ///   2) Environment.ProcessPath 目录（兜底）
    ///   3) Environment.CurrentDirectory（兜底）
    /// </summary>
    private static void LoadIni(string dir, string[] args)
    {
        // Returns quietly when no ini exists, so all defaults stay in place.
        var path = FindIni(dir);
        if (path == null) return;
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";")) continue;
            var eq = line.IndexOf('=');
            // Skips lines with no '=' or a leading '='. Keys are case-insensitive, values keep
            // their case, unknown keys are ignored, and a later line overrides an earlier one.
            if (eq <= 0) continue;
            var k = line.Substring(0, eq).Trim().ToLowerInvariant();
            var v = line.Substring(eq + 1).Trim();
            // A non-numeric or out-of-range port keeps the current value. For "gate", any value
            // other than "0", including an empty one, enables the gate.
            if (k == "port" && int.TryParse(v, out var p) && p > 0 && p < 65536) Port = p;
            else if (k == "conn" && v.Length > 0) Database.ConnStr = v;
            else if (k == "tienda" && v.Length > 0) TiendaOverride = v;
            else if (k == "logo" && v.Length > 0) LogoFile = v;
            else if (k == "activ_url" && v.Length > 0) License.ActivUrl = v;
            else if (k == "update_url" && v.Length > 0) Updater.Hosts[0] = v;
            else if (k == "gate") License.GateEnabled = v != "0";
        }
    }

    /// <summary>按优先级找 welnovio.ini：exe 所在目录优先，工作目录兜底。</summary>
    private static string? FindIni(string dir)
    {
        // Candidates may repeat the same directory, which is harmless because the first existing
        // file wins.
        var candidates = new System.Collections.Generic.List<string>();
        candidates.Add(Path.Combine(dir, "welnovio.ini"));        // AppContext.BaseDirectory
        try
        {
            var exeDir = Path.GetDirectoryName(Environment.ProcessPath);
            if (!string.IsNullOrEmpty(exeDir)) candidates.Add(Path.Combine(exeDir!, "welnovio.ini")); // 进程 exe 所在目录
        }
        catch { }
        try { candidates.Add(Path.Combine(Environment.CurrentDirectory, "welnovio.ini")); } catch { } // 当前工作目录
        foreach (var c in candidates)
            try { if (File.Exists(c)) return c; } catch { }
        return null;
    }
}
