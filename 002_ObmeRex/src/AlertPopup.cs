/*
 * Builds a borderless, fixed-width red alert window. A header shows the patient name and the alert
 * text sits below it in large bold type, with two buttons underneath. The start position is
 * manual, so the caller sets Location before showing it and subscribes to OpenPatient. Both
 * buttons close the window, and only the second then raises that event. Height is measured from
 * the laid-out content in the constructor, so the text must be final by then.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>Takip listesindeki hasta reçeteye girildiğinde dikkat çeken büyük uyarı paneli.
/// Odak çalmaz, yazdığın yerden çıkmaz: "Gördüm" kapatır, "Hastayı aç" hastayı ana pencerede aktarır.</summary>
class AlertPopup : Form
{
    /// <summary>
    /// Raised after the window has already closed, with it as sender, so handlers should not rely
    /// on its controls; with no subscriber nothing happens.
    /// </summary>
    public event EventHandler OpenPatient;
    static readonly Color Strong = Color.FromArgb(196, 24, 24);

    protected override bool ShowWithoutActivation { get { return true; } }
    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            // NOACTIVATE keeps the window from becoming the foreground window even when clicked,
            // and TOOLWINDOW keeps it out of the Alt+Tab list.
            cp.ExStyle |= 0x08000000 /*WS_EX_NOACTIVATE*/ | 0x00000080 /*WS_EX_TOOLWINDOW*/;
            return cp;
        }
    }

    public AlertPopup(string name, string alert)
    {
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual;
        Font = new Font(U.FontName, 10f); BackColor = Strong; Padding = new Padding(U.P(3));
        int w = U.P(520);
        Panel pan = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(255, 244, 242),
            Padding = new Padding(U.P(16), U.P(10), U.P(16), U.P(12)) };
        Label head = new Label { Text = "⚠  UYARI  –  " + name, ForeColor = Color.White,
            Font = new Font(U.FontName, 13f, FontStyle.Bold), Dock = DockStyle.Top, Height = U.P(40),
            BackColor = Strong, TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(U.P(12), 0, 0, 0), AutoEllipsis = true };
        // MaximumSize caps the width at w minus 40, so a long alert wraps onto more lines instead
        // of widening the window.
        Label body = new Label
        {
            Text = alert, ForeColor = Color.FromArgb(150, 20, 10), Font = new Font(U.FontName, 15f, FontStyle.Bold),
            AutoSize = true, MaximumSize = new Size(w - U.P(40), 0), Margin = new Padding(0, U.P(4), 0, U.P(10))
        };
        Label foot = new Label { Text = "Reçeteyi girmeden önce kontrol edin.", ForeColor = Color.FromArgb(110, 60, 50), AutoSize = true,
            Margin = new Padding(0, 0, 0, U.P(10)) };

        Button ok = new Button { Text = "Gördüm", Width = U.P(120), Height = U.P(36), BackColor = Strong, ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat, Font = new Font(U.FontName, 10.5f, FontStyle.Bold), Cursor = Cursors.Hand };
        ok.FlatAppearance.BorderSize = 0;
        Button open = new Button { Text = "Hastayı aç", Width = U.P(120), Height = U.P(36), BackColor = Color.White, ForeColor = Color.FromArgb(150, 20, 10),
            FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Margin = new Padding(U.P(8), U.P(3), 0, 0) };
        open.FlatAppearance.BorderColor = Strong;
        FlowLayoutPanel btns = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        btns.Controls.Add(ok); btns.Controls.Add(open);

        FlowLayoutPanel body2 = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true };
        body2.Controls.Add(body); body2.Controls.Add(foot); body2.Controls.Add(btns);
        pan.Controls.Add(body2);
        // head is added after pan so it docks first and takes the top strip; pan then fills what
        // remains below it.
        Controls.Add(pan); Controls.Add(head);
        Size pref = body2.GetPreferredSize(new Size(w - U.P(38), 0));
        // The extra 30 covers the panel's vertical padding (10 + 12) and the 3-pixel frame top and
        // bottom. The width subtracted at measuring, 38, is the side padding (16 + 16) plus the
        // frame on both sides; if each U.P value equals its argument, the text is measured at 520
        // - 38 = 482.
        Size = new Size(w, head.Height + pref.Height + U.P(30));

        ok.Click += delegate { Close(); };
        open.Click += delegate { Close(); if (OpenPatient != null) OpenPatient(this, EventArgs.Empty); };
    }
}
