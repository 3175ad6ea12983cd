/*
 * Shows a dialog listing the user's conversations with the ObmeRex team, where each conversation
 * can be answered with text, an image or both. Reload fetches the list through Hesap on a
 * background thread and hands it to Fill on the UI thread, and Fill builds one card per
 * conversation with Card. Each card keeps its own pending image and runs its send on a separate
 * thread, then reloads the whole list when the send succeeds. Images come through PickImage and
 * RedactDialog and are opened with OpenImage, while Gorsel paints black boxes over parts of a
 * bitmap and produces a size-limited JPEG.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;

internal class MessagesDialog : WinForms.Form
{
    /// <summary>
    /// Maps the conversation type code in Yazisma.tur to its display label; codes not in the map
    /// are shown as "Görüş".
    /// </summary>
    static readonly Dictionary<string, string> Kinds = new Dictionary<string, string>
    {
        { "sorun", "Sorun" }, { "oneri", "Öneri" }, { "sikayet", "Şikâyet" }, { "destek", "Destek talebi" }
    };

    /// <summary>
    /// Applied to reply text before it is sent; the constructor uses an identity function when null
    /// is passed, so this is never null.
    /// </summary>
    readonly Func<string, string> scrub;
    readonly Action newTopic;
    readonly WinForms.FlowLayoutPanel list;
    readonly WinForms.Label lInfo;
    /// <summary>
    /// Becomes true after MarkMessagesRead has been attempted, so each dialog instance makes that
    /// call at most once.
    /// </summary>
    bool readSent;

    // Test için görsel kaynağı — pano/dosya seçimi atlanır.
    public static Func<byte[]> TestAttach;

    public MessagesDialog(Func<string, string> scrub, Action newTopic)
    {
        // Default for a null scrub: it returns the text unchanged.
        this.scrub = scrub ?? new Func<string, string>(delegate(string s) { return s; });
        this.newTopic = newTopic;
        Text = "ObmeRex ekibiyle yazışmalar";
        FormBorderStyle = WinForms.FormBorderStyle.Sizable;
        MaximizeBox = true; MinimizeBox = false; ShowInTaskbar = false;
        StartPosition = WinForms.FormStartPosition.CenterParent;
        Font = new Drawing.Font(U.FontName, U.FontSize);
        AutoScaleMode = WinForms.AutoScaleMode.None;
        BackColor = Theme.Bg;
        ClientSize = new Drawing.Size(U.P(660), U.P(640));
        MinimumSize = new Drawing.Size(U.P(520), U.P(420));

        // The header is added to Controls last, so it docks first and takes the top strip.
        var header = new WinForms.Label
        {
            Dock = WinForms.DockStyle.Top, Height = U.P(58),
            Padding = new WinForms.Padding(U.P(20), U.P(12), U.P(20), 0),
            ForeColor = Theme.SubText,
            Text = "Gönderdiğiniz görüş ve destek talepleri ile ObmeRex ekibinin cevapları. Her konunun altından cevap yazabilirsiniz."
        };
        list = new WinForms.FlowLayoutPanel
        {
            Dock = WinForms.DockStyle.Fill, FlowDirection = WinForms.FlowDirection.TopDown,
            WrapContents = false, AutoScroll = true,
            Padding = new WinForms.Padding(U.P(16), 0, U.P(8), U.P(8)),
            BackColor = Theme.Bg
        };
        lInfo = new WinForms.Label
        {
            AutoSize = true, ForeColor = Theme.SubText,
            Margin = new WinForms.Padding(U.P(4), U.P(8), 0, 0), Text = "Yükleniyor…"
        };
        // lInfo stays in the list for the life of the dialog; Fill removes every other control but
        // reuses this label for the loading, error and empty messages.
        list.Controls.Add(lInfo);
        // The bar's width is set to the client width so that bClose's location, computed from
        // ClientSize, lines up before docking resizes the bar.
        var bar = new WinForms.Panel { Dock = WinForms.DockStyle.Bottom, Height = U.P(62), Width = ClientSize.Width, BackColor = Theme.Card };
        // Üstte hafif bölücü: liste panelle bitişince çizgi görünmüyordu
        bar.Paint += delegate(object s, WinForms.PaintEventArgs e)
        {
            using (var p = new Drawing.Pen(Theme.StrokeSoft)) e.Graphics.DrawLine(p, 0, 0, bar.Width, 0);
        };
        var bNew = U.Btn("+ Yeni konu", U.Accent);
        bNew.Size = new Drawing.Size(U.P(140), U.P(38));
        var bClose = U.Btn("Kapat", null);
        bClose.Size = new Drawing.Size(U.P(100), U.P(38));
        bClose.DialogResult = WinForms.DialogResult.Cancel;
        bNew.Location = new Drawing.Point(U.P(20), U.P(12));
        // The right anchor keeps the close button pinned to the right edge when the dialog is
        // resized.
        bClose.Anchor = WinForms.AnchorStyles.Top | WinForms.AnchorStyles.Right;
        bClose.Location = new Drawing.Point(ClientSize.Width - U.P(20) - bClose.Width, U.P(12));
        bar.Controls.AddRange(new WinForms.Control[] { bNew, bClose });
        // The dialog closes before newTopic runs, so any form that newTopic opens does not appear
        // on top of this one.
        bNew.Click += delegate { Close(); if (this.newTopic != null) this.newTopic(); };

        // WinForms lays out docked controls from the last added back to the first. The Fill list
        // is added first so that it takes only the space the bottom bar and the top header leave.
        Controls.Add(list);
        Controls.Add(bar);
        Controls.Add(header);
        CancelButton = bClose;
        // Only Panel children are resized, and each card is a FlowLayoutPanel, which derives from
        // Panel. The lInfo label keeps its own auto size.
        list.Resize += delegate
        {
            int w = CardWidth();
            foreach (WinForms.Control c in list.Controls)
                if (c is WinForms.Panel) c.Width = w;
        };
        Shown += delegate { Reload(); };
        Theme.Apply(this);
    }

    int CardWidth()
    {
        // Example: a client width of 660, horizontal padding of 24 and a margin of 22 give a card
        // width of 614. The width never goes below U.P(300).
        return Math.Max(U.P(300), list.ClientSize.Width - list.Padding.Horizontal - U.P(22));
    }

    void Reload()
    {
        // Runs the fetch off the UI thread. Any exception becomes the error text, so Fill always
        // runs, either with a list or with null and a message.
        var th = new Thread(delegate()
        {
            string err = null;
            List<Hesap.Yazisma> items = null;
            try { items = Hesap.FetchConversations(out err); }
            catch (Exception ex) { err = ex.Message; }
            // BeginInvoke throws if the form's handle is already gone, for example when the dialog
            // closed during the fetch, and that exception is swallowed here.
            try { BeginInvoke(new Action(delegate() { Fill(items, err); })); } catch { }
            // Okunmamış cevap varsa tek çağrıyla okundu işaretle
            if (items != null && !readSent && items.Any(delegate(Hesap.Yazisma x) { return x.okunmamis; }))
            {
                // The read mark is sent after Fill has been queued, so the cards from this fetch
                // still show their unread highlight.
                readSent = true;
                try { Hesap.MarkMessagesRead(); }
                catch (Exception ex) { Log.Error("Yazışma okundu", ex); }
            }
        }) { IsBackground = true };
        th.Start();
    }

    static string When(string iso)
    {
        DateTime t;
        // With RoundtripKind, a timestamp marked as UTC is parsed as UTC and then converted to
        // local time. Unparseable or null input gives an empty string, so the header and bubbles
        // show no time.
        if (!DateTime.TryParse(iso, null, DateTimeStyles.RoundtripKind, out t)) return "";
        return t.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    }

    void Fill(List<Hesap.Yazisma> items, string err)
    {
        // The dialog may have closed while the fetch was running, so nothing is built on a
        // disposed form.
        if (IsDisposed) return;
        list.SuspendLayout();
        // The list is copied before iterating because controls are removed from the collection
        // during the loop. Removed cards are disposed because they are not reused.
        foreach (WinForms.Control c in list.Controls.Cast<WinForms.Control>().ToList())
            if (c != lInfo) { list.Controls.Remove(c); c.Dispose(); }
        if (items == null) lInfo.Text = "Yazışmalar alınamadı: " + err;
        else if (items.Count == 0) lInfo.Text = "Henüz bir yazışmanız yok. \"+ Yeni konu\" ile ObmeRex ekibine yazabilirsiniz.";
        // The info label is hidden when at least one conversation exists. On error or an empty
        // list it shows the text chosen above.
        lInfo.Visible = (items == null || items.Count == 0);
        if (items != null)
            foreach (Hesap.Yazisma y in items) list.Controls.Add(Card(y));
        list.ResumeLayout();
    }

    WinForms.Panel Card(Hesap.Yazisma y)
    {
        int w = CardWidth();
        int inner = w - U.P(28);
        var card = new WinForms.FlowLayoutPanel
        {
            Width = w, AutoSize = true, AutoSizeMode = WinForms.AutoSizeMode.GrowOnly,
            FlowDirection = WinForms.FlowDirection.TopDown, WrapContents = false,
            BackColor = Theme.Card, Padding = new WinForms.Padding(U.P(14), U.P(10), U.P(14), U.P(12)),
            Margin = new WinForms.Padding(0, U.P(6), 0, U.P(8))
        };
        var hdr = new WinForms.Label
        {
            AutoSize = true, ForeColor = y.okunmamis ? U.Accent : Theme.SubText,
            Font = new Drawing.Font(U.FontName, U.FontSize - 1.5f, Drawing.FontStyle.Bold),
            Text = (Kinds.ContainsKey(y.tur ?? "") ? Kinds[y.tur] : "Görüş").ToUpper(new CultureInfo("tr-TR"))
                   + " · " + When(y.t) + (y.durum == "cozuldu" ? " · ÇÖZÜLDÜ" : "") + (y.okunmamis ? " · YENİ CEVAP" : "")
        };
        card.Controls.Add(hdr);
        // The conversation's first message, stored in metin and t, is always shown as the user's
        // bubble, followed by the entries in mesajlar.
        card.Controls.Add(Bubble("Siz", y.metin, y.t, false, inner));
        // Each entry is read as sender, text and time, with an optional fourth item holding an
        // image id. The sender "ekip" marks a team message.
        foreach (string[] m in y.mesajlar)
        {
            bool team = (m[0] == "ekip");
            string gid = m.Length > 3 ? m[3] : "";
            // A message that has an image but no text shows "(görsel)" so its bubble is not blank.
            card.Controls.Add(Bubble(team ? "ObmeRex ekibi" : "Siz", (string.IsNullOrEmpty(m[1]) && gid != "") ? "(görsel)" : m[1], m[2], team, inner));
            if (gid != "")
            {
                var view = new WinForms.LinkLabel
                {
                    AutoSize = true, Text = "Görseli aç", LinkColor = U.Accent,
                    Margin = new WinForms.Padding(team ? U.P(10) : U.P(46), U.P(2), 0, 0)
                };
                view.LinkClicked += delegate { OpenImage(gid, view); };
                card.Controls.Add(view);
            }
        }
        var reply = new WinForms.Panel { Width = inner, Height = U.P(98), Margin = new WinForms.Padding(0, U.P(6), 0, 0), BackColor = Theme.Card };
        // The text box leaves 112 of the inner width free: 100 for the button column and 12 as a
        // gap.
        var tb = new WinForms.TextBox { Multiline = true, MaxLength = 2000, AcceptsReturn = true, ScrollBars = WinForms.ScrollBars.None, Left = 0, Top = 0, Width = inner - U.P(112), Height = U.P(94) };
        Theme.Cues[tb] = "Cevabınızı yazın…";
        var bSend = U.Btn("Gönder", U.Accent);
        bSend.Size = new Drawing.Size(U.P(100), U.P(40));
        bSend.Location = new Drawing.Point(inner - U.P(100), U.P(4));
        bSend.Enabled = false;
        var bAtt = U.Btn("Görsel", null);
        bAtt.Size = new Drawing.Size(U.P(100), U.P(40));
        bAtt.Location = new Drawing.Point(inner - U.P(100), U.P(52));
        Theme.BtnGlyph[bAtt] = "\uE723";
        reply.Controls.AddRange(new WinForms.Control[] { tb, bSend, bAtt });
        var lAtt = new WinForms.LinkLabel { AutoSize = true, Visible = false, LinkColor = U.Accent };
        var lErr = new WinForms.Label { AutoSize = true, ForeColor = Drawing.Color.FromArgb(196, 50, 31), Visible = false };
        card.Controls.Add(reply);
        card.Controls.Add(lAtt);
        card.Controls.Add(lErr);
        // Holds the JPEG attached to this card only. Each card's closures capture their own copy,
        // so attachments never cross between conversations.
        byte[] pending = null;
        // Send needs at least 3 non-space characters or a pending image, so an image-only reply is
        // allowed. While a send is in flight (text read-only) it stays disabled.
        Action refresh = new Action(delegate { bSend.Enabled = !tb.ReadOnly && (tb.Text.Trim().Length >= 3 || pending != null); });
        Action<byte[]> setPending = new Action<byte[]>(delegate(byte[] jpg)
        {
            pending = jpg;
            // Bağlantı alanı yeni metnin uzunluğundan hesaplanır: önce metni kur
            lAtt.Text = (jpg == null ? "" : "Görsel eklendi (" + Math.Max(1, jpg.Length / 1024) + " KB) · kaldır");
            // Only the last 6 characters, "kaldır", act as the link. With no image the label is
            // hidden and its link area is left as it is: an empty one on empty text throws in Mono's
            // LinkLabel on the next mouse move or focus change.
            if (jpg != null) lAtt.LinkArea = new WinForms.LinkArea(lAtt.Text.Length - 6, 6);
            lAtt.Visible = (jpg != null);
            refresh();
        });
        // Clicking "kaldır" drops the attachment, which hides the label and re-evaluates the send
        // button.
        lAtt.LinkClicked += delegate { setPending(null); };
        tb.TextChanged += delegate { refresh(); };
        bAtt.Click += delegate
        {
            // When TestAttach is set, its bytes are attached directly and neither the picker nor
            // RedactDialog is shown.
            if (TestAttach != null) { setPending(TestAttach()); return; }
            PickImage(bAtt, delegate(Drawing.Image img)
            {
                // The picked image is disposed when this block ends. Only the JPEG from a dialog
                // that returns OK is attached; cancelling leaves any earlier attachment in place.
                using (img)
                using (var rd = new RedactDialog(img))
                    if (rd.ShowDialog(this) == WinForms.DialogResult.OK) setPending(rd.Jpeg);
            });
        };
        bSend.Click += delegate
        {
            // Text, conversation id and image are captured before the thread starts, so later
            // edits to the card cannot change what is sent.
            string metin = scrub(tb.Text.Trim());
            string id = y.id;
            byte[] img = pending;
            bSend.Enabled = false; bAtt.Enabled = false; tb.ReadOnly = true;
            bSend.Text = "Gönderiliyor…"; lErr.Visible = false;
            var th = new Thread(delegate()
            {
                string e = null;
                bool ok = false;
                try { ok = Hesap.ReplyMessage(id, metin, img, out e); }
                catch (Exception ex) { e = ex.Message; }
                try { BeginInvoke(new Action(delegate()
                {
                    // On success Reload rebuilds every card, which disposes this one, so its
                    // controls are not reset here.
                    if (ok) { Log.Info("Yazışmaya cevap gönderildi: " + id + (img != null ? " (görselli)" : "")); Reload(); }
                    else
                    {
                        // On failure the text becomes editable again, the user's text and
                        // attachment are kept, and refresh decides from them whether the retry
                        // button is enabled.
                        tb.ReadOnly = false; bSend.Text = "Tekrar dene"; bAtt.Enabled = true; refresh();
                        lErr.Text = "Gönderilemedi: " + e; lErr.Visible = true;
                    }
                })); } catch { }
            }) { IsBackground = true };
            th.Start();
        };
        return card;
    }

    void PickImage(WinForms.Control anchor, Action<Drawing.Image> use)
    {
        // Builds a two-item menu under the anchor control: one item takes an image from the
        // clipboard, the other from a file. The callback is called only when an image was actually
        // obtained.
        var menu = new WinForms.ContextMenuStrip();
        var itPano = new WinForms.ToolStripMenuItem("Panodaki ekran görüntüsünü ekle");
        // The clipboard check is wrapped because clipboard access can throw; the item is then
        // simply disabled.
        try { itPano.Enabled = WinForms.Clipboard.ContainsImage(); }
        catch { itPano.Enabled = false; }
        itPano.Click += delegate
        {
            Drawing.Image src = null;
            try { src = WinForms.Clipboard.GetImage(); } catch { }
            if (src != null) use(src);
        };
        var itDosya = new WinForms.ToolStripMenuItem("Dosyadan seç…");
        itDosya.Click += delegate
        {
            using (var fd = new WinForms.OpenFileDialog { Filter = "Resim (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp", Title = "Görsel seçin" })
            {
                // A failed open shows a warning and returns, so use is never called with null.
                if (fd.ShowDialog(this) != WinForms.DialogResult.OK) return;
                Drawing.Image img = null;
                try
                {
                    // Dosyayı açık tutan lazy Image değil, kendi kopyamız
                    using (var fs = File.OpenRead(fd.FileName))
                    using (var src = Drawing.Image.FromStream(fs)) img = new Drawing.Bitmap(src);
                }
                catch (Exception ex) { WinForms.MessageBox.Show(this, "Resim açılamadı: " + ex.Message, Text, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning); return; }
                use(img);
            }
        };
        menu.Items.Add(itPano);
        menu.Items.Add(itDosya);
        // The menu is disposed through a posted call rather than inside its own Closed handler, so
        // it is not torn down while still raising its events.
        menu.Closed += delegate { BeginInvoke(new Action(delegate { menu.Dispose(); })); };
        // The point is relative to the anchor, so the menu opens just below its bottom-left
        // corner.
        menu.Show(anchor, new Drawing.Point(0, anchor.Height));
    }

    void OpenImage(string gorselId, WinForms.LinkLabel link)
    {
        // The link is disabled during the download so repeated clicks do not start parallel
        // fetches. Its text is restored on the UI thread whatever the outcome.
        link.Enabled = false;
        string old = link.Text;
        link.Text = "Görsel yükleniyor…";
        var th = new Thread(delegate()
        {
            string err = null;
            byte[] data = null;
            try { data = Hesap.FetchImage(gorselId, out err); }
            catch (Exception ex) { err = ex.Message; }
            try { BeginInvoke(new Action(delegate()
            {
                link.Enabled = true; link.Text = old;
                Drawing.Image img = null;
                // A decode failure replaces the fetch error with a generic message. Both cases end
                // in the same warning box below.
                if (data != null) { try { img = new Drawing.Bitmap(new MemoryStream(data)); } catch { err = "Görsel açılamadı."; } }
                if (img == null) { WinForms.MessageBox.Show(this, "Görsel açılamadı: " + err, Text, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning); return; }
                // The viewer is shown modally and disposed when it closes.
                using (var v = new ImageViewer(img)) v.ShowDialog(this);
            })); } catch { }
        }) { IsBackground = true };
        th.Start();
    }

    // Bir mesaj balonu — sabit genişlikte, metin satırlara sarılır
    WinForms.Control Bubble(string who, string text, string t, bool team, int inner)
    {
        // Both Minimum and Maximum width are set to bw, so AutoSize can only grow the label's
        // height and long text wraps inside a fixed width. User bubbles are shifted right by the
        // margin and team bubbles sit flush left.
        int margin = U.P(36);
        int bw = inner - margin;
        return new WinForms.Label
        {
            AutoSize = true, MaximumSize = new Drawing.Size(bw, 0), MinimumSize = new Drawing.Size(bw, 0),
            Padding = new WinForms.Padding(U.P(10), U.P(6), U.P(10), U.P(8)),
            Margin = new WinForms.Padding(team ? 0 : margin, U.P(6), 0, 0), UseMnemonic = false,
            BackColor = team ? Theme.Mix(Theme.Card, U.Accent, Theme.Dark ? 0.22f : 0.12f)
                             : Theme.Mix(Theme.Card, Drawing.Color.FromArgb(222, 150, 20), Theme.Dark ? 0.16f : 0.09f),
            ForeColor = Theme.Text,
            Text = who + " · " + When(t) + "\n" + (text ?? "")
        };
    }
}

internal static class Gorsel
{
    // Seçilen alanları siyaha boyanmış, beyaz zeminli kopya
    public static Drawing.Bitmap Redact(Drawing.Image src, IEnumerable<Drawing.Rectangle> boxes)
    {
        // The copy is 24-bit RGB, so any alpha is dropped and transparent areas end up white on
        // the cleared background. The rectangles are in source pixel coordinates, and the caller
        // owns the returned bitmap.
        var bmp = new Drawing.Bitmap(src.Width, src.Height, Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var g = Drawing.Graphics.FromImage(bmp))
        {
            g.Clear(Drawing.Color.White);
            g.DrawImage(src, 0, 0, src.Width, src.Height);
            foreach (Drawing.Rectangle r in boxes) g.FillRectangle(Drawing.Brushes.Black, r);
        }
        return bmp;
    }

    // En uzun kenar en çok 1600 piksel; sınırı aşmayan ilk kalitede JPEG, sığmazsa null
    public static byte[] ToJpeg(Drawing.Image src, int maxBytes)
    {
        // The scale is capped at 1, so images are only ever shrunk. For example, 3200×1800 gives
        // 0.5 and becomes 1600×900, while 800×600 stays unchanged.
        double scale = Math.Min(1d, 1600d / Math.Max(src.Width, src.Height));
        int w = Math.Max(1, (int)Math.Round(src.Width * scale));
        int h = Math.Max(1, (int)Math.Round(src.Height * scale));
        // First throws if no JPEG encoder is installed.
        var codec = Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
            .First(delegate(Drawing.Imaging.ImageCodecInfo c) { return c.FormatID == Drawing.Imaging.ImageFormat.Jpeg.Guid; });
        using (var bmp = new Drawing.Bitmap(w, h, Drawing.Imaging.PixelFormat.Format24bppRgb))
        {
            using (var g = Drawing.Graphics.FromImage(bmp))
            {
                g.Clear(Drawing.Color.White);
                g.InterpolationMode = Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(src, 0, 0, w, h);
            }
            // Qualities are tried from highest to lowest, and the first encoding that fits
            // maxBytes is returned. If even quality 40 is too large, the method returns null.
            foreach (long quality in new long[] { 85L, 70L, 55L, 40L })
            {
                using (var ep = new Drawing.Imaging.EncoderParameters(1))
                using (var ms = new MemoryStream())
                {
                    ep.Param[0] = new Drawing.Imaging.EncoderParameter(Drawing.Imaging.Encoder.Quality, quality);
                    bmp.Save(ms, codec, ep);
                    if (ms.Length <= maxBytes) return ms.ToArray();
                }
            }
        }
        return null;
    }
}

internal class CanvasPanel : WinForms.Panel
{
    public CanvasPanel()
    {
        // Double buffering, together with a full repaint on every resize, lets a panel that draws
        // its own content repaint without flicker or leftover stripes.
        DoubleBuffered = true;
        ResizeRedraw = true;
    }
}
