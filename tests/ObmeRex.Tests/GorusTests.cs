using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Görüş: yeni görüş / destek isteği Hesap.TestPost'a gider; metindeki hasta bilgisi gönderilmeden silinir.
public class GorusTests : IDisposable
{
    readonly List<Dictionary<string, object>> sent = new List<Dictionary<string, object>>();
    Dictionary<string, object> reply = new Dictionary<string, object> { { "ok", true }, { "no", "42" } };

    public GorusTests()
    {
        Hesap.TestPost = (path, body) => { Assert.Equal("/api/geribildirim", path); sent.Add(body); return reply; };
    }
    public void Dispose() { Hesap.TestPost = null; AppInfo.Demo = false; }

    static MainForm Ana()
    {
        var db = new Db();
        db.customers.Add(new Customer { id = "a", name = "Ayşe Kaya", phone = "0532 123 45 67", medulaTc = "12345678901" });
        AppInfo.Demo = true;
        return new MainForm(db, true);
    }

    [Fact]
    public void RequestIsSentWithoutPatientDataAndGetsItsNumber()
    {
        using (var f = Ana())
        {
            string hata;
            Assert.Equal("42", f.TalepGonder("destek", "AYŞE KAYA (+90 532 123 4567, TC 12345678901) ilaç listesini göremiyor", "0212 000 00 00", out hata));
            Assert.Null(hata);
            var b = sent.Single();
            Assert.Equal("destek", b["tur"]);
            Assert.Equal("*** (***, TC ***) ilaç listesini göremiyor", b["metin"]);
            Assert.Equal("0212 000 00 00", b["iletisim"]);
        }
    }

    [Fact]
    public void ShortAndRefusedRequestsKeepTheWindowAndText()
    {
        reply = new Dictionary<string, object> { { "ok", false }, { "hata", "Sunucu bakımda." } };
        string kisa = null, red = null;
        using (var f = Ana())
        using (var timer = new Timer { Interval = 150 })
        {
            var clock = Stopwatch.StartNew();
            timer.Tick += delegate
            {
                var d = Application.OpenForms.OfType<GorusDialog>().FirstOrDefault(x => x.Visible);
                if (d == null) return;
                var metin = All(d).OfType<TextBox>().First(t => t.Multiline);
                var hata = All(d).OfType<Label>().First(l => l.ForeColor == U.Red);
                Action gonder = All(d).OfType<Button>().First(b => b.Text == "Gönder").PerformClick;
                if (clock.Elapsed.TotalSeconds > 30) d.DialogResult = DialogResult.Cancel;
                else if (kisa == null && !hata.Visible) d.BeginInvoke(gonder);   // boş metin
                else if (kisa == null) { kisa = hata.Text; metin.Text = "Rapor ekranı açılmıyor"; d.BeginInvoke(gonder); }
                else if (hata.Text != kisa) { red = hata.Text + "|" + metin.Text; d.DialogResult = DialogResult.Cancel; }
            };
            timer.Start();
            f.YeniTalep();
        }
        Assert.Contains("en az 10 karakter", kisa);
        Assert.Equal("Sunucu bakımda.|Rapor ekranı açılmıyor", red);
        Assert.Single(sent);
    }

    static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }
}
