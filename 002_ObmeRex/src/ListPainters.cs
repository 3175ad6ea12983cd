/*
 * Owner-draws ListViews as card-like rows. Common does the shared setup: theme colours, row
 * height, a single column stretched to full width, and hover tracking. Patients or Transactions
 * then attaches a DrawItem handler that lays out each row from its subitems by index. Hover state
 * lives in a static dictionary keyed by ListView. Mouse events write to it, IsHot reads it during
 * painting, and Disposed removes the entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

static class ListPainters
{
    const TextFormatFlags One = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
    /// <summary>
    /// Holds the hovered item index for each list; -1 or a missing key means nothing is hovered.
    /// </summary>
    static Dictionary<ListView, int> hot = new Dictionary<ListView, int>();

    /// <summary>
    /// Column 0 is set to the client width minus one pixel per other column, with a scrollbar width
    /// also taken off for the list named "hareketler", and never below 50. Example: client width
    /// 400 with 7 columns gives 394. The fit runs on handle creation and on every resize.
    /// </summary>
    static void FullWidth(ListView lv)
    {
        Action fit = () =>
        {
            if (lv.Columns.Count == 0) return;
            int w = Math.Max(50, lv.ClientSize.Width - (lv.Columns.Count - 1)
                   - (lv.Name == "hareketler" ? SystemInformation.VerticalScrollBarWidth : 0));
            // Widths are assigned only when they differ, so an unchanged layout triggers no column
            // resizes.
            if (lv.Columns[0].Width != w) lv.Columns[0].Width = w;
            for (int c = 1; c < lv.Columns.Count; c++) if (lv.Columns[c].Width != 1) lv.Columns[c].Width = 1;   // boş sütunlar satır seçimini engel/çirkin olmasın
        };
        lv.Resize += delegate { fit(); };
        lv.HandleCreated += delegate { fit(); };
    }

    static void Common(ListView lv, int rowH)
    {
        lv.OwnerDraw = true;
        lv.BorderStyle = BorderStyle.None;
        lv.BackColor = Theme.Card; lv.ForeColor = Theme.Text;
        // ListView item height follows the small image size, and the 1-pixel image width keeps the
        // images effectively invisible.
        lv.SmallImageList = new ImageList { ImageSize = new Size(1, U.P(rowH)) };   // item yüksekliği
        FullWidth(lv);
        new ListFiller(lv);
        Theme.DarkScroll(lv);
        // Headers use default drawing and DrawSubItem does nothing, so each DrawItem handler
        // paints the whole row.
        lv.DrawColumnHeader += delegate (object s, DrawListViewColumnHeaderEventArgs e) { e.DrawDefault = true; };
        lv.DrawSubItem += delegate (object s, DrawListViewSubItemEventArgs e) { };
        // Only a change in the hovered index invalidates anything, and then only the old and new
        // item bounds. The old index is range-checked because items may have been removed since it
        // was stored.
        lv.MouseMove += delegate (object s, MouseEventArgs e)
        {
            ListViewItem it = lv.GetItemAt(e.X, e.Y);
            int h = it == null ? -1 : it.Index, was;
            if (!hot.TryGetValue(lv, out was)) was = -1;
            if (was == h) return;
            hot[lv] = h;
            if (was >= 0 && was < lv.Items.Count) lv.Invalidate(lv.Items[was].Bounds);
            if (h >= 0) lv.Invalidate(it.Bounds);
        };
        // Leaving the control clears the hover state and repaints the row that was hovered.
        lv.MouseLeave += delegate {
            int was;
            if (hot.TryGetValue(lv, out was) && was >= 0 && was < lv.Items.Count) { hot[lv] = -1; lv.Invalidate(lv.Items[was].Bounds); }
        };
        // Removing the entry stops the static dictionary from keeping disposed lists alive.
        lv.Disposed += delegate { hot.Remove(lv); };
    }
    static bool IsHot(ListView lv, int i) { int h; return hot.TryGetValue(lv, out h) && h == i; }

    /// <summary>
    /// Patient rows are 60 high. Subitem 0 is the name, and subitems 1 to 3, each optional, are
    /// age, phone and balance.
    /// </summary>
    public static void Patients(ListView lv)
    {
        Common(lv, 60);
        lv.DrawItem += delegate (object s, DrawListViewItemEventArgs e)
        {
            Graphics g = e.Graphics; ListViewItem st = e.Item;
            Rectangle sR = new Rectangle(0, e.Bounds.Y, lv.ClientSize.Width, e.Bounds.Height);   // tam genişlik arka plan
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush bk = new SolidBrush(Theme.Card)) g.FillRectangle(bk, sR);
            // The rectangle is inset from the full row so the rounded selection or hover fill
            // leaves a margin.
            RectangleF rc = new RectangleF(sR.X + U.P(2), sR.Y + U.P(3), sR.Width - U.P(6), sR.Height - U.P(6));
            bool sel = st.Selected;
            bool hov = IsHot(lv, st.Index);
            if (sel || hov)
                using (GraphicsPath gp = Theme.Round(rc, U.P(10)))
                using (SolidBrush s2 = new SolidBrush(sel ? Theme.Sel : Theme.Hover)) g.FillPath(s2, gp);

            // A row counts as overdue when the name subitem's BackColor equals U.OverdueBg; such
            // rows get a 3-wide orange bar at the left edge.
            bool warn = st.SubItems[0].BackColor == U.OverdueBg;
            if (warn)
                using (SolidBrush wb = new SolidBrush(Color.FromArgb(232, 150, 30)))
                    g.FillRectangle(wb, rc.X, rc.Y + U.P(10), U.P(3), rc.Height - U.P(20));

            // A bell character in the name marks a note. It is removed from the drawn name and
            // shown as an orange dot after it instead.
            string name = st.SubItems[0].Text; bool hasNote = name.Contains("🔔"); name = name.Replace("🔔", "").Trim();
            string age = st.SubItems.Count > 1 ? st.SubItems[1].Text : "";
            string phone = st.SubItems.Count > 2 ? st.SubItems[2].Text : "";
            string bal = st.SubItems.Count > 3 ? st.SubItems[3].Text : "";
            // A phone starting with an em dash counts as missing. It is drawn as "Telefon eksik"
            // in the same warning colours InfoLabel uses.
            bool noTel = phone.StartsWith("—");
            int left = sR.X + U.P(12), rightW = U.P(90);
            using (Font f1 = new Font(U.FontName, 10f, FontStyle.Bold))
            using (Font f2 = new Font(U.FontName, 8.5f))
            {
                // The name width is capped so it cannot run into the right column, and nameW also
                // places the note dot.
                int nameW = Math.Min(TextRenderer.MeasureText(name, f1).Width, sR.Width - left - rightW - U.P(20));
                TextRenderer.DrawText(g, name, f1, new Rectangle(left, sR.Y + U.P(9), nameW, U.P(22)), Theme.Text, One);
                if (hasNote)
                    using (SolidBrush nb = new SolidBrush(Color.FromArgb(242, 160, 30)))
                        g.FillEllipse(nb, left + nameW + U.P(6), sR.Y + U.P(17), U.P(7), U.P(7));
                TextRenderer.DrawText(g, noTel ? "Telefon eksik" : phone, f2, new Rectangle(left, sR.Y + U.P(31), sR.Width - left - rightW, U.P(20)), noTel ? (Theme.Dark ? Color.FromArgb(255, 180, 80) : Color.FromArgb(196, 110, 0)) : Theme.SubText, One);
                Rectangle r2 = new Rectangle(sR.Right - rightW - U.P(10), sR.Y, rightW, sR.Height);
                // A balance is shown unless it is empty or an en dash. It is drawn bold above the
                // age, which gets " yaş" appended, in green only when subitem 3's ForeColor is
                // U.Green and otherwise red. Without a balance, the age alone is centred over the
                // full row height.
                bool hasB = bal.Length > 0 && bal != "–";
                if (hasB)
                {
                    using (Font fb2 = new Font(U.FontName, 9.5f, FontStyle.Bold))
                        TextRenderer.DrawText(g, bal, fb2, new Rectangle(r2.X, sR.Y + U.P(9), r2.Width, U.P(22)),
                            st.SubItems[3].ForeColor == U.Green ? U.Green : U.Red, One | TextFormatFlags.Right);
                    TextRenderer.DrawText(g, age.Length > 0 ? age + " yaş" : "", f2, new Rectangle(r2.X, sR.Y + U.P(31), r2.Width, U.P(20)), Theme.SubText, One | TextFormatFlags.Right);
                }
                else TextRenderer.DrawText(g, age, f2, r2, Theme.SubText, One | TextFormatFlags.Right);
            }
        };
    }
    /// <summary>
    /// Transaction rows are 64 high. Subitems 0 to 6 are read by index (description, type,
    /// reference, quantity, date, amount, balance), so each item needs all seven.
    /// </summary>
    public static void Transactions(ListView lv)
    {
        Common(lv, 64);
        lv.DrawItem += delegate (object s, DrawListViewItemEventArgs e)
        {
            Graphics g = e.Graphics; ListViewItem it = e.Item;
            // The row width is the smaller of the client width and the item's right edge.
            Rectangle r = new Rectangle(0, e.Bounds.Y, Math.Min(lv.ClientSize.Width, e.Bounds.Right), e.Bounds.Height);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            bool sel = it.Selected;
            bool hov = IsHot(lv, it.Index);
            using (SolidBrush bk = new SolidBrush(sel ? Theme.Sel : (hov ? Theme.Hover : Theme.Card))) g.FillRectangle(bk, r);
            using (Pen ln = new Pen(Theme.StrokeSoft)) g.DrawLine(ln, r.X, r.Bottom - 1, r.Right, r.Bottom - 1);

            string desc = it.Text;
            string type = it.SubItems[1].Text, refno = it.SubItems[2].Text, qty = it.SubItems[3].Text;
            string date = it.SubItems[4].Text, amount = it.SubItems[5].Text, bal = it.SubItems[6].Text;
            // Only the type "Borç" selects debt styling: a red accent (a darker red in the light
            // theme) and the up glyph; any other type is green with the down glyph.
            bool debt = type == "Borç";
            Color accent = debt ? (Theme.Dark ? U.Red : Color.FromArgb(196, 50, 10)) : U.Green;
            float icS = U.P(36), icX = r.X + U.P(6), icY = r.Y + (r.Height - icS) / 2f;
            // The icon circle is the card colour mixed toward the accent, using 0.25 in the dark
            // theme and 0.12 in the light theme.
            using (SolidBrush cb = new SolidBrush(Theme.Mix(Theme.Card, accent, Theme.Dark ? 0.25f : 0.12f))) g.FillEllipse(cb, icX, icY, icS, icS);
            using (Font fi = new Font(Glyph.Family, 10.5f))
                TextRenderer.DrawText(g, debt ? Glyph.Up : Glyph.Down, fi, new Rectangle((int)icX, (int)icY, (int)icS, (int)icS), accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            int left = (int)(icX + icS + U.P(14));
            int amtW = U.P(150), arrowW = U.P(26), descW = U.P(110);
            int amtX = r.Right - arrowW - amtW;
            // The description gets its own column only when the row is wider than U.P(560);
            // otherwise descX is -1 and the description moves into the subtitle.
            int descX = r.Width > U.P(560) ? amtX - descW - U.P(16) : -1;
            int textRight = (descX > 0 ? descX : amtX) - U.P(12);
            // The two quantity branches together append " × qty" for any non-empty quantity on a
            // debt row, including "1"; collection rows never show a quantity.
            string mainT = (debt ? "Veresiye" : "Tahsilat") + (refno.Length > 0 ? " · " + refno : "") + (debt && qty.Length > 0 && qty != "1" ? " × " + qty : (debt && qty == "1" ? " × 1" : ""));
            // In the wide layout the subtitle holds only "Reçete " plus the date. In the narrow
            // layout it is the description, then " · Reçete " plus the date when there is one.
            string subT = ((descX > 0 ? "" : desc) + (date.Length > 0 ? (descX > 0 ? "" : " · ") + "Reçete " + date : ""));
            using (Font fm = new Font(U.FontName, 10.5f, FontStyle.Bold),
                         fs = new Font(U.FontName, 8.5f),
                         fa = new Font(U.FontName, 11f, FontStyle.Bold))
            {
                // With a subtitle, the title and subtitle are stacked on two lines; otherwise the
                // title is centred over the full row height.
                if (subT.Length > 0)
                { TextRenderer.DrawText(g, mainT, fm, new Rectangle(left, r.Y + U.P(11), textRight - left, U.P(22)), Theme.Text, One); TextRenderer.DrawText(g, subT, fs, new Rectangle(left, r.Y + U.P(34), textRight - left, U.P(18)), Theme.SubText, One); }
                else TextRenderer.DrawText(g, mainT, fm, new Rectangle(left, r.Y, textRight - left, r.Height), Theme.Text, One);
                if (descX > 0) TextRenderer.DrawText(g, desc, fs, new Rectangle(descX, r.Y, descW, r.Height), Theme.SubText, One);
                // The Unicode minus sign is replaced with an ASCII hyphen before the amount is
                // drawn.
                TextRenderer.DrawText(g, amount.Replace("−", "-"), fa, new Rectangle(amtX, r.Y + U.P(10), amtW, U.P(24)), accent, One | TextFormatFlags.Right);
                TextRenderer.DrawText(g, "Bakiye " + bal, fs, new Rectangle(amtX, r.Y + U.P(35), amtW, U.P(18)), Theme.SubText, One | TextFormatFlags.Right);
            }
            // The chevron fills the rightmost arrowW strip, which is kept free by the layout of
            // amtX above.
            using (Font fchev = new Font(Glyph.Family, 9f))
                TextRenderer.DrawText(g, Glyph.Chevron, fchev, new Rectangle(r.Right - arrowW, r.Y, arrowW, r.Height), Theme.SubText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        };
    }
}
