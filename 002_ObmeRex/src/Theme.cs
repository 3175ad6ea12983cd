using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Renk teması. Seçilen tema bu bilgisayara özel küçük bir dosyada (Sistem\tema.txt) tutulur;
/// Init açılışta bir kez okur, değişiklik program yeniden açılınca görünür.
/// </summary>
static class Theme
{
    public class Palette
    {
        public string Key, Name;
        public Color Bg, Card, Accent, Text, Sub;
        public Palette(string key, string name, Color bg, Color card, Color accent, Color text, Color sub)
        { Key = key; Name = name; Bg = bg; Card = card; Accent = accent; Text = text; Sub = sub; }
    }

    const string Varsayilan = "kurumsal";   // 9.0'dan beri varsayılan: Kurumsal Gri

    static readonly Palette[] all =
    {
        new Palette("kurumsal", "Kurumsal Gri", Color.FromArgb(240, 242, 245), Color.White, Color.FromArgb(22, 128, 104),
            Color.FromArgb(32, 36, 42), Color.FromArgb(100, 108, 120)),
        new Palette("lacivert", "Lacivert (ObmeRex)", Color.FromArgb(236, 241, 248), Color.White, Color.FromArgb(28, 78, 160),
            Color.FromArgb(20, 32, 56), Color.FromArgb(92, 104, 128)),
        // Aurora: koyu zemin, nane → indigo vurgular (Avatar ve BalanceSpark naneyi kendileri kullanır)
        new Palette("aurora", "Aurora", Color.FromArgb(11, 15, 25), Color.FromArgb(20, 26, 40), Color.FromArgb(88, 101, 242),
            Color.FromArgb(230, 234, 242), Color.FromArgb(140, 150, 172)),
    };

    static Palette cur;

    public static IEnumerable<Palette> Palettes { get { return all; } }
    public static Palette Current { get { Init(); return cur; } }

    static string File_ { get { return AppFiles.Get("tema.txt"); } }

    /// <summary>Kayıtlı temayı yükler. Yalnız ilk çağrı okur; sonrakiler bir şey yapmaz.</summary>
    public static void Init()
    {
        if (cur != null) return;
        string key = null;
        try { if (File.Exists(File_)) key = File.ReadAllText(File_).Trim(); } catch { }
        Use(all.FirstOrDefault(p => p.Key == key) ?? all.First(p => p.Key == Varsayilan));
    }

    /// <summary>Seçilen temayı kaydeder; geçerli tema yeniden açılışa kadar değişmez.</summary>
    public static void SaveTheme(string key)
    {
        try { File.WriteAllText(File_, key ?? ""); } catch (Exception ex) { Log.Error("Tema kaydı", ex); }
    }

    static void Use(Palette p)
    {
        cur = p;
        Dark = p.Bg.GetBrightness() < .5f;
        Aurora = p.Key == "aurora";
        Bg = p.Bg; Card = p.Card; Text = p.Text; SubText = p.Sub;
        Field = Dark ? Mix(p.Card, Color.White, .05f) : p.Card;
        Stroke = Mix(p.Card, p.Text, Dark ? .24f : .20f);
        StrokeSoft = Mix(p.Card, p.Text, Dark ? .12f : .10f);
        Hover = Mix(p.Card, p.Accent, Dark ? .12f : .06f);
        Sel = Mix(p.Card, p.Accent, Dark ? .26f : .14f);
        // Sol ray her temada koyu; açık temada yazı renginden, koyuda zeminden koyulaştırılır.
        Rail = Dark ? Mix(p.Bg, Color.Black, .30f) : Mix(p.Text, p.Accent, .15f);
        RailSel = Mix(p.Accent, Color.White, .08f);
        U.Accent = p.Accent;
        if (Dark)
        {
            // Koyu zeminde okunaklı kırmızı / yeşil ve satır zeminleri
            U.Red = Color.FromArgb(240, 104, 104);
            U.Green = Color.FromArgb(92, 204, 142);
            U.RedBg = Mix(p.Card, U.Red, .22f);
            U.GreenBg = Mix(p.Card, U.Green, .20f);
            U.OverdueBg = Mix(p.Card, Color.FromArgb(232, 150, 30), .24f);
        }
    }

    public static Color Text { get; private set; }
    public static Color SubText { get; private set; }
    public static Color Bg { get; private set; }
    public static Color Card { get; private set; }
    public static Color Field { get; private set; }
    public static Color Stroke { get; private set; }
    public static Color StrokeSoft { get; private set; }
    public static Color Hover { get; private set; }
    public static Color Sel { get; private set; }
    public static Color Rail { get; private set; }
    public static Color RailSel { get; private set; }
    public static bool Dark { get; private set; }
    public static bool Aurora { get; private set; }

