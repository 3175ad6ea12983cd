using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// Mesaj: hasta kartından WhatsApp mesajı, mesaj şablonları (Ayarlar) ve günlük otomatik gönderim.
partial class MainForm
{
    // CallDialog'un konuları ("diğer" dışında); şablonlar bu anahtarlarla tutulur.
    static readonly string[] MesajKonulari = { "ilaç", "sipariş", "emanet", "borç", "taksit", "söz", "takip" };
    const string SablonYerleri = "{ad} hastanın adı · {eczane} eczanenin adı · {telefon} eczanenin telefonu · {tutar} borç / taksit / söz tutarı · "
        + "{ilac} ilaç (adı yalnızca Ayarlar'da seçiliyse yazılır, yoksa \"ilacınız\") · {iban} IBAN (yazılmazsa borç, taksit ve söz mesajlarının sonuna eklenir)";

    // Otomatik gönderimde seçilen mesaj; gönderilince anahtarı db.autoSent'e yazılır.
    internal sealed class OtoMesaj { public Customer Hasta; public string Konu, Ayrinti, Anahtar; }

    Timer otoTimer, otoAdimTimer;
    List<OtoMesaj> otoSira;      // bugünkü gönderim sürerken kalan mesajlar
    OtoMesaj otoAcilan;          // bağlantısı açıldı, WhatsApp'ın öne gelmesi bekleniyor
    static readonly Random otoRnd = new Random();

    partial void MesajKur()
    {
        var wa = U.Btn("💬 WhatsApp");
        var menu = new ContextMenuStrip();
        foreach (string konu in MesajKonulari)
        {
            menu.Items.Add(konu, null, delegate { if (secili != null) WhatsAppAc(secili, konu, MesajAyrintisi(secili, konu)); });
        }
        wa.Click += delegate { if (secili != null) menu.Show(wa, 0, wa.Height); };
        kartDugmeleri.Controls.Add(wa);
        // Bugün panosunun satırları: konu, satırın neyle ilgili olduğu.
        panoMenu.Items.Add("💬 WhatsApp", null, delegate
        {
            var c = panoSatir == null ? null : db.customers.FirstOrDefault(x => x.id == panoSatir.Name);
            if (c == null) return;
            var r = panoSatir.Tag as Reminder; var p = panoSatir.Tag as Pending;
            string konu = r != null ? "ilaç" : p != null ? (p.kind == "emanet" ? "emanet" : "sipariş")
                : panoSatir.Tag != null ? "takip" : panoSatir.SubItems[1].Text.Contains("aksit") ? "taksit" : "söz";
            WhatsAppAc(c, konu, r != null ? r.drug : p != null ? p.drug : MesajAyrintisi(c, konu));
        });

        // Demoda WhatsApp gönderilmez.
        if (AppInfo.Demo) return;
        otoTimer = new Timer { Interval = 30000 };
        otoTimer.Tick += delegate { OtomatikBak(DateTime.Now); };
        otoTimer.Start();
        otoAdimTimer = new Timer();
        otoAdimTimer.Tick += delegate { otoAdimTimer.Stop(); OtoAdim(); };
        FormClosed += delegate { otoTimer.Stop(); otoAdimTimer.Stop(); };
    }

    partial void MesajAyarlari(SettingsDialog dlg)
    {
        dlg.DoTemplates = () => SablonlariAc(dlg);
    }

    // ---------- mesaj metni ----------

    internal static string VarsayilanSablon(string konu)
    {
        switch (konu)
        {
            case "ilaç": return "Merhaba {ad}, {ilac} bitmek üzere. Hazırlamamızı isterseniz bu mesaja cevap yazabilirsiniz. {eczane} {telefon}";
            case "sipariş": return "Merhaba {ad}, sipariş ettiğiniz {ilac} eczanemize geldi, uygun olduğunuzda alabilirsiniz. {eczane} {telefon}";
            case "emanet": return "Merhaba {ad}, eksik kalan {ilac} eczanemize geldi, uygun olduğunuzda alabilirsiniz. {eczane} {telefon}";
            case "borç": return "Merhaba {ad}, eczanemizdeki hesabınızda {tutar} ödenmemiş borç görünüyor. Uygun olduğunuzda ödemenizi rica ederiz. {eczane} {telefon}";
            case "taksit": return "Merhaba {ad}, {tutar} tutarındaki taksit ödemenizi hatırlatmak isteriz. {eczane} {telefon}";
            case "söz": return "Merhaba {ad}, ödemeyi düşündüğünüz {tutar} için hatırlatmak isteriz. {eczane} {telefon}";
            default: return "Merhaba {ad}, nasılsınız? İlaçlarınızla ilgili bir ihtiyacınız olursa bize yazabilirsiniz. {eczane} {telefon}";
        }
    }

