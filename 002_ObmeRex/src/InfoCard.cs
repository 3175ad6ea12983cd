/*
 * Shows a small non-activating card with a dark title strip, a list of coloured text lines and a
 * footer naming the pharmacy. Clicking the card body, the title or any line raises Opened, while ✕
 * only closes the card. A timer closes the card after Seconds seconds, with a minimum of five, and
 * hovering stops that timer. Width is fixed, and height is measured once from the line list in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>Odak çalmayan, süresi dolunca kendiliğinden kapanan renkli bilgi kartı.</summary>
class InfoCard : Form
{
    /// <summary>
    /// Shared by every card and read only when a card is built, so a change affects only cards
    /// created afterwards.
    /// </summary>
    public static int Seconds = 25;
    public event EventHandler Opened;
    Timer life;

    protected override bool ShowWithoutActivation { get { return true; } }   // odak ÇALMAZ: yazdığın yerden çıkarmaz
    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            cp.ExStyle |= 0x08000000 /*WS_EX_NOACTIVATE*/ | 0x00000080 /*WS_EX_TOOLWINDOW*/;
            return cp;
        }
    }

    /// <summary>
    /// Each pair gives a line's text and colour; lines whose colour equals U.Red are drawn bold.
    /// </summary>
    public InfoCard(string title, List<KeyValuePair<string, Color>> lines, string pharmacy)
    {
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual;
        BackColor = Color.White; Font = new Font(U.FontName, 10f); Padding = new Padding(1);

        Panel root = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(U.P(12), U.P(8), U.P(12), U.P(10)) };
        // başlık şeridi
        Panel strip = new Panel { Dock = DockStyle.Top, Height = U.P(30), BackColor = U.Dark };
        Label head = new Label { Text = "💊 " + title, ForeColor = Color.White, Font = new Font(U.FontName, 10.5f, FontStyle.Bold),
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(U.P(8), 0, 0, 0), AutoEllipsis = true };
        Label close = new Label { Text = "✕", ForeColor = Color.White, Dock = DockStyle.Right, Width = U.P(30), TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand };
        // ✕ is left out of the click wiring below, so closing the card this way never raises
        // Opened.
        close.Click += delegate { Close(); };
        strip.Controls.Add(head); strip.Controls.Add(close);

        FlowLayoutPanel flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true };
        int maxW = U.P(380);
        foreach (KeyValuePair<string, Color> ln in lines)
        {
            flow.Controls.Add(new Label
            {
                Text = ln.Key, ForeColor = ln.Value, AutoSize = true, MaximumSize = new Size(maxW - U.P(30), 0),
                Margin = new Padding(0, U.P(2), 0, U.P(2)),
                Font = ln.Value == U.Red ? new Font(Font, FontStyle.Bold) : Font
            });
        }
        Label foot = new Label
        {
            Text = "Ayrıntı için tıklayın · " + pharmacy, ForeColor = Color.Gray, Font = new Font(U.FontName, 8f), AutoSize = true,
            Margin = new Padding(0, U.P(6), 0, 0)
        };
        flow.Controls.Add(foot);
        root.Controls.Add(flow);
        Controls.Add(root); Controls.Add(strip);
        BackColor = U.Dark;   // 1 piksel kenarlık görevi görür

        // boyutu hesapla
        Size pref = flow.GetPreferredSize(new Size(maxW, 0));
        // The extra 22 covers root's vertical padding (8 + 10) and the 1-pixel border top and
        // bottom, with a little to spare.
        Size = new Size(maxW, strip.Height + pref.Height + U.P(22));

        // kartın üzerine tıklanınca ayrıntı açılır
        EventHandler click = delegate { if (Opened != null) Opened(this, EventArgs.Empty); };
        foreach (Control c in new Control[] { root, flow, head, foot }) c.Click += click;
        // foot is skipped because it was already wired above; wiring it again would raise Opened
        // twice per click.
        foreach (Control c in flow.Controls) if (c != foot) c.Click += click;
        foreach (Control c in new Control[] { root, flow, head })
        {
            c.Cursor = Cursors.Hand;
        }

        // Seconds below 5 is raised to 5: a value of 3 gives 5000 ms, and the default 25 gives
        // 25000 ms.
        life = new Timer { Interval = Math.Max(5, Seconds) * 1000 };
        // The timer is stopped before closing so it cannot tick again.
        life.Tick += delegate { life.Stop(); Close(); };
        life.Start();
        // Nothing restarts the timer, so once hovered the card stays until ✕ is clicked. The
        // children cover all but the 1-pixel border, so their MouseEnter stops it too.
        MouseEnter += delegate { life.Stop(); };     // üzerine gelince açık kalsın
        foreach (Control c in new Control[] { root, strip, flow, head, close }) c.MouseEnter += delegate { life.Stop(); };
        foreach (Control c in flow.Controls) c.MouseEnter += delegate { life.Stop(); };
        // The timer is disposed when the card closes, whether by ✕, by timeout or by the caller.
        FormClosed += delegate { life.Dispose(); };
    }
}