    /// <summary>TextBox → soluk ipucu metni (tema kendisi çizer).</summary>
    public static readonly Dictionary<Control, string> Cues = new Dictionary<Control, string>();
    /// <summary>Button → metnin soluna çizilecek Segoe MDL2 simgesi.</summary>
    public static readonly Dictionary<Control, string> BtnGlyph = new Dictionary<Control, string>();

    /// <summary>Kanal kanal doğrusal karışım: t = 0 → a, t = 1 → b.</summary>
    public static Color Mix(Color a, Color b, float t)
    {
        Func<int, int, int> m = (x, y) => Math.Max(0, Math.Min(255, (int)Math.Round(x + (y - x) * t)));
        return Color.FromArgb(m(a.A, b.A), m(a.R, b.R), m(a.G, b.G), m(a.B, b.B));
    }

    /// <summary>Köşe yarıçapı radius olan yuvarlak dikdörtgen (yarıçap kısa kenarın yarısıyla sınırlı).</summary>
    public static GraphicsPath Round(RectangleF r, float radius)
    {
        var gp = new GraphicsPath();
        float d = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
        if (d <= 0) { gp.AddRectangle(r); return gp; }
        gp.AddArc(r.X, r.Y, d, d, 180, 90);
        gp.AddArc(r.Right - d, r.Y, d, d, 270, 90);
        gp.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
        gp.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
        gp.CloseFigure();
        return gp;
    }

    /// <summary>Denetimin bölgesini yuvarlak köşeli keser; boyut değişince yeniler.</summary>
    public static void Rounded(Control c, int radius)
    {
        Action kes = () =>
        {
            if (c.Width <= 0 || c.Height <= 0) return;
            using (var gp = Round(new RectangleF(0, 0, c.Width, c.Height), U.P(radius)))
            {
                var eski = c.Region;
                c.Region = new Region(gp);
                if (eski != null) eski.Dispose();
            }
        };
        c.Resize += delegate { kes(); };
        kes();
    }

    /// <summary>Özel çizilen denetimin arkasını ebeveynin zemin rengiyle boyar (yuvarlak köşeler uysun).</summary>
    public static void PaintBack(Control c, Graphics g)
    {
        Color back = Bg;
        for (Control p = c.Parent; p != null; p = p.Parent)
            if (p.BackColor.A == 255) { back = p.BackColor; break; }
        g.Clear(back);
    }

    /// <summary>Koyu kaydırma çubukları Windows'un uxtheme'iyle olur; burada karşılığı yok, liste olduğu gibi kalır.</summary>
    public static void DarkScroll(Control c) { }

    // ------------------------------------------------------------------
    // Apply: form ve içindekiler; sonradan eklenenler de (ControlAdded).
    // Yalnız varsayılan (sistem / gri / beyaz) renkler değişir; elle verilmiş renkler kalır,
    // böylece tekrar çağırmak zararsızdır.
    // ------------------------------------------------------------------
    static readonly HashSet<Control> bagli = new HashSet<Control>();

    public static void Apply(Control root)
    {
        Init();
        Boya(root);
    }

    static void Boya(Control c)
    {
        Renk(c);
        if (bagli.Add(c))
        {
            c.ControlAdded += (s, e) => Boya(e.Control);
            c.Disposed += delegate { bagli.Remove(c); };
            string gl;
            if (c is Button && BtnGlyph.TryGetValue(c, out gl)) Simge((Button)c);
            if (c is TextBox) new Ipucu((TextBox)c);   // Cues sonradan da doldurulabilir (U.Cue)
        }
        foreach (Control k in c.Controls) Boya(k);
    }

    // Sistem rengi ya da beyaz: tema zemini alır
    static bool BosZemin(Color c) { return c.IsSystemColor || c.ToArgb() == Color.White.ToArgb(); }
    // Sistem yazı rengi ya da gri tonu (beyaz hariç): tema yazısı alır
    static bool BosYazi(Color c) { return c.IsSystemColor || (c.R == c.G && c.G == c.B && c.R < 200); }