    // Eczanenin yazdığı şablon, yoksa konunun varsayılanı; ayrıntı tutar ya da ilaç adıdır.
    internal string MesajMetni(Customer c, string konu, string ayrinti)
    {
        Settings s = db.settings;
        string sablon;
        if (s.templates == null || !s.templates.TryGetValue(konu, out sablon) || string.IsNullOrWhiteSpace(sablon)) sablon = VarsayilanSablon(konu);
        bool para = konu == "borç" || konu == "taksit" || konu == "söz";
        string metin = sablon.Replace("{ad}", c.name ?? "").Replace("{eczane}", s.pharmacyName ?? "").Replace("{telefon}", s.phone ?? "")
            .Replace("{tutar}", para ? ayrinti ?? "" : "")
            .Replace("{ilac}", !para && s.msgDrugNames && !string.IsNullOrWhiteSpace(ayrinti) ? ayrinti.Trim() : "ilacınız");
        return Iban.Ekle(metin.Trim(), konu, sablon, s.iban, s.ibanAd);
    }

    // Kartın WhatsApp menüsünde konunun ayrıntısı: ilaç adı ya da tutar.
    string MesajAyrintisi(Customer c, string konu)
    {
        switch (konu)
        {
            case "ilaç":
                var r = db.reminders.Where(x => x.customerId == c.id).OrderBy(Rem.Next).FirstOrDefault();
                return r != null ? r.drug : null;
            case "sipariş":
            case "emanet":
                var p = db.pending.FirstOrDefault(x => x.customerId == c.id && string.IsNullOrEmpty(x.done) && (x.kind == "emanet") == (konu == "emanet"));
                return p != null ? p.drug : null;
            case "borç":
                return U.Money(Math.Max(0, Bakiye(c.id)));
            case "taksit":
                var t = db.plans.Where(x => x.customerId == c.id).SelectMany(TaksitKalanlari).Where(x => x.Value > 0).OrderBy(x => x.Key.due).FirstOrDefault();
                return t.Key != null ? U.Money(t.Value) : null;
            case "söz":
                var soz = Sozler.Aktif(db, c.id, DateTime.Today);
                return soz != null ? U.Money(Sozler.Kalan(db, soz)) : null;
        }
        return null;
    }

    // Mesaj hastaya, kartında "yakınına gitsin" seçiliyse yakınına gider.
    static string WaTelefon(Customer c)
    {
        return U.WaPhone(c.waToRel == true ? c.relPhone : c.phone);
    }

    // ---------- karttan / Bugün panosundan ----------

