using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
internal static partial class Medula
{
    /// <summary>
    /// Hücredeki <input value="..."> özniteliğinin değerini okur; MEDULA'nın
    /// sipariş kutucuklarında değer metin düğümünde değil bu öznitelikte durur.
    /// Öznitelik yoksa hücrenin metni kullanılır.
    /// </summary>
    private static string OrderCellHtml(Cell cell)
    {
        // Only the first input in the cell is read. The capture stops at the first quote,
        // whitespace or '>'.
        Match m = Regex.Match(cell.Html ?? "", "<input\\b[^>]*\\bvalue\\s*=\\s*[\"']?([^\"'\\s>]*)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // A null Html or T counts as empty, so this never returns null.
        return (m.Success ? m.Groups[1].Value : (cell.T ?? "")).Trim();
    }
    static string AdresNotu(string u) { return Medula.PageNote(u, null); }
    static readonly Regex CellTag = new Regex(@"<(/?)(td|th)\b[^>]*>", RegexOptions.IgnoreCase);
    static readonly Regex TableTag = new Regex(@"<(/?)(table|tr|td|th)\b[^>]*>", RegexOptions.IgnoreCase);
    /// <summary>
    /// Both spellings of the status words are listed so text typed with a plain "i" still matches.
    /// Only a cell whose text starts with one of these words, after any leading punctuation,
    /// counts.
    /// </summary>
    static readonly Regex DurumYazisi = new Regex(@"^\W*(yazılabilir|yazilabilir|yazılamaz|verilebilir|verilemez|verildi|alabilir|alamaz|alınabilir|alınamaz|uygun|bugün|yarın|günü|gün|süresi|rapor|raporlu|raporsuz|raporu|evet|hayır|var|yok|bekliyor|geçti|geçmiş)\b", RegexOptions.IgnoreCase);
    static readonly string[] ShapeWords = { "barkod", "adı", "ilaç", "ilacın", "adet", "periyot", "doz", "stk", "stok", "raf", "tutar", "fark", "rapor", "verilebileceği", "verilebilecek", "tarih", "msj", "eşd", "kullanım", "fiyat", "ödenecek", "no", "kod", "sil", "sıra" };
    static readonly string[] KnownWords = { "ilaç adı", "verilebileceği", "barkod", "reçete no", "ilaç bilgileri", "ilaç listesi", "rapor" };
    public class Row
    {
        public string Drug = "";
        public string RxNo = "";
        public DateTime? Bought;
        public DateTime? Next;
        public string Usage = "";
        public string Report = "";
        public int Qty;
        public string Barcode = "";
        public string Given = "";
    }
    public class Page
    {
        public string Name = "";
        public string Tc = "";
        public DateTime? BirthDate;
        public List<Row> Rows = new List<Row>();
        public bool MorePages;
    }
    class Cell { public bool H; public string T; public string Html; }
    public class Rx
    {
        public string Owner = "";
        public string Tc = "";
        public decimal Muayene, PriceDiff, DrugShare, RxShare;
        /// <summary>
        /// Nullable so that "not read" stays distinct from a real total of zero.
        /// </summary>
        public decimal? PatientTotal;
        public bool DrugShareFromSalary, Head;
        public int HeadRows, HeadNeed, HeadFilled;
        public List<string> Drugs = new List<string>();
        public List<string> Barcodes = new List<string>();
        public List<int?> Stocks = new List<int?>();
        public List<string> RowBarcodes = new List<string>();
        public List<DateTime?> Nexts = new List<DateTime?>();
        public IntPtr Top;
        public Rectangle Area;
        public string RxNo = "";
        public List<int> RowCells = new List<int>();
        public List<int> Bilinmeyen = new List<int>();
    }
    static readonly string[] RxColors = new[] { "#ff9f6e", "#7cfc00", "#8ec9ff", "#f5d76e", "#d7a6ff", "#7fe0d0" };
    /// <summary>
    /// Indexed by DayOfWeek, so the order must start with Sunday ("Paz") and keep the enum's order.
    /// </summary>
    static readonly string[] TrDays = new[] { "Paz", "Pzt", "Sal", "Çar", "Per", "Cum", "Cmt" };
    /// <summary>
    /// Keyed by window handle, and static, so entries last for the whole process.
    /// </summary>
    private static readonly Dictionary<IntPtr, int> orderHeadCache = new Dictionary<IntPtr, int>();
}
