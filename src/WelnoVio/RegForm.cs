/*
 * Shows a fixed-size registration dialog that displays this PC's machine code and accepts a
 * registration code, either typed in or fetched from an activation server. The constructor picks
 * the header text, the cancel button's label and the cancel button's result from its arguments and
 * the current activation state. Apply and Online both verify a code against License.MachineCode().
 * On success they call License.Save and then Ok, which closes the dialog with DialogResult.OK.
 * Failures keep the dialog open and are reported through the shared _msg label via Bad.
 */
using System.Drawing;

namespace WelnoVio;

/// <summary>对话框：一码一机注册码（注册码 + 本机机器码）。</summary>
public sealed class RegForm : Form
{
    private readonly TextBox _sn   = new();
    private readonly TextBox _code = new();
    private readonly Label   _msg  = new();
    /// <summary>
    /// With no arguments the dialog opens in expired mode with zero trial days, so no trial text is
    /// shown and the cancel button reads as exit.
    /// </summary>
    public RegForm() : this(true, 0) { }

    public RegForm(bool expired, int trialLeft)
    {
        Text = "Gartelor Precio · Registro (注册)";
        ClientSize = new Size(570, 300);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false; TopMost = true; ShowInTaskbar = true;
        BackColor = Color.FromArgb(245, 247, 250);
        Font = new Font("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;

        // The trial branch applies only while not expired and at least one day remains:
        // expired=false with trialLeft=3 shows "3 días" and makes cancel return Ignore, while
        // trialLeft=0 falls through to the plain title.
        bool showTrial = !expired && trialLeft > 0;
        bool activated = false; string actExp = "";
        // An exception from the license check is swallowed and treated as not activated, so the
        // dialog still opens and no expiry suffix is added.
        try { activated = License.IsActivated(out actExp); } catch { }
        // Activation status takes priority over the expired and trial messages when the header
        // text is chosen.
        var info = new Label
        {
            Text = activated
                 ? "Esta PC ya está registrada (本机已注册)" + (string.IsNullOrEmpty(actExp) ? "" : " - vence " + actExp)
                 : expired ? "Prueba terminada - ingrese el código de registro (试用已结束，请输入注册码)"
                 : showTrial ? "Sin registro - prueba: " + trialLeft + " días (未注册, 试用剩 " + trialLeft + " 天)"
                 : "Registro / 注册 (一码一机)",
            Left = 20, Top = 16, Width = 530, Height = 24, Font = new Font("Segoe UI", 10.5F, FontStyle.Bold), ForeColor = Color.FromArgb(180, 30, 40)
        };

        var lblSn = new Label { Text = "Código de máquina (本机机器码)", Left = 20, Top = 52, Width = 400, Height = 20 };
        // The machine code is read-only so it can only be copied out; Apply and Online compute it
        // again for verification.
        _sn.SetBounds(20, 72, 420, 28); _sn.ReadOnly = true; _sn.Text = License.MachineCode(); _sn.Font = new Font("Consolas", 10F);
        var btnCopy = new Button { Text = "Copiar (复制)", Left = 450, Top = 71, Width = 100, Height = 29 };
        // Clipboard failures are ignored silently and leave the message label unchanged.
        btnCopy.Click += (_, _) => { try { Clipboard.SetText(_sn.Text); _msg.Text = "Copiado (已复制)"; } catch { } };

        var lblC = new Label { Text = "Código de registro (注册码)", Left = 20, Top = 112, Width = 500, Height = 20 };
        _code.SetBounds(20, 134, 530, 60); _code.Multiline = true; _code.ScrollBars = ScrollBars.Vertical; _code.Font = new Font("Consolas", 9F);

        _msg.SetBounds(20, 200, 530, 34); _msg.ForeColor = Color.FromArgb(90, 100, 115);

        var btnOnline = new Button { Text = "En línea (在线激活)", Left = 20, Top = 240, Width = 150, Height = 40 };
        btnOnline.Click += (_, _) => Online();
        var btnOk = new Button { Text = "Activar (激活)", Left = 180, Top = 240, Width = 140, Height = 40 };
        btnOk.Click += (_, _) => Apply();
        // During a trial the caller receives Ignore rather than Cancel, so it can tell continuing
        // the trial apart from closing or exiting.
        var btnCancel = new Button
        {
            Text = showTrial ? "Continuar prueba (继续试用)" : expired ? "Salir (退出)" : "Cerrar (关闭)",
            Left = 350, Top = 240, Width = 200, Height = 40,
            DialogResult = showTrial ? DialogResult.Ignore : DialogResult.Cancel
        };

        Controls.AddRange(new Control[] { info, lblSn, _sn, btnCopy, lblC, _code, _msg, btnOnline, btnOk, btnCancel });
        // Enter triggers the activate button, and Escape triggers the cancel button with its
        // chosen DialogResult.
        AcceptButton = btnOk; CancelButton = btnCancel;
    }

    private void Ok()
    {
        // 注册成功后显示截止日期
        string expLine = "";
        // The expiry date is read again after saving; if the check throws or returns no date, the
        // message leaves out the expiry line.
        try { if (License.IsActivated(out string x) && !string.IsNullOrEmpty(x)) expLine = "\nVence (到期): " + x; } catch { }
        MessageBox.Show(this, "Registro exitoso (注册成功)" + expLine, "Gartelor Precio", MessageBoxButtons.OK, MessageBoxIcon.Information);
        DialogResult = DialogResult.OK; Close();
    }

    /// <summary>
    /// This switches the label to red, and the colour stays red, which is why Online resets it to
    /// grey before each attempt.
    /// </summary>
    private void Bad(string m) { _msg.ForeColor = Color.FromArgb(190, 40, 40); _msg.Text = m; }

    private void Apply()
    {
        // Whitespace around a pasted code is trimmed, and the code is saved only if Verify accepts
        // it for this machine; otherwise Verify's error text is appended to the message.
        string code = _code.Text.Trim();
        if (License.Verify(code, License.MachineCode(), out _, out string err)) { License.Save(code); Ok(); return; }
        Bad("Código inválido (无效注册码): " + err);
    }

    // 在线激活：轮询活动激活服务器查当前这台机有没有已批准的注册码
    private void Online()
    {
        // Refresh paints the "..." immediately because PollActiv runs synchronously on the UI
        // thread.
        _msg.ForeColor = Color.FromArgb(90, 100, 115); _msg.Text = "..."; _msg.Refresh();
        string r = License.PollActiv(out string code);
        // An OK reply is still verified; if verification fails, r is "OK", so none of the later
        // checks match and the user sees "Respuesta inesperada: OK".
        if (r == "OK" && License.Verify(code, License.MachineCode(), out _, out string err))
        { License.Save(code); Ok(); return; }
        // WAIT means approval is pending, and nothing polls automatically, so the user must press
        // the button again.
        if (r == "WAIT")
        { _msg.ForeColor = Color.FromArgb(0, 110, 60); _msg.Text = "Solicitud enviada, esperando aprobación. Vuelva a pulsar después de aprobar (申请已发送, 注册机批准后再点一次)"; return; }
        if (r == "REVOKE") { Bad("Máquina desactivada (已停用)"); return; }
        // Any reply starting with ERR is treated as a connection problem, and the raw reply is
        // appended.
        if (r.StartsWith("ERR")) { Bad("Sin conexión al servidor de activación, revise internet (连不上激活服务器, 请检查外网) - " + r); return; }
        Bad("Respuesta inesperada (激活服务器返回异常): " + r);
    }
}