    // wa.me bağlantısı açılır; arama geçmişine CallDialog kaydı gibi "Mesaj gönderildi" yazılır.
    internal void WhatsAppAc(Customer c, string konu, string ayrinti)
    {
        if (!YazmaIzni()) return;
        string tel = WaTelefon(c);
        if (tel == null)
        {
            MessageBox.Show(this, "\"" + c.name + "\" için WhatsApp'a uygun bir cep telefonu yok" + (c.waToRel == true ? " (mesajlar yakınına gidiyor)" : "")
                + ".\n\nKartı düzenleyip telefonu 05XX XXX XX XX biçiminde yazın.", "WhatsApp", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try { Process.Start("https://wa.me/" + tel + "?text=" + Uri.EscapeDataString(MesajMetni(c, konu, ayrinti))); }
        catch (Exception ex)
        {
            Log.Error("WhatsApp mesajı", ex);
            MessageBox.Show(this, "WhatsApp açılamadı: " + ex.Message, "WhatsApp", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        AramaEkle(c, konu, "Mesaj gönderildi", "WhatsApp");
    }

    // ---------- şablonlar (Ayarlar → WhatsApp ve mesaj) ----------

    void SablonlariAc(IWin32Window owner)
    {
        var yazilan = new Dictionary<string, string>(db.settings.templates ?? new Dictionary<string, string>());
        using (var f = new Form
        {
            Text = "Mesaj şablonları", StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false,
            MinimizeBox = false, Size = new Size(U.P(720), U.P(420)), Font = new Font(U.FontName, U.FontSize),
        })
        {
            var liste = new ListBox { Dock = DockStyle.Left, Width = U.P(130), IntegralHeight = false };
            liste.Items.AddRange(MesajKonulari);
            var metin = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font(U.FontName, 11f) };
            var yerler = new Label { Dock = DockStyle.Bottom, Height = U.P(64), Text = "Yer tutucular: " + SablonYerleri, Padding = new Padding(U.P(8), U.P(4), U.P(8), 0) };
            var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(U.P(8)) };
            var kaydet = U.Btn("Kaydet", U.Accent);
            var vazgec = U.Btn("Vazgeç"); vazgec.DialogResult = DialogResult.Cancel;
            var varsayilan = U.Btn("Varsayılana dön");
            alt.Controls.Add(kaydet); alt.Controls.Add(vazgec); alt.Controls.Add(varsayilan);
            f.Controls.Add(metin); f.Controls.Add(liste); f.Controls.Add(yerler); f.Controls.Add(alt);
            f.CancelButton = vazgec;
            string acik = null;
            liste.SelectedIndexChanged += delegate
            {
                if (acik != null) yazilan[acik] = metin.Text;
                acik = liste.SelectedItem as string;
                string s;
                metin.Text = acik != null && yazilan.TryGetValue(acik, out s) && !string.IsNullOrWhiteSpace(s) ? s : VarsayilanSablon(acik);
            };
            varsayilan.Click += delegate { if (acik != null) metin.Text = VarsayilanSablon(acik); };
            kaydet.Click += delegate
            {
                if (!YazmaIzni()) return;
                if (acik != null) yazilan[acik] = metin.Text;
                SablonlariKaydet(yazilan);
                f.DialogResult = DialogResult.OK;
            };
            liste.SelectedIndex = 0;
            Theme.Apply(f);
            f.ShowDialog(owner);
        }
    }

    // Boş ya da varsayılanla aynı şablon yazılmamış sayılır.
    internal void SablonlariKaydet(Dictionary<string, string> yeni)
    {
        var t = new Dictionary<string, string>();
        foreach (var kv in yeni)
            if (!string.IsNullOrWhiteSpace(kv.Value) && kv.Value.Trim() != VarsayilanSablon(kv.Key)) t[kv.Key] = kv.Value.Trim();
        db.settings.templates = t.Count > 0 ? t : null;
        Denetim("Mesaj şablonları değiştirildi", string.Join(", ", t.Keys));
        Kaydet();
    }

    // ---------- otomatik gönderim ----------

    // Günün mesajları: izinli hastalardan günü gelen ilaç (alımdan alıma bir kez), taksit (gününde ve 3 gün
    // geçince, taksit başına en çok iki), vadesi geçen borç (hasta başına haftada en çok bir; söz varken hiç).
    // Öbür bilgisayarın da gönderdikleri db.autoSent'te; günde en fazla autoWaMax mesaj.
    internal List<OtoMesaj> OtomatikSecim(DateTime bugun)
    {
        Settings s = db.settings;
        var gonderilen = new HashSet<string>(db.autoSent);
        var l = new List<OtoMesaj>();
        Func<Customer, bool> uygun = c => c != null && c.waConsent == true && WaTelefon(c) != null;
        using (TxDizin.Kapsam(db))
        {
            foreach (Reminder r in db.reminders.Where(r => Rem.DrugDue(r, s)).OrderBy(Rem.Next))
            {
                var c = db.customers.FirstOrDefault(x => x.id == r.customerId);
                string k = "ilaç|" + r.id + "|" + r.lastDate;
                if (uygun(c) && !gonderilen.Contains(k)) l.Add(new OtoMesaj { Hasta = c, Konu = "ilaç", Ayrinti = r.drug, Anahtar = k });
            }
            if (s.autoWaTaksit)
                foreach (Plan p in db.plans)
                {
                    var c = db.customers.FirstOrDefault(x => x.id == p.customerId);
                    if (!uygun(c)) continue;
                    // Program o gün açılmadıysa birkaç gün içinde yine gönderilir; bir planın bir günde tek mesajı.
                    foreach (var kv in TaksitKalanlari(p).Where(x => x.Value > 0).OrderByDescending(x => x.Key.due))
                    {
                        int gec = (int)(bugun.Date - U.ToDate(kv.Key.due)).TotalDays;
                        if (gec < 0 || gec >= 7) continue;
                        string k = "taksit|" + p.id + "|" + kv.Key.due + "|" + (gec < 3 ? "0" : "3");
                        if (gonderilen.Contains(k)) continue;
                        l.Add(new OtoMesaj { Hasta = c, Konu = "taksit", Ayrinti = U.Money(kv.Value), Anahtar = k });
                        break;
                    }
                }
            if (s.autoWaDebt)
                foreach (Customer c in db.customers.Where(uygun))
                {
                    var acik = AcikBorclar(c.id);
                    if (acik.Count == 0 || (bugun.Date - U.ToDate(acik[0].Key.date)).TotalDays <= s.overdueDays || Sozler.Bekliyor(db, c.id, bugun)) continue;
                    string on = "borç|" + c.id + "|";
                    if (db.autoSent.Any(k => k.StartsWith(on) && (bugun.Date - U.ToDate(k.Substring(on.Length))).TotalDays < 7)) continue;
                    l.Add(new OtoMesaj { Hasta = c, Konu = "borç", Ayrinti = U.Money(Bakiye(c.id)), Anahtar = on + bugun.ToString("yyyy-MM-dd") });
                }
        }
        return l.Take(s.autoWaMax ?? 15).ToList();
    }

    // Otomatik gönderimi açık bilgisayarda (2. bilgisayarda değil) günde bir kez, başlama saatinden sonra
    // bilgisayar waIdleSec boşta kalınca günün mesajları seçilir; autoWaLastRun günü kaydeder.
    internal void OtomatikBak(DateTime simdi)
    {
        Settings s = db.settings;
        if (!Local.AutoWa || !s.autoWa || bagIstemci != null || otoSira != null || Lic.ReadOnly) return;
        string gun = simdi.ToString("yyyy-MM-dd");
        TimeSpan saat;
        if (s.autoWaLastRun == gun || !TimeSpan.TryParse(s.autoWaTime ?? "10:00", out saat) || simdi.TimeOfDay < saat) return;
        if (BostaMs() / 1000 < (s.waIdleSec ?? 15)) return;
        otoSira = OtomatikSecim(simdi);
        s.autoWaLastRun = gun;
        Log.Info("Otomatik WhatsApp: bugün " + otoSira.Count + " mesaj seçildi");
        Kaydet();
        OtoAdim();
    }

    // Sıradaki mesaj: whatsapp:// bağlantısı açılır, birkaç saniye sonra öndeki pencere WhatsApp ise Enter
    // ile gönderilir; değilse bugünkü gönderim durur. Mesajlar arası waGapMin–waGapMax saniye.
    void OtoAdim()
    {
        if (otoSira == null) return;
        Settings s = db.settings;
        if (otoAcilan != null)
        {
            var m = otoAcilan;
            otoAcilan = null;
            if (!WaMasaustu.Onde())
            {
                Log.Info("Otomatik WhatsApp: öndeki pencere WhatsApp değil (WhatsApp Masaüstü açık mı?); bugünkü " + (otoSira.Count + 1) + " mesaj gönderilmedi");
                otoSira = null;
                return;
            }
            SendKeys.SendWait("{ENTER}");
            db.autoSent.Add(m.Anahtar);
            AramaEkle(m.Hasta, m.Konu, "Mesaj gönderildi", "Otomatik WhatsApp");
            int en = s.waGapMin ?? 20;
            OtoSonra(otoRnd.Next(en, Math.Max(en, s.waGapMax ?? 40) + 1));
            return;
        }
        if (otoSira.Count == 0) { otoSira = null; Log.Info("Otomatik WhatsApp: bugünkü gönderim bitti"); return; }
        if (BostaMs() / 1000 < (s.waIdleSec ?? 15)) { OtoSonra(5); return; }
        var n = otoSira[0];
        otoSira.RemoveAt(0);
        // Bu arada öbür bilgisayar göndermiş olabilir (eşitleme).
        if (db.autoSent.Contains(n.Anahtar)) { OtoSonra(1); return; }
        try { Process.Start("whatsapp://send?phone=" + WaTelefon(n.Hasta) + "&text=" + Uri.EscapeDataString(MesajMetni(n.Hasta, n.Konu, n.Ayrinti))); }
        // Açılamadıysa da aşağıda öndeki pencereye bakılır: WhatsApp değilse gönderim orada durur.
        catch (Exception ex) { Log.Error("Otomatik WhatsApp: bağlantı açılamadı", ex); }
        otoAcilan = n;
        OtoSonra(5);
    }

    void OtoSonra(int sn)
    {
        otoAdimTimer.Interval = sn * 1000;
        otoAdimTimer.Start();
    }

    // WhatsApp Masaüstü öndeki pencere mi?
    static class WaMasaustu
    {
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();

        public static bool Onde()
        {
            IntPtr w = GetForegroundWindow();
            int pid;
            if (w == IntPtr.Zero) return false;
            GetWindowThreadProcessId(w, out pid);
            if (pid == 0) return false;
            try { string ad = Process.GetProcessById(pid).ProcessName.ToLowerInvariant(); return ad == "whatsapp" || ad == "whatsapp.root"; }
            catch { return false; }
        }
    }
}
