// WelnoVio - WebView2 client form showing the POS web pages (Chromium), so the
// actual browser engine is used - no IE11 (Trident) limitations and modern HTML
// works. Borderless, always-on-top, fills the primary screen.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace WelnoVio;

public sealed class MainForm : Form
{
    /// <summary>
    /// URL passed in at construction; it is navigated once WebView2 is ready, and the fallback
    /// buttons reuse it, the settings button with "?opencfg=1" appended.
    /// </summary>
    private readonly string _url;
    private readonly WebView2 _web = new();

    /// <summary>
    /// Registered to run in every new document before the page's own scripts. It posts "osk" for a
    /// pointerdown on an input, textarea or contenteditable element, and "exit" for right-click or
    /// Escape; the pointerdown listener uses the capture phase, and postMessage is wrapped in try
    /// so a page without the bridge does not throw.
    /// </summary>
    private const string InjectJs = @"
(function () {
  function post(m) { try { window.chrome.webview.postMessage(m); } catch (e) {} }
  function isField(t) { return t && (t.tagName === 'INPUT' || t.tagName === 'TEXTAREA' || t.isContentEditable); }
  // only a real tap/click on a field opens the on-screen keyboard;
  // the auto-focus on load must NOT (otherwise the keyboard pops on startup).
  document.addEventListener('pointerdown', function (ev) { if (isField(ev.target)) post('osk'); }, true);
  document.addEventListener('contextmenu', function (ev) { ev.preventDefault(); post('exit'); });
  document.addEventListener('keydown', function (ev) { if (ev.key === 'Escape' || ev.keyCode === 27) post('exit'); });
})();
";

