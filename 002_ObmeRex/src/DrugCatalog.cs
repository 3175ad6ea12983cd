/*
 * Loads a gzip-compressed, tab-separated drug list embedded in the assembly into a cached list of
 * barcode, name and price items. It then serves exact-barcode name lookups. Loading and the lookup
 * table are built lazily, once, under one shared lock.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

/// <summary>
/// Gömülü ilaç kataloğu (barkod→isim + satış fiyatı).
/// Okuma başarısız olsa bile uygulama çökmez.
/// </summary>
internal static class DrugCatalog
{
    public class Item
    {
        public string  Barcode;
        public string  Name;
        public decimal Price;
    }

    private static List<Item>               items;
    private static Dictionary<string,string> byBarcode;
    private static readonly object gate = new object();

    /// <summary>
    /// Each line is split on tabs into barcode, name and price. Lines with fewer than two fields,
    /// or a trimmed name shorter than two characters, are skipped. For example,
    /// "869\tAspirin\t12.50" gives price 12.50, while "869\tX" is dropped.
    /// </summary>
    public static List<Item> Parse(Stream gz)
    {
        List<Item> list = new List<Item>();
        using (GZipStream g = new GZipStream(gz, CompressionMode.Decompress))
        using (StreamReader r = new StreamReader(g, Encoding.UTF8))
        {
            string line;
            while ((line = r.ReadLine()) != null)
            {
                string[] p = line.Split('\t');
                if (p.Length < 2) continue;
                string name = p[1].Trim();
                if (name.Length < 2) continue;
                decimal price;
                // A missing or unparseable price becomes 0. Invariant culture makes "12.50" parse
                // the same on any machine locale.
                if (p.Length < 3 || !decimal.TryParse(p[2], NumberStyles.Number, CultureInfo.InvariantCulture, out price))
                    price = 0;
                list.Add(new Item { Barcode = p[0].Trim(), Name = name, Price = price });
            }
        }
        return list;
    }

    public static List<Item> Items
    {
        get
        {
            lock (gate)
            {
                if (items != null) return items;
                try
                {
                    Assembly asm = Assembly.GetExecutingAssembly();
                    // If there is no resource with this name, the result is an empty list rather
                    // than a failure.
                    using (Stream s = asm.GetManifestResourceStream("ilac-listesi.tsv.gz"))
                        items = s == null ? new List<Item>() : Parse(s);
                }
                catch (Exception ex)
                {
                    // The empty list is cached, so a failed load is not retried. An error thrown
                    // by the logger itself is ignored.
                    items = new List<Item>();
                    try { Log.Error("Gömülü ilaç listesi okunamadı", ex); } catch { }
                }
                return items;
            }
        }
    }

    /// <summary>Barkodtan (tam eşleşme) ilaç adı. Yoksa null.</summary>
    public static string NameOf(string barcode)
    {
        if (string.IsNullOrEmpty(barcode)) return null;
        string n;
        lock (gate)
        {
            if (byBarcode == null)
            {
                byBarcode = new Dictionary<string, string>();
                // Items takes the same gate, which works because C# locks are re-entrant. Empty
                // barcodes are skipped, and for duplicates the first name is kept.
                foreach (Item it in Items)
                    if (it.Barcode.Length > 0 && !byBarcode.ContainsKey(it.Barcode))
                        byBarcode[it.Barcode] = it.Name;
            }
        }
        // Matching is exact and case-sensitive, using the default string comparer.
        return byBarcode.TryGetValue(barcode, out n) ? n : null;
    }
}
