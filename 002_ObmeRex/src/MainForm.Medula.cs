using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// Medula okuma: arka planda açık Medula sayfası okunur; hastası bulunur, raporlu ilaçları hatırlatma olur
// (her tur bir AutoLog, kartta "geri al"), hasta kartı ve uyarı notu köşede açılır. Kartta "Medula'dan al".
partial class MainForm
{
    Timer medulaTimer, nabizTimer;
    bool medulaOkunuyor, medulaYetkiUyarildi, medulaBildirildi;
    DateTime medulaSon, medulaTaniZamani;
    string medulaImza, medulaSonHata;
    Button medulaGeriAl;
    // Açık pencereler: yeni hasta gelince eskisi kapanır (testler de bakar).
    internal InfoCard medulaKart;
    internal AlertPopup medulaUyari;
    internal KisiSorForm medulaSoru;

    partial void MedulaKur()
    {
        var al = U.Btn("⬇ Medula'dan al");
        al.Click += delegate { MedulaAl(); };
        medulaGeriAl = U.Btn("↩ Medula kaydını geri al");
        medulaGeriAl.Visible = false;
        medulaGeriAl.Click += delegate
        {
            var l = medulaGeriAl.Tag as AutoLog;
            if (l == null || MessageBox.Show(this, "Medula'dan " + l.time + " kaydı geri alınsın mı?\n\n" + (l.addedIds ?? new List<string>()).Count + " yeni ilaç silinir, "
                    + (l.before ?? new List<Reminder>()).Count + " güncellenen ilaç eski haline döner." + (l.customerCreated ? "\n\nO kayıtla açılan hasta kartı da silinir." : ""),
                    "Geri al", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            MedulaGeriAl(l);
        };
        kartDugmeleri.Controls.Add(al);
        kartDugmeleri.Controls.Add(medulaGeriAl);

        // Pencere donmalarını ölçen nabız; okuma turları Yavas.Run ile ölçülür.
        var saat = Stopwatch.StartNew();
        nabizTimer = new Timer { Interval = Yavas.BeatMs };
        nabizTimer.Tick += delegate { Yavas.Beat(saat.ElapsedMilliseconds); };
        nabizTimer.Start();
        medulaTimer = new Timer { Interval = 2000 };
        medulaTimer.Tick += delegate { MedulaTur(); };
        medulaTimer.Start();
        ReceteKur();
        Log.Info("Medula okuma başladı" + (Local.Medula ? "" : " (bu bilgisayarda kapalı)"));
    }

    [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref SonGirdi l);
    [DllImport("user32.dll")] static extern int GetWindowThreadProcessId(IntPtr h, out int pid);
    struct SonGirdi { public uint cbSize; public uint dwTime; }

    // Kullanıcının boşta geçirdiği süre (ms); okunamazsa 0 (başında sayılır).
    static uint BostaMs()
    {
        try
        {
            var l = new SonGirdi { cbSize = 8 };
            return GetLastInputInfo(ref l) ? unchecked((uint)Environment.TickCount - l.dwTime) : 0;
        }
        catch { return 0; }
    }

    // Bir okuma turu: okuma arka planda, sonucu pencerenin iş parçacığında işlenir.
    void MedulaTur()
    {
        if (!Local.Medula || medulaOkunuyor || Dinlen.Atla(BostaMs(), medulaSon, DateTime.Now)) return;
        medulaOkunuyor = true;
        // Okunamayınca nedenine (yönetici yetkisi, bildirilecek sayfa) en çok 5 dakikada bir bakılır.
        bool tani = (DateTime.Now - medulaTaniZamani).TotalMinutes >= 5;
        System.Threading.ThreadPool.QueueUserWorkItem(delegate
        {
            Medula.Page pg = null; string err = null; List<string> yetki = null;
            try
            {
                Yavas.Run("Medula okuma", () => { pg = Medula.Read(out err, 3000); });
                // Okunan ilaç listesi tarihine göre renklendirilir (Chrome tabanlı pencerelerde yapılamaz).
                if (pg != null && !db.settings.medulaColorOff) Yavas.Run("Medula renklendirme", () => Medula.Colorize(DateTime.Today, 3000));
                if (pg == null && tani)
                {
                    if (!medulaYetkiUyarildi) yetki = Elevation.BlockedNames(Elevation.Self, Elevation.MedulaHosts(), Elevation.IsHigher);
                    if (!medulaBildirildi) MedulaSorunBildir(err);
                }
            }
            catch (Exception ex) { Log.Error("Medula okuma", ex); }
            try { BeginInvoke((Action)(() => MedulaOkundu(pg, err, yetki))); }
            catch { medulaOkunuyor = false; }
        });
    }

    void MedulaOkundu(Medula.Page pg, string err, List<string> yetki)
    {
        medulaOkunuyor = false;
        medulaSon = DateTime.Now;
        if (pg == null && (DateTime.Now - medulaTaniZamani).TotalMinutes >= 5) medulaTaniZamani = DateTime.Now;
        string simdi = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        bool gun = false;
        if (pg != null || err != null && !err.StartsWith("Medula penceresi bulunamadı"))
        {
            // Sağlık damgaları günde bir yazılır: açık görüldü / okundu.
            if ((db.settings.hMedulaSeen ?? "").Split(' ')[0] != U.Today()) { db.settings.hMedulaSeen = simdi; gun = true; }
            if (pg != null && (db.settings.hMedulaOk ?? "").Split(' ')[0] != U.Today()) { db.settings.hMedulaOk = simdi; gun = true; }
        }
        if (gun) Kaydet();
        if (pg != null) { medulaSonHata = null; MedulaSayfa(pg); return; }
        if (err != medulaSonHata) { medulaSonHata = err; Log.Info("Medula okunamadı: " + (err ?? "").Replace("\n", " ")); }
        if (yetki != null && yetki.Count > 0 && !medulaYetkiUyarildi) MedulaYetkiUyar(yetki);
    }

    // Okunamayan sayfa bildirmeye değerse ekibe gider (oturumda bir kez): gömülü Internet Explorer belgeleri
    // Medula.Probe ile, Chrome tabanlı pencere Krom ile. Yalnız sayfanın yapısı gider, hasta bilgisi yok.
    void MedulaSorunBildir(string err)
    {
        foreach (string[] p in Medula.Probe(3000))
            if (Hesap.SendReadingIssue(p[0], p[1], p[2], p[3])) medulaBildirildi = true;
        IntPtr w = Krom.Target();
        if (w == IntPtr.Zero || !Krom.Reportable(w)) return;
        string ad = "?";
        int pid; GetWindowThreadProcessId(w, out pid);
        try { ad = Process.GetProcessById(pid).ProcessName; } catch { }
        if (Hesap.SendReadingIssue(ad, "krom", (err ?? "").Split('\n')[0], Krom.Describe(w))) medulaBildirildi = true;
    }

    // Medula'yı barındıran program yönetici olarak çalışıyorsa bir kez uyarılır, yönetici olarak açmak önerilir.
    void MedulaYetkiUyar(List<string> adlar)
    {
        medulaYetkiUyarildi = true;
        Log.Info("Medula okunamıyor, yönetici olarak çalışan: " + string.Join(", ", adlar));
        if (MessageBox.Show(this, Elevation.Message(adlar) + "\n\nObmeRex şimdi yönetici olarak yeniden açılsın mı?", "Medula okunamıyor",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        Store.Bekle();
        if (Elevation.RestartElevated("/restart")) { cikis = true; Close(); }
    }

    // ---------- okunan sayfa ----------

    // Okunan sayfa: aynı sayfa ikinci kez işlenmez; hasta kesinse kullanılır, belirsizse bir kez sorulur,
    // kayıtlı değilse (kaydedilecek ilaç varken) yeni hasta açılır.
    internal void MedulaSayfa(Medula.Page pg)
    {
        if (pg == null || pg.Name.Length == 0 && pg.Tc.Length == 0) return;
        string imza = Medula.Signature(pg);
        if (imza == medulaImza) return;
        medulaImza = imza;
        var es = Kisi.Esle(db.customers, pg.Name, pg.Tc, Kisi.Dogum(pg), "");
        if (es.Kesin != null) { MedulaHasta(pg, es.Kesin); return; }
        if (es.Aday.Count == 0) { MedulaHasta(pg, null); return; }
        var adaylar = es.Aday.ToList();
        if (medulaSoru != null && !medulaSoru.IsDisposed) medulaSoru.Close();
        var f = new KisiSorForm(U.TitleName(pg.Name), Kisi.Bilgi(pg), adaylar.Select(c => Kisi.Etiket(c, Bakiye(c.id))).ToArray());
        medulaSoru = f;
        f.FormClosed += delegate
        {
            if (medulaSoru == f) medulaSoru = null;
            if (f.Secim >= 0) MedulaHasta(pg, adaylar[f.Secim]);
            else if (f.Secim == -1) MedulaHasta(pg, null);
        };
        Kose(f, "sağ alt");
        f.Show();
    }

    // Hasta belli: sayfanın eklediği bilgiler, raporlu ilaçlar (otomatik kayıt açıksa), kart ve uyarı.
    // c null ise yeni hasta, yalnız kaydedilecek ilaç varsa açılır.
    void MedulaHasta(Medula.Page pg, Customer c)
    {
        // Salt okunur lisansta yazılmaz; kart ve uyarı yine açılır.
        if (!Lic.ReadOnly)
        {
            var satirlar = db.settings.medulaAutoOff ? new List<Medula.Row>() : Medula.Kaydedilecek(pg.Rows);
            if (c != null || satirlar.Count > 0) c = HatirlatmaYaz(pg, c, U.TitleName(pg.Name), satirlar, "Medula");
        }
        if (c == null) return;
        if (Local.Card && !db.settings.cardOff) MedulaKartAc(c);
        if (!string.IsNullOrWhiteSpace(c.alert) && !db.settings.alertPopupOff)
        {
            if (medulaUyari != null && !medulaUyari.IsDisposed) medulaUyari.Close();
            var u = new AlertPopup(c.name, c.alert);
            medulaUyari = u;
            string id = c.id;
            u.OpenPatient += delegate { HastaAc(id); };
            u.FormClosed += delegate { if (medulaUyari == u) medulaUyari = null; };
            var wa = Screen.PrimaryScreen.WorkingArea;
            u.Location = new Point(wa.Left + (wa.Width - u.Width) / 2, wa.Top + U.P(12));
            u.TopMost = true;
            u.Show();
        }
    }

    // Sayfadaki satırlar hastanın hatırlatmaları olur ya da var olanı günceller; yapılan iş bir AutoLog'dur.
    // c null ise yeniAd ile yeni hasta açılır. Hastayı döndürür.
    Customer HatirlatmaYaz(Medula.Page pg, Customer c, string yeniAd, List<Medula.Row> satirlar, string kaynak)
    {
        string simdi = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        bool yeni = c == null;
        if (yeni)
        {
            c = new Customer { id = U.NewId(), name = yeniAd, created = simdi };
            db.customers.Add(c);
        }
        Kisi.Isle(c, pg);
        var log = new AutoLog { id = U.NewId(), time = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), source = kaynak, customerId = c.id, customerName = c.name,
            customerCreated = yeni, addedIds = new List<string>(), before = new List<Reminder>() };
        foreach (Medula.Row s in satirlar)
        {
            string son = Medula.LastDate(s).ToString("yyyy-MM-dd");
            int aralik = Medula.Interval(s);
            string not = s.Report.Length > 0 ? "Rapor: " + s.Report : "Medula";
            var r = db.reminders.FirstOrDefault(x => x.customerId == c.id && U.DrugMatch(x.drug, s.Drug));
            if (r == null)
            {
                r = new Reminder { id = U.NewId(), customerId = c.id, drug = s.Drug, intervalDays = aralik, lastDate = son, raporlu = s.Report.Length > 0 ? true : (bool?)null,
                    history = new List<string>(), qty = s.Qty > 0 ? s.Qty : (int?)null, note = not, created = simdi };
                db.reminders.Add(r);
                log.addedIds.Add(r.id);
                continue;
            }
            bool ileri = string.CompareOrdinal(son, r.lastDate ?? "") > 0;
            bool degisir = ileri || son != r.lastDate && !(r.history ?? new List<string>()).Contains(son) || r.intervalDays != aralik
                || s.Report.Length > 0 && (r.note != not || r.raporlu != true);
            if (!degisir) continue;
            log.before.Add(new Reminder { id = r.id, customerId = r.customerId, drug = r.drug, intervalDays = r.intervalDays, lastDate = r.lastDate, reportEnd = r.reportEnd,
                raporlu = r.raporlu, history = r.history == null ? null : new List<string>(r.history), qty = r.qty, note = r.note, created = r.created });
            if (ileri) { string once = r.lastDate; r.lastDate = son; Rem.AddHistory(r, once); }
            else Rem.AddHistory(r, son);
            r.intervalDays = aralik;
            if (s.Report.Length > 0) { r.raporlu = true; r.note = not; }
        }
        if (yeni || log.addedIds.Count > 0 || log.before.Count > 0)
        {
            db.autoLog.Add(log);
            Denetim(kaynak == "Medula" ? "Medula'dan otomatik kayıt" : "Medula'dan alındı",
                c.name + (yeni ? " (yeni hasta)" : "") + " · " + log.addedIds.Count + " yeni, " + log.before.Count + " güncellenen ilaç");
        }
        Kaydet();
        if (yeni) AyarlariUygula();
        HastalarYenile();
        return c;
    }

    // Köşedeki hasta kartı: bakiye, günü gelen ve bekleyen ilaçlar; tıklanınca hasta açılır.
    void MedulaKartAc(Customer c)
    {
        var satir = new List<KeyValuePair<string, Color>>();
        decimal b = Bakiye(c.id);
        satir.Add(new KeyValuePair<string, Color>(b > 0 ? "Borç: " + U.Money(b) : b < 0 ? "Alacaklı: " + U.Money(-b) : "Borç yok", b > 0 ? U.Red : U.Green));
        foreach (Reminder r in db.reminders.Where(r => r.customerId == c.id && Rem.Attention(r, db.settings)).OrderBy(Rem.Next))
            satir.Add(new KeyValuePair<string, Color>("💊 " + r.drug + " – " + Rem.StatusText(r, db.settings), Rem.Urgent(r) ? U.Red : Color.Black));
        foreach (Pending x in db.pending.Where(x => x.customerId == c.id && string.IsNullOrEmpty(x.done)))
            satir.Add(new KeyValuePair<string, Color>("📦 " + x.drug + (x.qty > 1 ? " × " + x.qty : "") + " – " + (x.status ?? "bekliyor"), Color.FromArgb(40, 80, 160)));
        if (medulaKart != null && !medulaKart.IsDisposed) medulaKart.Close();
        var k = new InfoCard(c.name, satir, db.settings.pharmacyName ?? "ObmeRex");
        medulaKart = k;
        string id = c.id;
        k.Opened += delegate { k.Close(); HastaAc(id); };
        k.FormClosed += delegate { if (medulaKart == k) medulaKart = null; };
        Kose(k, db.settings.cardCorner);
        k.TopMost = true;
        k.Show();
    }

    // Ayarlardaki köşe ("sağ alt", "sağ üst", "sol alt", "sol üst").
    static void Kose(Form f, string kose)
    {
        var wa = Screen.PrimaryScreen.WorkingArea;
        kose = kose ?? "sağ alt";
        int m = U.P(12);
        f.Location = new Point(kose.StartsWith("sol") ? wa.Left + m : wa.Right - f.Width - m, kose.EndsWith("üst") ? wa.Top + m : wa.Bottom - f.Height - m);
    }

    // ---------- geri al ----------

    partial void MedulaKartGoster(Customer c)
    {
        var l = db.autoLog.LastOrDefault(x => x.customerId == c.id);
        medulaGeriAl.Tag = l != null && !l.undone ? l : null;
        medulaGeriAl.Visible = medulaGeriAl.Tag != null;
    }

    // Bir AutoLog'un eklediği hatırlatmalar silinir, güncellenenler eski haline döner; açılan hasta kartı
    // başka kaydı yoksa silinir.
    internal void MedulaGeriAl(AutoLog l)
    {
        if (l.undone || !YazmaIzni()) return;
        db.reminders.RemoveAll(r => (l.addedIds ?? new List<string>()).Contains(r.id));
        foreach (Reminder once in l.before ?? new List<Reminder>())
        {
            int i = db.reminders.FindIndex(r => r.id == once.id);
            if (i >= 0) db.reminders[i] = once; else db.reminders.Add(once);
        }
        var c = db.customers.FirstOrDefault(x => x.id == l.customerId);
        if (l.customerCreated && c != null && !db.reminders.Any(r => r.customerId == c.id) && !db.tx.Any(t => t.customerId == c.id)
            && !db.pending.Any(x => x.customerId == c.id) && !db.calls.Any(x => x.customerId == c.id))
            db.customers.Remove(c);
        l.undone = true;
        Denetim("Medula kaydı geri alındı", l.customerName ?? "");
        Kaydet();
        AyarlariUygula();
        HastalarYenile();
    }

    // ---------- elle: "Medula'dan al" ----------

    // Açık Medula sayfası hemen okunur (arka planda) ve aktarma penceresi açılır.
    internal void MedulaAl()
    {
        if (!YazmaIzni()) return;
        Cursor = Cursors.WaitCursor;
        System.Threading.ThreadPool.QueueUserWorkItem(delegate
        {
            Medula.Page pg = null; string err = null;
            try { Yavas.Run("Medula'dan al", () => { pg = Medula.Read(out err, 3000); }); }
            catch (Exception ex) { Log.Error("Medula'dan al", ex); err = ex.Message; }
            try
            {
                BeginInvoke((Action)(() =>
                {
                    Cursor = Cursors.Default;
                    if (pg == null) { MessageBox.Show(this, err ?? "Medula okunamadı.", "Medula'dan al", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                    using (var dlg = new MedulaImportDialog(pg, Medula.Latest(pg.Rows), db.customers, Kisi.Esle(db.customers, pg.Name, pg.Tc, Kisi.Dogum(pg), ""), db.settings))
                    {
                        if (dlg.ShowDialog(this) != DialogResult.OK) return;
                        HastaAc(MedulaAktar(pg, dlg.CustomerId, dlg.NewName, dlg.CheckedRows).id);
                    }
                }));
            }
            catch { }
        });
    }

    // Pencerede seçilen hasta (ya da bu adla yeni hasta) seçilen satırların hatırlatmalarını alır.
    internal Customer MedulaAktar(Medula.Page pg, string customerId, string yeniAd, List<Medula.Row> satirlar)
    {
        var c = customerId == null ? null : db.customers.FirstOrDefault(x => x.id == customerId);
        return HatirlatmaYaz(pg, c, (yeniAd ?? "").Trim(), satirlar, "Medula'dan al");
    }
}