    public MainForm(string url, string status = "")
    {
        _url = url;
        // The status suffix and its separator are added only when status is non-empty.
        Text = "Gartelor POS · Consulta de Precio" + (string.IsNullOrEmpty(status) ? "" : "  ·  " + status);
        Width = 1280;
        Height = 800;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // Borderless plus the primary screen's full bounds covers the taskbar too; the
        // null-forgiving operator assumes a primary screen exists.
        Bounds = Screen.PrimaryScreen!.Bounds;
        WindowState = FormWindowState.Normal;
        MinimumSize = new Size(480, 320);
        BackColor = Color.FromArgb(238, 242, 247);
        TopMost = true;
        // KeyPreview sends key events to the form's KeyDown first, whichever WinForms control has
        // focus; keys pressed inside the page reach TryExit through the injected script instead.
        KeyPreview = true;

        _web.Dock = DockStyle.Fill;
        Controls.Add(_web);

        // safety: ESC always offers to exit
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) TryExit(); };

        // Async initialisation runs on Load; any exception from creating the environment,
        // initialising the control or registering the script ends in FallBackToBrowser instead of
        // crashing the form.
        Load += async (_, _) =>
        {
            try
            {
                // User-writable WebView2 runtime data folder (never under Program Files)
                string rtRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelnoVio", "WebView2");
                string exeDir;
                // ProcessPath can be null, so the app base directory is the fallback.
                try { exeDir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory; }
                catch { exeDir = AppContext.BaseDirectory; }
                string bundled = Path.Combine(exeDir, "WebView2Runtime");
                // A null browser folder makes WebView2 use the runtime installed on the machine;
                // CreateAsync throws when neither that nor a bundled copy is usable.
                string? browserFolder = Directory.Exists(bundled) ? bundled : null; // use bundled if present
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(browserFolder, rtRoot, null);
                await _web.EnsureCoreWebView2Async(env);
                _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                _web.CoreWebView2.Settings.IsStatusBarEnabled = false;
                // Messages come from the injected script; only the exact strings "osk" and "exit"
                // act.
                _web.CoreWebView2.WebMessageReceived += (_, e) =>
                {
                    string msg = "";
                    // A non-string message makes TryGetWebMessageAsString throw; msg stays empty
                    // and the message is ignored.
                    try { msg = e.TryGetWebMessageAsString() ?? ""; } catch { }
                    if (msg == "osk") ShowTouchKeyboard();
                    else if (msg == "exit") TryExit();
                };
                // The script is registered and awaited before Navigate, so the first page already
                // reports taps and exit keys.
                await _web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(InjectJs);
                _web.CoreWebView2.Navigate(_url);
            }
            catch (Exception ex)
            {
                FallBackToBrowser(ex);
            }
        };
    }

    // open the Windows touch keyboard (TabTip); falls back to osk.exe when
    // TabTip is not found or cannot be started.
    private static void ShowTouchKeyboard()
    {
        try
        {
            string tabTip = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "microsoft shared", "ink", "TabTip.exe");
            // TabTip is started through the shell; returning here skips osk.exe.
            if (File.Exists(tabTip)) { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tabTip) { UseShellExecute = true }); return; }
        }
        catch { /* fall through to osk.exe */ }
        // osk.exe is left to the shell to resolve; if that fails too, no keyboard appears and
        // nothing is reported.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("osk.exe") { UseShellExecute = true }); }
        catch { }
    }

    // Only degrade to a real browser when WebView2 cannot start (runtime truly missing).
    private void FallBackToBrowser(Exception ex)
    {
        // Turns the full-screen form into a small, normal, centred window with an explanation,
        // three buttons and the hidden WebView2, then opens the browser once right away; any error
        // while building this is swallowed.
        try
        {
            TopMost = false;
            WindowState = FormWindowState.Normal;
            StartPosition = FormStartPosition.CenterScreen;
            _web.Visible = false;
            ClientSize = new Size(600, 300);
            Controls.Add(new Label
            {
                Dock = DockStyle.Top, Height = 180, Padding = new Padding(18, 14, 18, 8),
                Font = new Font("Segoe UI", 10f),
                Text = "Esta PC no tiene el componente WebView2.\n" +
                       "La consulta se abrirá en el navegador del sistema.\n\n" +
                       "Para el modo pantalla completa instale 'WebView2 Runtime' de Microsoft\n" +
                       "o copie la carpeta 'WebView2Runtime' junto al programa.\n\nDetalle: " + ex.Message,
            });
            // Buttons sit at Top 196, just below the 180-pixel label docked at the top of the
            // 600x300 client area.
            var btn = new Button { Text = "Abrir en el navegador", Left = 18, Top = 196, Width = 200, Height = 46 };
            btn.Click += (_, _) => TryOpenExternalBrowser(_url);
            var cfg = new Button { Text = "Ajustes (设置)", Left = 226, Top = 196, Width = 140, Height = 46 };
            cfg.Click += (_, _) => TryOpenExternalBrowser(_url + "?opencfg=1");
            var btn2 = new Button { Text = "Salir", Left = 374, Top = 196, Width = 110, Height = 46 };
            btn2.Click += (_, _) => Close();
            Controls.Add(btn);
            Controls.Add(cfg);
            Controls.Add(btn2);
            TryOpenExternalBrowser(_url);
        }
        catch { }
    }

    /// <summary>
    /// Tries three Edge locations in order and starts the first that exists as a maximised app
    /// window; otherwise hands the URL to the shell's default handler. Returns false only when
    /// starting a process throws; the callers here ignore the result.
    /// </summary>
    private static bool TryOpenExternalBrowser(string url)
    {
        try
        {
            string[] edges =
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Edge", "Application", "msedge.exe")
            };
            foreach (string edge in edges)
            {
                if (File.Exists(edge))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(edge)
                    {
                        Arguments = "--app=\"" + url + "\" --start-maximized --no-first-run",
                        UseShellExecute = false
                    });
                    return true;
                }
            }
            // With UseShellExecute the URL opens in whatever program is registered for it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }

    private void TryExit()
    {
        // No is the default button, so pressing Enter by accident keeps the program open.
        if (MessageBox.Show(this, "¿Desea salir del programa?", "Gartelor POS · Consulta de Precio",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
        {
            Close();
        }
    }
}
