/*
 * Looks up a JSON manifest on a fixed list of update hosts, downloads the executable it names next
 * to the running one, validates it, and hands the file swap to a batch script. Check must succeed
 * before DownloadAndStage, because it fills the shared static _okBase, _file and _sha fields from
 * the first host that returns a usable manifest. The batch script polls until the current process
 * ID disappears, so the swap happens only after the application exits. It then moves the old exe
 * aside, moves the new one into place, restores the old one if the new one is missing, relaunches
 * the program and deletes itself.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelnoVio;

/// <summary>
/// 在线更新（单档 .exe）：
/// 1. 连更新伺服器（https/www）取 /update/welnovio10.json
/// 2. 比版本，新就整档下载到「旁边」成 .new.exe，核对大小/SHA-256
/// 3. 写批处理：等本程序退出 → 旧档挪走 → 新档就位 → 启动；失败就把旧档放回去（不会半截）
/// </summary>
public static class Updater
{
    /// <summary>
    /// Hosts are tried in order; the first one that returns a usable manifest wins, and later hosts
    /// are not contacted.
    /// </summary>
    public static readonly string[] Hosts = { "https://update-server.example", "https://www.update-server.example" };

    /// <summary>
    /// A missing assembly version counts as 0.0, so any published version compares as newer.
    /// </summary>
    public static Version Current =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);

    private static HttpClient Http(int sec)
    {
        // Each call builds its own client with proxy use disabled and the given timeout in
        // seconds: 15 for the manifest and 600 for the download.
        var h = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(sec) };
        h.DefaultRequestHeaders.UserAgent.ParseAdd("GartelorPrecio10/" + Current);
        return h;
    }

    public sealed class CheckResult
    {
        public bool ok { get; set; }          // ok=有连到伺服器
        public bool newer { get; set; }       // newer=有新版本
        public string current { get; set; } = "";
        public string remote { get; set; } = "";
        public string notes { get; set; } = "";
        public string source { get; set; } = "";
        public string msg { get; set; } = "";
    }

    /// <summary>
    /// Check sets these fields and DownloadAndStage reads them; they keep the values from the last
    /// successful Check.
    /// </summary>
    private static string? _okBase, _file, _sha;

    public static async Task<CheckResult> Check()
    {
        var r = new CheckResult { current = Current.ToString() };
        bool any404 = false, anyReach = false; string lastErr = "";
        using var http = Http(15);
        foreach (var host in Hosts)
        {
            try
            {
                string url = host + "/update/welnovio10.json";
                // The tick count makes every request URL distinct, so caches can't answer with an
                // older manifest.
                using var resp = await http.GetAsync(url + "?t=" + DateTime.Now.Ticks);
                if (!resp.IsSuccessStatusCode)
                {
                    // A non-success status still counts as reaching a host; only a 404 sets
                    // any404, which later selects the "no version published" message even if
                    // another host failed differently.
                    anyReach = true;                              // 有连得上但这台没有（404 等）
                    if (resp.StatusCode == HttpStatusCode.NotFound) any404 = true;
                    lastErr = "HTTP " + (int)resp.StatusCode;
                    continue;
                }
                anyReach = true;
                var j = JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement;
                // A missing version or file property, or a malformed version string, throws, and
                // the loop moves on to the next host.
                var ver = new Version(j.GetProperty("version").GetString() ?? "0.0");
                _file = j.GetProperty("file").GetString();
                // The hash is uppercased to match the uppercase hex from Convert.ToHexString; a
                // missing hash leaves _sha empty, and the check is skipped.
                _sha = j.TryGetProperty("sha256", out var sh) ? (sh.GetString() ?? "").ToUpperInvariant() : "";
                if (string.IsNullOrEmpty(_file)) throw new Exception("manifest sin file");
                _okBase = host + "/update/";
                r.ok = true; r.remote = ver.ToString(); r.newer = ver > Current;
                r.notes = j.TryGetProperty("notes", out var nt) ? (nt.GetString() ?? "") : "";
                r.source = host.Replace("https://", "").Replace("http://", "");
                return r;
            }
            catch (Exception ex) { lastErr = ex.Message; }
        }
        // The message priority is any 404 first, then no host reached at all, then reached but
        // unusable, and the last error text is appended to the latter two.
        r.msg = any404
            ? "No hay versión publicada en update-server.example (网站上还没有发布新版本)"
            : (!anyReach ? "Sin internet o update-server.example no responde (连不上 update-server.example, 请检查外网) - " + lastErr
                         : "Respuesta del servidor no válida (更新服务器返回异常): " + lastErr);
        return r;
    }

    /// <summary>下载新版到旁边的档，核对大小/SHA。</summary>
    public static async Task DownloadAndStage()
    {
        // This relies on a successful Check earlier in the same process.
        if (_okBase == null || _file == null) throw new Exception("Primero buscar versión (先检查版本)");
        string exe = Environment.ProcessPath ?? throw new Exception("sin ruta");
        string dir = Path.GetDirectoryName(exe)!;
        string neu = Path.Combine(dir, Path.GetFileNameWithoutExtension(exe) + ".new.exe");
        // A leftover .new.exe from an earlier attempt is removed before downloading.
        if (File.Exists(neu)) File.Delete(neu);
        using (var http = Http(600))
        using (var s = await http.GetStreamAsync(_okBase + Uri.EscapeDataString(_file) + "?t=" + DateTime.Now.Ticks))
        using (var fs = File.Create(neu))
            await s.CopyToAsync(fs);

        var fi = new FileInfo(neu);
        var head = new byte[2];
        using (var fs = File.OpenRead(neu)) fs.Read(head, 0, 2);
        // A download under 1 MiB (1,048,576 bytes), or one not starting with the MZ executable
        // header, is deleted and rejected.
        if (fi.Length < 1_048_576 || head[0] != 'M' || head[1] != 'Z')
        { try { File.Delete(neu); } catch { } throw new Exception("Archivo descargado no válido (下载的文件不对) " + fi.Length + " bytes"); }
        // The hash check runs only when the manifest supplied sha256.
        if (!string.IsNullOrEmpty(_sha))
        {
            string h; using (var fs = File.OpenRead(neu)) h = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs));
            if (h != _sha) { try { File.Delete(neu); } catch { } throw new Exception("SHA-256 no coincide, descarga dañada (下载不完整)"); }
        }
        int pid = Environment.ProcessId;
        string oldp = Path.Combine(dir, Path.GetFileNameWithoutExtension(exe) + ".old.exe");
        string bat = Path.Combine(dir, "wk_update.bat");
        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        sb.AppendLine(":wait");
        // While tasklist still lists this process ID, the script pauses about a second with ping
        // and loops back.
        sb.AppendLine("tasklist /FI \"PID eq " + pid + "\" 2>nul | find \"" + pid + "\" >nul && (ping -n 2 127.0.0.1 >nul & goto wait)");
        sb.AppendLine("del /f /q \"" + oldp + "\" 2>nul");
        sb.AppendLine("move /y \"" + exe + "\" \"" + oldp + "\" >nul");
        sb.AppendLine("move /y \"" + neu + "\" \"" + exe + "\" >nul");
        // If the new file didn't land in place, the old exe is moved back so an executable remains
        // at the original path.
        sb.AppendLine("if not exist \"" + exe + "\" move /y \"" + oldp + "\" \"" + exe + "\" >nul");
        sb.AppendLine("start \"\" /d \"" + dir + "\" \"" + exe + "\"");
        // %~f0 expands to the script's own full path, so the script deletes itself as its last
        // step.
        sb.AppendLine("del \"%~f0\"");
        System.Text.Encoding cmdEnc;                    // cmd 读批次档的编码：XP 无 UTF-8 BOM
        try
        {
            // Registering the code pages provider lets GetEncoding return the legacy ANSI code
            // page; if this fails, ASCII is used, and non-ASCII path characters are replaced.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            cmdEnc = System.Text.Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage);
        }
        catch { cmdEnc = System.Text.Encoding.ASCII; }
        File.WriteAllText(bat, sb.ToString(), cmdEnc);
        // The hidden cmd process keeps running after this process exits, and the doubled quotes
        // let cmd /c accept a script path that contains spaces.
        Process.Start(new ProcessStartInfo("cmd.exe", "/c \"\"" + bat + "\"\"")
            { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = dir, WindowStyle = ProcessWindowStyle.Hidden });
    }
}