    static void Renk(Control c)
    {
        if (c is Form) { c.BackColor = Bg; c.ForeColor = Text; return; }
        if (BosYazi(c.ForeColor))
            c.ForeColor = c.ForeColor.IsSystemColor || c.ForeColor.R < 100 ? Text : SubText;

        var b = c as Button;
        if (b != null)
        {
            // Düz (vurgusuz) düğmeler temanın kartı gibi; renk verilmiş düğmeler (U.Accent) kalır.
            if (b.FlatStyle != FlatStyle.Flat && (b.UseVisualStyleBackColor || BosZemin(b.BackColor)))
            {
                b.FlatStyle = FlatStyle.Flat;
                b.UseVisualStyleBackColor = false;
                b.BackColor = Dark ? Mix(Card, Color.White, .06f) : Card;
                b.ForeColor = Text;
                b.FlatAppearance.BorderColor = Stroke;
                b.FlatAppearance.MouseOverBackColor = Hover;
            }
            return;
        }
        if (c is TextBoxBase || c is ListBox || c is ComboBox || c is UpDownBase || c is ListView || c is TreeView)
        {
            if (BosZemin(c.BackColor)) c.BackColor = Dark ? Field : Card;
            if (c.ForeColor != Text && BosYazi(c.ForeColor)) c.ForeColor = Text;
            var cb = c as ComboBox;
            if (cb != null && Dark) cb.FlatStyle = FlatStyle.Flat;   // koyu temada beyaz kenar kalmasın
            return;
        }
        var dt = c as DateTimePicker;
        if (dt != null)
        {
            if (Dark)
            {
                dt.CalendarMonthBackground = Field; dt.CalendarForeColor = Text;
                dt.CalendarTitleBackColor = U.Accent; dt.CalendarTitleForeColor = Color.White;
                dt.CalendarTrailingForeColor = SubText;
            }
            return;
        }
        var ll = c as LinkLabel;
        if (ll != null && ll.LinkColor.ToArgb() == Color.FromArgb(0, 0, 255).ToArgb())
            ll.LinkColor = Dark ? Mix(U.Accent, Color.White, .35f) : U.Accent;
        var ts = c as ToolStrip;
        if (ts != null)
        {
            if (BosZemin(ts.BackColor)) ts.BackColor = Bg;
            foreach (ToolStripItem it in ts.Items) if (BosYazi(it.ForeColor)) it.ForeColor = Text;
            return;
        }
        // Paneller, etiketler, onay kutuları: sistem grisi → zemin, beyaz → kart.
        // Rengi miras alan (ayarlanmamış) denetim ebeveyninin rengini zaten gösterir.
        if (c.BackColor.A == 255 && BosZemin(c.BackColor) && (c.Parent == null || c.BackColor != c.Parent.BackColor))
            c.BackColor = c.BackColor.ToArgb() == Color.White.ToArgb() || c.BackColor == SystemColors.Window ? Card : Bg;
    }

    // BtnGlyph: simge metnin soluna çizilir, metin biraz sağa kayar.
    static void Simge(Button b)
    {
        b.Padding = new Padding(b.Padding.Left + U.P(20), b.Padding.Top, b.Padding.Right, b.Padding.Bottom);
        b.Paint += (s, e) =>
        {
            string gl;
            if (!BtnGlyph.TryGetValue(b, out gl)) return;
            using (var f = new Font(Glyph.Family, 11f))
                TextRenderer.DrawText(e.Graphics, gl, f, new Rectangle(U.P(10), 0, U.P(22), b.Height),
                    b.Enabled ? b.ForeColor : SubText, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        };
        b.Invalidate();
    }

    // Cues: boş metin kutusuna soluk ipucu yazısı. Kutu kendi çizdiği için WM_PAINT'ten sonra üstüne yazılır.
    sealed class Ipucu : NativeWindow
    {
        readonly TextBox t;
        public Ipucu(TextBox t)
        {
            this.t = t;
            t.HandleCreated += delegate { AssignHandle(t.Handle); };
            t.HandleDestroyed += delegate { ReleaseHandle(); };
            t.TextChanged += delegate { t.Invalidate(); };
            t.GotFocus += delegate { t.Invalidate(); };
            t.LostFocus += delegate { t.Invalidate(); };
            if (t.IsHandleCreated) AssignHandle(t.Handle);
        }
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            string cue;
            if (m.Msg != 0x000F || t.TextLength > 0 || !Cues.TryGetValue(t, out cue)) return;   // WM_PAINT
            using (var g = t.CreateGraphics())
                TextRenderer.DrawText(g, cue, t.Font, new Rectangle(1, 1, t.ClientSize.Width - 2, Math.Max(t.ClientSize.Height - 1, t.Font.Height)),
                    Mix(t.BackColor, t.ForeColor, .45f), t.BackColor,
                    TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }
    }
}
