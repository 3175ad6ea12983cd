using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

// Görevler: eczanenin tekrarlı işleri (Gorevler); "Yapıldı", "Geri al", ekle / düzenle, kapat, sil.
// Saati olan görev, saati gelince yapılmamışsa bildirilir.
partial class MainForm
{
    ListView gorevListe;
    Timer gorevTimer;
    readonly HashSet<string> gorevBildirilen = new HashSet<string>();

    partial void GorevlerKur(Panel p)
    {
        // Örnek görevler ilk açılışta bir kez kurulur.
        if (Gorevler.Kur(db, DateTime.Today)) Kaydet();
        var ust = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(U.P(12), U.P(12), U.P(12), U.P(6)) };
        var yeni = U.Btn("➕ Yeni görev", U.Accent);
        yeni.Click += delegate { GorevAc(null); };
        var yapildi = U.Btn("✔ Yapıldı");
        yapildi.Click += delegate { var g = SeciliGorev(); if (g != null && YazmaIzni()) GorevYapildi(g, DateTime.Today); };
        var geri = U.Btn("↩ Geri al");
        geri.Click += delegate { var g = SeciliGorev(); if (g != null && YazmaIzni()) GorevGeriAl(g); };
        var duzenle = U.Btn("✎ Düzenle");
        duzenle.Click += delegate { var g = SeciliGorev(); if (g != null) GorevAc(g); };
        var kapat = U.Btn("⏸ Kapat / aç");
        kapat.Click += delegate { var g = SeciliGorev(); if (g != null && YazmaIzni()) GorevKapat(g); };
        var sil = U.Btn("🗑 Sil");
        sil.Click += delegate
        {
            var g = SeciliGorev();
            if (g == null || !YazmaIzni()) return;
            if (MessageBox.Show(this, "\"" + g.ad + "\" görevi silinsin mi?", "Görev", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                GorevSil(g);
        };
        ust.Controls.AddRange(new Control[] { yeni, yapildi, geri, duzenle, kapat, sil });
        gorevListe = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        gorevListe.Columns.Add("Görev", U.P(420));
        gorevListe.Columns.Add("Sıklık", U.P(220));
        gorevListe.Columns.Add("Durum", U.P(220));
        gorevListe.DoubleClick += delegate { var g = SeciliGorev(); if (g != null) GorevAc(g); };
        var orta = new Panel { Dock = DockStyle.Fill, Padding = new Padding(U.P(12), 0, U.P(12), U.P(12)) };
        orta.Controls.Add(gorevListe);
        p.Controls.Add(orta); p.Controls.Add(ust);

        gorevTimer = new Timer { Interval = 60000 };
        gorevTimer.Tick += delegate { GorevBildir(DateTime.Now); };
        gorevTimer.Start();
        FormClosed += delegate { gorevTimer.Stop(); };
        GorevlerYenile();
    }

    Gorev SeciliGorev()
    {
        return gorevListe.SelectedItems.Count == 1 ? gorevListe.SelectedItems[0].Tag as Gorev : null;
    }

    partial void GorevlerYenile()
    {
        if (gorevListe == null) return;
        DateTime bugun = DateTime.Today;
        gorevListe.BeginUpdate();
        gorevListe.Items.Clear();
        // Önce bekleyenler (en gecikmiş başta), sonra diğerleri; kapalılar en sonda.
        var bekleyen = Gorevler.Bekleyenler(db, bugun);
        foreach (Gorev g in bekleyen.Concat(db.gorevler.Where(g => !bekleyen.Contains(g)).OrderBy(g => g.kapali)))
        {
            var it = new ListViewItem(new[] { g.ad, Gorevler.SiklikYazi(g), Gorevler.DurumYazi(g, bugun) }) { Tag = g };
            if (g.kapali) it.ForeColor = Color.Gray;
            else if (bekleyen.Contains(g)) it.SubItems[2].ForeColor = Gorevler.Gecikme(g, bugun) > 0 ? U.Red : U.Accent;
            it.UseItemStyleForSubItems = !bekleyen.Contains(g);
            gorevListe.Items.Add(it);
        }
        gorevListe.EndUpdate();
    }

    internal void GorevYapildi(Gorev g, DateTime bugun)
    {
        Gorevler.Yapildi(g, bugun, Program.CurrentUser);
        Denetim("Görev yapıldı", g.ad);
        Kaydet();
        GorevlerYenile();
        BugunYenile();
    }

    internal void GorevGeriAl(Gorev g)
    {
        Gorevler.GeriAl(g);
        Denetim("Görev geri alındı", g.ad);
        Kaydet();
        GorevlerYenile();
        BugunYenile();
    }

    void GorevAc(Gorev g)
    {
        if (!YazmaIzni()) return;
        using (var dlg = new GorevDialog(g))
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            GorevKaydet(g, dlg.Ad, dlg.Siklik, dlg.Gun, dlg.Saat);
        }
    }

    // Yeni (g null) ya da düzenlenen görev; geçersizse sebebi döner, hiçbir şey değişmez.
    internal string GorevKaydet(Gorev g, string ad, string siklik, int gun, string saat)
    {
        string hata = Gorevler.Denetle(ad, siklik, gun);
        if (hata != null) return hata;
        bool yeni = g == null;
        if (yeni) { g = new Gorev { id = U.NewId(), eklendi = DateTime.Today.ToString("yyyy-MM-dd") }; db.gorevler.Add(g); }
        g.ad = ad.Trim(); g.siklik = siklik; g.gun = gun; g.saat = saat;
        Denetim(yeni ? "Görev eklendi" : "Görev düzenlendi", g.ad + " · " + Gorevler.SiklikYazi(g));
        Kaydet();
        GorevlerYenile();
        BugunYenile();
        return null;
    }

    internal void GorevKapat(Gorev g)
    {
        g.kapali = !g.kapali;
        Denetim(g.kapali ? "Görev kapatıldı" : "Görev açıldı", g.ad);
        Kaydet();
        GorevlerYenile();
        BugunYenile();
    }

    internal void GorevSil(Gorev g)
    {
        db.gorevler.Remove(g);
        Denetim("Görev silindi", g.ad);
        Kaydet();
        GorevlerYenile();
        BugunYenile();
    }

    // Saati gelen, yapılmamış görevler günde bir kez bildirilir; tıklayınca Görevler açılır.
    internal List<Gorev> GorevBildir(DateTime simdi)
    {
        var l = Gorevler.Bildirilecek(db, simdi, gorevBildirilen);
        foreach (Gorev g in l)
            Bildir("☑ Görev zamanı", g.ad + " (" + Gorevler.SaatDuzelt(g.saat) + ")", ToolTipIcon.Info, "Görevler");
        if (l.Count > 0) GorevlerYenile();
        return l;
    }
}
