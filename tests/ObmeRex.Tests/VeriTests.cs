using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

// Veri al / ver: Excel listesi, eski veresiye yedeği (.exa) ve Excel'e verme, bir Db üzerine kurulan ana pencerede.
public class VeriTests : IDisposable
{
    static MainForm Ana(Db db) { AppInfo.Demo = true; return new MainForm(db, true); }
    readonly string dir = Path.Combine(Path.GetTempPath(), "veri-" + Guid.NewGuid().ToString("N"));
    public VeriTests() { Directory.CreateDirectory(dir); }
    public void Dispose() { AppInfo.Demo = false; Directory.Delete(dir, true); }

    [Fact]
    public void ExcelRowsAddLinkAndSkipWithReminders()
    {
        // .xlsx: başlık + yeni hasta, kayıtlı hasta (telefonla kesin), aynı adlı iki kayıt (belirsiz)
        string yol = Path.Combine(dir, "liste.xlsx");
        var satirlar = new[] {
            new[] { "Hasta Adı", "Telefon", "TC Kimlik", "İlaç Adı", "Son Alım Tarihi" },
            new[] { "MEHMET DEMİR", "0533 444 55 66", "", "PAROL 500 MG", "15.11.2026" },
            new[] { "AYŞE KAYA", "05321234567", "", "Ator 20 mg", "45992" },
            new[] { "Ali Veli", "", "", "CORASPIN 100 MG", "01.11.2026" } };
        using (var z = new ZipArchive(File.Create(yol), ZipArchiveMode.Create))
        using (var w = new StreamWriter(z.CreateEntry("xl/worksheets/sheet1.xml").Open(), new UTF8Encoding(false)))
        {
            w.Write("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
            for (int i = 0; i < satirlar.Length; i++)
                w.Write("<row>" + string.Concat(satirlar[i].Select((s, j) => "<c r=\"" + (char)('A' + j) + (i + 1) + "\" t=\"inlineStr\"><is><t>" + s + "</t></is></c>")) + "</row>");
            w.Write("</sheetData></worksheet>");
        }
        var db = new Db();
        db.customers.Add(new Customer { id = "a", name = "Ayşe Kaya", phone = "05321234567" });
        db.customers.Add(new Customer { id = "v1", name = "Ali Veli" });
        db.customers.Add(new Customer { id = "v2", name = "Ali Veli" });
        db.reminders.Add(new Reminder { id = "r1", customerId = "a", drug = "ATOR 20 MG", intervalDays = 30, lastDate = "2025-11-01" });
        using (var f = Ana(db))
        {
            var rows = XlsReader.Read(yol)[0].Rows;
            string ozet = f.ExcelAktar(rows.Skip(1).ToList(), MainForm.SutunTahmin(rows[0]));
            Assert.Contains("Atlanan (belirsiz) satır: 1", ozet);
            var m = db.customers.Single(c => c.name == "Mehmet Demir");
            Assert.Equal("0533 444 55 66", m.phone);
            Assert.Equal("2026-11-15", db.reminders.Single(r => r.customerId == m.id && r.drug == "PAROL 500 MG").lastDate);
            var ator = db.reminders.Single(r => r.customerId == "a");
            Assert.Equal("2025-12-01", ator.lastDate);
            Assert.Contains("2025-11-01", ator.history);
            Assert.Equal(4, db.customers.Count);
            Assert.Equal(2, db.reminders.Count);
            Assert.Equal("Excel'den aktarıldı", db.audit.Last().action);
        }
    }

    // Excel'in "CSV UTF-8" kaydı: baştaki BOM ilk başlığa girmez, tırnak içindeki ayırıcı sütunu bölmez.
    [Fact]
    public void CsvWithBomKeepsQuotedSeparatorInItsCell()
    {
        string yol = Path.Combine(dir, "liste.csv");
        File.WriteAllText(yol, "\"Hasta Adı\";Telefon;İlaç Adı\r\n\"Mehmet Demir\";0533 444 55 66;\"Parol; 500 mg\"\r\n", new UTF8Encoding(true));
        var rows = XlsReader.Read(yol)[0].Rows;
        Assert.Equal(new[] { "Hasta Adı", "Telefon", "İlaç Adı" }, rows[0]);
        Assert.Equal(new[] { "Mehmet Demir", "0533 444 55 66", "Parol; 500 mg" }, rows[1]);
    }

    // Testin SQLite veritabanı: Mono'nun kendi yapılandırması "sqlite3"ü, App.config'in winsqlite3.dll'yi
    // eşlediği libsqlite3.so.0'a eşler.
    [DllImport("sqlite3")] static extern int sqlite3_open(byte[] yol, out IntPtr db);
    [DllImport("sqlite3")] static extern int sqlite3_exec(IntPtr db, byte[] sql, IntPtr cb, IntPtr arg, IntPtr hata);
    [DllImport("sqlite3")] static extern int sqlite3_close(IntPtr db);
    static byte[] Z(string s) { return Encoding.UTF8.GetBytes(s + "\0"); }

    // Yedek: başlık, FILE:LIST (çözülmüş boy), veritabanının ilk parçası adıyla, ikinci parçası devam olarak;
    // her parça 2 baytlık başlık ve deflate.
    string Yedek()
    {
        string dbYol = Path.Combine(dir, "veri.db");
        IntPtr s;
        Assert.Equal(0, sqlite3_open(Z(dbYol), out s));
        Assert.Equal(0, sqlite3_exec(s, Z(
            "create table Firma(Unvan, ID, Donem); insert into Firma values('Deneme Eczanesi', 1, 2026);" +
            "create table CariKart(ID, Unvan, Gsm, Tel, Adres, Yetkili, CNot, Bakiye);" +
            "insert into CariKart values(1, 'AHMET YILMAZ', '0532 111 22 33', '', '', '', '', 120.0), (2, 'x', '', '', '', '', '', 0), (3, 'FATMA ŞAHİN', '', '05051234567', 'Merkez', '', '', 80.0);" +
            "create table Data(ID, CariKartID, Tarih, Saat, Tur, Aciklama, Borc, Alacak);" +
            "insert into Data values(1, 1, '2026-10-01', '09:30', 'Borç', 'Ator', 200.0, 0), (2, 1, '2026-10-15', '10:00', 'Alacak', '', 0, 80.0), (3, 3, '2026-10-02', '', 'Borç', 'Parol', 50.0, 0);"),
            IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));
        sqlite3_close(s);
        byte[] veri = File.ReadAllBytes(dbYol);
        Func<byte[], byte[]> paket = b =>
        {
            var ms = new MemoryStream();
            ms.WriteByte(0x78); ms.WriteByte(0x9C);
            using (var d = new DeflateStream(ms, CompressionMode.Compress, true)) d.Write(b, 0, b.Length);
            return ms.ToArray();
        };
        var o = new MemoryStream();
        var w = new BinaryWriter(o);
        byte[] bas = Encoding.ASCII.GetBytes("Veresiye Yedek");
        w.Write(bas.Length); w.Write(bas); w.Write(0);
        Action<string, byte[]> giris = (ad, b) =>
        {
            byte[] p = paket(b), n = Encoding.UTF8.GetBytes(ad);
            w.Write(1); w.Write(n.Length); w.Write(n); w.Write(0); w.Write(0); w.Write(p.Length); w.Write(p);
        };
        giris("FILE:LIST", Encoding.UTF8.GetBytes("veri.db\tx=" + veri.Length + "\r\n"));
        int yari = veri.Length / 2;
        giris("veri.db", veri.Take(yari).ToArray());
        byte[] ikinci = paket(veri.Skip(yari).ToArray());
        w.Write(ikinci.Length); w.Write(ikinci);
        w.Write(0); w.Write(0);
        string yol = Path.Combine(dir, "eski.exa");
        File.WriteAllBytes(yol, o.ToArray());
        return yol;
    }

    [Fact]
    public void OldBackupImportsCardsAndMovementsOnce()
    {
        string yol = Yedek();
        var db = new Db();
        db.customers.Add(new Customer { id = "y", name = "Ahmet Yılmaz", phone = "05321112233" });
        using (var f = Ana(db))
        {
            var v = EskiVeresiye.Oku(yol);
            Assert.Equal(1, v.AdsizKart);
            var s = f.EskiAktar(v);
            Assert.Equal(1, s.YeniHasta); Assert.Equal(1, s.VarOlan); Assert.Equal(3, s.Hareket); Assert.Equal(1, s.FarkSatiri);
            Assert.Equal(120m, f.Bakiye("y"));
            var fatma = db.customers.Single(c => c.name == "Fatma Şahin");
            Assert.Equal(80m, f.Bakiye(fatma.id));
            int n = db.tx.Count;
            s = f.EskiAktar(EskiVeresiye.Oku(yol));
            Assert.Equal(0, s.YeniHasta + s.Hareket + s.FarkSatiri);
            Assert.Equal(n, db.tx.Count);
            Assert.Equal(2, db.customers.Count);
        }
    }

    [Fact]
    public void ExportReadsBackWithSameBalances()
    {
        var db = new Db();
        db.customers.Add(new Customer { id = "a", name = "Şükrü Öztürk", phone = "05321234567" });
        db.customers.Add(new Customer { id = "b", name = "Zeynep Ak" });
        db.tx.Add(new Tx { id = "t1", customerId = "a", type = "borc", amount = 100.5m, desc = "Ator", date = "2026-11-01", created = "2026-11-01 10:00:00" });
        db.tx.Add(new Tx { id = "t2", customerId = "a", type = "odeme", amount = 30, date = "2026-11-05", created = "2026-11-05 10:00:00" });
        db.tx.Add(new Tx { id = "t3", customerId = "b", type = "odeme", amount = 20, date = "2026-11-02", created = "2026-11-02 10:00:00" });
        using (var f = Ana(db))
        {
            string yol = Path.Combine(dir, "hastalar.csv");
            Assert.Equal(2, f.CsvYaz(yol, true));
            var rows = XlsReader.Read(yol)[0].Rows;
            Assert.Equal(new[] { "Şükrü Öztürk", "0532 123 45 67", "70,50" }, rows[1]);
            Assert.Equal(-20m, decimal.Parse(rows[2][2], U.TR));
            string har = Path.Combine(dir, "hareketler.csv");
            Assert.Equal(3, f.CsvYaz(har, false));
            Assert.Equal(new[] { "01.11.2026", "Şükrü Öztürk", "Borç", "Ator", "100,50" }, XlsReader.Read(har)[0].Rows[1]);
        }
    }
}
