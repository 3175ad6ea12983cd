/*
 * Read picks a parser from the leading bytes of the file, and each parser returns a list of
 * XlsSheet values whose rows are string arrays indexed by zero-based column. For .xls, Cfb pulls
 * the workbook stream out of the compound file and Records cuts it into typed records. ReadBiff
 * then builds the shared string table and sheet list, and walks each sheet's records from its
 * recorded offset to EOF. For .xlsx, a small in-memory zip reader hands XML parts to ReadXlsx.
 * Both binary paths fill gaps with empty strings and render numbers with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

// Excel .xls (BIFF8) ve .xlsx okuyan okuma-salt ayrıştırıcı. Tüm sayfalardaki
// tüm satırları ve değerleri her zaman okur; yalnızca belli sütunları alan
// filtreleme çağıranda yapılır. CFB (yapısal depolama) kapsayıcısı çözülür;
// sıkıştırılmış RK sayıları ve SST'nin CONTINUE segmentlerine bölünmesi ele
// alınır. Tek tek bozuk bir hücre tüm dosyayı patlatmaz (o hücre atlanır,
// okuma sürer). Excel olmayan dosyalar HTML tablo ya da düz metin olarak okunur.

static class XlsReader
{
    /// <summary>
    /// One BIFF record: its type code, the byte offset of its header in the workbook stream
    /// (matched later against BOUNDSHEET offsets), and a copy of its payload without the 4-byte
    /// header.
    /// </summary>
    class Rec
    {
        public int Type;
        public int Pos;
        public byte[] Data;
    }

    public static List<XlsSheet> Read(string path)
    {
        byte[] b = File.ReadAllBytes(path);
        // D0 CF 11 E0 begins the compound-file header that .xls files use; the length check
        // guarantees the full 8-byte signature area exists even though only four bytes are
        // compared.
        if (b.Length >= 8 && b[0] == 0xD0 && b[1] == 0xCF && b[2] == 0x11 && b[3] == 0xE0)
            return ReadBiff(Cfb(b));
        // 50 4B ("PK") begins a zip archive as in .xlsx. Any zip passes this test, and one without
        // worksheet parts yields an empty list.
        if (b.Length >= 4 && b[0] == 0x50 && b[1] == 0x4B)
            return ReadXlsx(path);
        return ReadText(b);
    }

    // --- CFB ortamı çözme ---
    static byte[] Cfb(byte[] f)
    {
        // These are the compound-file header fields. The sector size is 2 to the power stored at
        // offset 30 (512 for a shift of 9), followed by the FAT sector count, first directory
        // sector, mini-stream cutoff, mini-FAT start, and the DIFAT chain start and length.
        int ss = 1 << BitConverter.ToUInt16(f, 30);
        int fatCount = BitConverter.ToInt32(f, 44);
        int dirStart = BitConverter.ToInt32(f, 48);
        int minCut = BitConverter.ToInt32(f, 56);
        int miniFatStart = BitConverter.ToInt32(f, 60);
        int difatStart = BitConverter.ToInt32(f, 68);
        int difatCount = BitConverter.ToInt32(f, 72);
        // The header occupies the first sector-sized slot, so sector s begins one sector later;
        // with 512-byte sectors, sector 3 is at (3+1)*512 = 2048.
        Func<int, int> off = s => (s + 1) * ss;
        var fatSects = new List<int>();
        // The header itself lists the first 109 FAT sector numbers, and only as many as fatCount
        // are taken.
        for (int i = 0; i < 109 && fatSects.Count < fatCount; i++)
            fatSects.Add(BitConverter.ToInt32(f, 76 + i * 4));
        // Further FAT sector numbers come from the DIFAT chain. Each DIFAT sector holds ss/4-1
        // entries (127 for 512-byte sectors), and its last four bytes name the next DIFAT sector.
        for (int d = difatStart, k = 0; k < difatCount && d >= 0 && fatSects.Count < fatCount; k++)
        {
            for (int i = 0; i < ss / 4 - 1 && fatSects.Count < fatCount; i++)
                fatSects.Add(BitConverter.ToInt32(f, off(d) + i * 4));
            d = BitConverter.ToInt32(f, off(d) + ss - 4);
        }
        // The FAT is all FAT sectors laid end to end, one 32-bit next-sector entry per sector;
        // negative markers such as end-of-chain stop the walk in read.
        var fat = new List<int>();
        foreach (int fs in fatSects)
            for (int i = 0; i < ss / 4; i++)
                fat.Add(BitConverter.ToInt32(f, off(fs) + i * 4));
        // Follows a sector chain through the FAT and concatenates the sectors, where a sector cut
        // short by the end of the file contributes only the bytes present. The guard ends a
        // looping chain after one million steps. The result is whole sectors, so callers trim it
        // to the stream size.
        Func<int, byte[]> read = start =>
        {
            var ms = new MemoryStream();
            int s = start, guard = 0;
            while (s >= 0 && s < fat.Count && guard++ < 1000000)
            {
                if (off(s) + ss <= f.Length) ms.Write(f, off(s), ss);
                else ms.Write(f, off(s), Math.Max(0, f.Length - off(s)));
                s = fat[s];
            }
            return ms.ToArray();
        };
        // Each directory entry is 128 bytes: a UTF-16 name, its byte length including the
        // terminator at 64, object type at 66, starting sector at 116 and size at 120.
        byte[] dir = read(dirStart);
        int miniStart = -1;
        int startSec = -1;
        long wbSize = 0;
        for (int pos = 0; pos + 128 <= dir.Length; pos += 128)
        {
            int nameLen = BitConverter.ToUInt16(dir, pos + 64);
            // Unused slots have no name and are skipped; subtracting 2 drops the null terminator
            // from the name.
            if (nameLen < 2) continue;
            string name = Encoding.Unicode.GetString(dir, pos, nameLen - 2);
            int type = dir[pos + 66];
            int start = BitConverter.ToInt32(dir, pos + 116);
            long size = BitConverter.ToUInt32(dir, pos + 120);
            // Type 5 is the root entry, whose start sector begins the mini stream; type 2 is a
            // stream, named Workbook in BIFF8 or Book in older files. If several streams match,
            // the last one wins.
            if (type == 5) miniStart = start;
            if (type == 2 && (name == "Workbook" || name == "Book"))
            {
                startSec = start;
                wbSize = size;
            }
        }
        if (startSec < 0) throw new InvalidDataException("Dosyada Excel çalışma kitabı bulunamadı.");
        byte[] d2;
        // A stream smaller than the cutoff lives in the mini stream as 64-byte mini sectors,
        // chained through the mini FAT instead of the FAT.
        if (wbSize < minCut)
        {
            byte[] mini = read(miniStart), minif = read(miniFatStart);
            var ms2 = new MemoryStream();
            int m = startSec, g2 = 0;
            while (m >= 0 && g2++ < 1000000)
            {
                // Mini sector m sits at m*64 in the mini stream, and its mini-FAT entry at m*4
                // gives the next one; a negative value ends the chain.
                ms2.Write(mini, m * 64, Math.Min(64, mini.Length - m * 64));
                m = BitConverter.ToInt32(minif, m * 4);
            }
            d2 = ms2.ToArray();
        }
        else d2 = read(startSec);
        // Both chains yield whole sectors, so the result is cut to the size recorded in the
        // directory entry.
        if (d2.Length > wbSize) Array.Resize(ref d2, (int)wbSize);
        return d2;
    }

    /// <summary>
    /// Each record is a 2-byte type and a 2-byte length followed by that many payload bytes. A
    /// record whose length runs past the end stops the scan, which drops a truncated tail.
    /// </summary>
    static List<Rec> Records(byte[] w)
    {
        var list = new List<Rec>();
        int p = 0;
        while (p + 4 <= w.Length)
        {
            int type = BitConverter.ToUInt16(w, p), len = BitConverter.ToUInt16(w, p + 2);
            if (p + 4 + len > w.Length) break;
            var data = new byte[len];
            Buffer.BlockCopy(w, p + 4, data, 0, len);
            list.Add(new Rec { Type = type, Pos = p, Data = data });
            p += 4 + len;
        }
        return list;
    }

    // XLUnicodeString; biçim çalıştırmaları ve uzantı verisi atlanır
    static string UStr(byte[] d, ref int p, bool cch16 = true)
    {
        // cch counts characters, not bytes. It is stored in 2 bytes, or in 1 byte when cch16 is
        // false, as in sheet names.
        int cch = cch16 ? BitConverter.ToUInt16(d, p) : d[p];
        p += cch16 ? 2 : 1;
        // The option byte follows the count; bit 3 adds a 2-byte run count and bit 2 a 4-byte
        // extension size before the characters.
        byte flags = d[p++];
        bool high = (flags & 0x01) != 0, rich = (flags & 0x08) != 0, ext = (flags & 0x04) != 0;
        int run = 0, ext2 = 0;
        if (rich) { run = BitConverter.ToUInt16(d, p); p += 2; }
        if (ext) { ext2 = BitConverter.ToInt32(d, p); p += 4; }
        // Flag bit 0 selects UTF-16; otherwise one byte per character, the low byte of UTF-16
        // (Latin-1), as the shared-string path reads it.
        string s = high ? Encoding.Unicode.GetString(d, p, Math.Min(cch * 2, d.Length - p))
                        : Encoding.GetEncoding(28591).GetString(d, p, Math.Min(cch, d.Length - p));
        p += high ? cch * 2 : cch;
        // Formatting runs (4 bytes each) and then the extension bytes follow the text, so p ends
        // past the whole string; for example, 5 UTF-16 characters with 2 runs advance 10 + 8 bytes
        // beyond the header.
        p += run * 4 + ext2;
        return s;
    }

    /// <summary>
    /// Bit 1 set means a signed integer in the upper 30 bits, and the arithmetic shift keeps its
    /// sign. Otherwise the upper 30 bits are the high bits of a double whose low 32 bits are zero.
    /// Bit 0 set divides by 100; for example, rk 403 has both bits set, giving 403&gt;&gt;2 = 100,
    /// then 100/100 = 1.
    /// </summary>
    static double Rk(uint rk)
    {
        double v = (rk & 2) != 0 ? (int)rk >> 2 : BitConverter.Int64BitsToDouble(((long)(rk & 0xFFFFFFFC)) << 32);
        return (rk & 1) != 0 ? v / 100.0 : v;
    }

    /// <summary>
    /// Formats with a dot and no grouping, dropping trailing zeros and keeping up to ten decimals,
    /// so 1234.5 gives "1234.5" and 3.0 gives "3".
    /// </summary>
    static string Num(double v)
    {
        return v.ToString("0.##########", CultureInfo.InvariantCulture);
    }

    // --- BIFF8 ---
    static List<XlsSheet> ReadBiff(byte[] w)
    {
        // The first pass scans every record for BOUNDSHEET entries (sheet name plus the offset of
        // its BOF record) and for the SST.
        var recs = Records(w);
        // Paylaşılan dize tablosu (CONTINUE'larla birleştir)
        var sst = new List<string>();
        var bounds = new List<KeyValuePair<string, int>>();
        for (int i = 0; i < recs.Count; i++)
        {
            var r = recs[i];
            if (r.Type == 0x85) // BOUNDSHEET
            {
                int p = 6; // skip lbPlyPos+grbit to name; cch at offset 6
                string name = UStr(r.Data, ref p, false);
                // The first four bytes of BOUNDSHEET are the stream offset of that sheet's BOF
                // record, compared later with Rec.Pos.
                bounds.Add(new KeyValuePair<string, int>(name, BitConverter.ToInt32(r.Data, 0)));
            }
            else if (r.Type == 0xFC) // SST
            {
                // Seg reads the SST payload and the CONTINUE records (0x3C) right after it as one
                // byte stream, so a string or count may straddle a record boundary.
                var segs = new List<byte[]> { r.Data };
                int j = i + 1;
                while (j < recs.Count && recs[j].Type == 0x3C) segs.Add(recs[j++].Data);
                var seg = new Seg(segs);
                seg.Skip(4); // cstTotal
                // After skipping the total-reference count, n is the number of unique strings, and
                // LABELSST indices refer to this list in order.
                int n = seg.I32();
                for (int k = 0; k < n && !seg.End; k++)
                {
                    // A string that runs past the last segment throws inside Seg. The loop then
                    // stops and keeps the strings read so far, and LABELSST indices beyond them
                    // yield an empty value.
                    try
                    {
                        int cch = seg.U16();
                        byte fl = seg.Byte();
                        bool high = (fl & 1) != 0, rich = (fl & 8) != 0, ext = (fl & 4) != 0;
                        int run = rich ? seg.U16() : 0, ext2 = ext ? seg.I32() : 0;
                        sst.Add(seg.Chars(cch, high));
                        seg.Skip(run * 4 + ext2);
                    }
                    catch { break; }
                }
            }
        }
        var sheets = new List<XlsSheet>();
        foreach (var b in bounds)
        {
            // A sheet whose BOF offset matches no record start is left out of the result.
            int start = recs.FindIndex(x => x.Pos == b.Value);
            if (start < 0) continue;
            // Cells are keyed by row, then column, in sorted maps, so rows come out in ascending
            // order and a later record for the same cell overwrites an earlier one.
            var cells = new SortedDictionary<int, SortedDictionary<int, string>>();
            Action<int, int, string> put = (row, col, v) =>
            {
                SortedDictionary<int, string> row2;
                if (!cells.TryGetValue(row, out row2)) { row2 = new SortedDictionary<int, string>(); cells[row] = row2; }
                row2[col] = v;
            };
            // A FORMULA with a string result keeps its text in the STRING record that follows, so
            // the cell position is held here until that record arrives.
            int pendRow = -1, pendCol = -1;
            for (int i = start + 1; i < recs.Count; i++)
            {
                var r = recs[i];
                if (r.Type == 0x0A) break; // EOF
                var d = r.Data;
                try
                {
                    switch (r.Type)
                    {
                        case 0xFD: // LABELSST
                        {
                            // Cell records share the layout: row at 0, column at 2, XF index at 4
                            // and value from 6. An SST index outside the table yields an empty
                            // string.
                            int idx = BitConverter.ToInt32(d, 6);
                            put(BitConverter.ToUInt16(d, 0), BitConverter.ToUInt16(d, 2),
                                idx >= 0 && idx < sst.Count ? sst[idx] : "");
                            break;
                        }
                        case 0x0204: // LABEL
                        {
                            int p = 6;
                            put(BitConverter.ToUInt16(d, 0), BitConverter.ToUInt16(d, 2), UStr(d, ref p));
                            break;
                        }
                        case 0x0203: // NUMBER
                            put(BitConverter.ToUInt16(d, 0), BitConverter.ToUInt16(d, 2),
                                Num(BitConverter.ToDouble(d, 6)));
                            break;
                        case 0x027E: // RK
                            put(BitConverter.ToUInt16(d, 0), BitConverter.ToUInt16(d, 2),
                                Num(Rk(BitConverter.ToUInt32(d, 6))));
                            break;
                        case 0x00BD: // MULRK
                        {
                            int row = BitConverter.ToUInt16(d, 0), col = BitConverter.ToUInt16(d, 2);
                            // MULRK holds 6-byte entries (2-byte XF, 4-byte RK) for consecutive
                            // columns starting at col, and ends with a 2-byte last-column field
                            // that the loop bound excludes; a 24-byte payload (4+3*6+2) gives
                            // three cells.
                            for (int p = 4; p + 6 <= d.Length - 2; p += 6)
                                put(row, col++, Num(Rk(BitConverter.ToUInt32(d, p + 2))));
                            break;
                        }
                        case 0x06: // FORMULA
                        {
                            int row = BitConverter.ToUInt16(d, 0), col = BitConverter.ToUInt16(d, 2);

                            // When bytes 12–13 are FFFF, the 8-byte result is not a double. Byte 6
                            // is the result type: 0 means a string in the following STRING record
                            // and 1 a boolean in byte 8. Other types leave the cell unset.
                            if (d[12] == 0xFF && d[13] == 0xFF)
                            {
                                if (d[6] == 0) { pendRow = row; pendCol = col; }
                                else if (d[6] == 1) put(row, col, d[8] != 0 ? "DOĞRU" : "YANLIŞ");
                            }
                            else put(row, col, Num(BitConverter.ToDouble(d, 6)));
                            break;
                        }
                        case 0x0207: // STRING — formülün dize sonucu
                            // Only a STRING that follows a pending string-result formula is used;
                            // clearing the position makes any later stray STRING record a no-op.
                            if (pendRow >= 0)
                            {
                                int p = 0;
                                put(pendRow, pendCol, UStr(d, ref p));
                                pendRow = -1;
                            }
                            break;
                        case 0x0205: // BOOLERR
                            // Byte 7 tells a boolean (0) from an error code, and error cells are
                            // not stored.
                            if (d[7] == 0)
                                put(BitConverter.ToUInt16(d, 0), BitConverter.ToUInt16(d, 2),
                                    d[6] != 0 ? "DOĞRU" : "YANLIŞ");
                            break;
                    }
                }
                catch { }
            }
            // Each stored row becomes an array as wide as its highest column plus one, with
            // missing cells as empty strings. Rows without any stored cell are absent, so array
            // positions do not keep sheet row numbers.
            var sh = new XlsSheet { Name = b.Key };
            foreach (var erow in cells)
            {
                int maxc = erow.Value.Keys.Max();
                var cellsRow = new string[maxc + 1];

                for (int c = 0; c <= maxc; c++)
                    cellsRow[c] = erow.Value.TryGetValue(c, out string v) ? (v ?? "").Trim() : "";

                sh.Rows.Add(cellsRow);
            }

            sheets.Add(sh);
        }
        return sheets;
    }

    // CONTINUE kayıtlarına bölünmüş veriyi tek akış gibi okur
    class Seg
    {
        /// <summary>
        /// These are the SST and CONTINUE payloads; pi is the current segment and pos the offset
        /// within it.
        /// </summary>
        readonly List<byte[]> parts;
        int pi, pos;
        public Seg(List<byte[]> p) { parts = p; }
        public bool End => pi >= parts.Count;
        /// <summary>
        /// Next moves past exhausted segments before each byte, and reading after the last segment
        /// throws, which the SST loop catches.
        /// </summary>
        void Next() { while (pi < parts.Count && pos >= parts[pi].Length) { pi++; pos = 0; } }
        public byte Byte() { Next(); return parts[pi][pos++]; }
        /// <summary>
        /// Little-endian: the first byte read is the low one.
        /// </summary>
        public int U16() { int a = Byte(); return a | (Byte() << 8); }
        public int I32() { int a = U16(); return a | (U16() << 16); }
        public void Skip(int n) { for (int i = 0; i < n; i++) Byte(); }
        public string Chars(int cch, bool high)
        {
            var sb = new StringBuilder(cch);
            while (sb.Length < cch)
            {
                // When a string continues into the next segment, that segment begins with a fresh
                // option byte whose bit 0 resets the character width, so one string can switch
                // between 8-bit and 16-bit characters.
                if (pos >= parts[pi].Length) { pi++; pos = 0; high = (Byte() & 1) == 1; }
                if (high)
                {
                    int c = parts[pi][pos] | (parts[pi][pos + 1] << 8);
                    pos += 2;
                    sb.Append((char)c);
                }
                else { sb.Append((char)parts[pi][pos]); pos++; }
            }
            return sb.ToString();
        }
    }

    // --- .xlsx (OOXML) ---
    sealed class ZipStorer : IDisposable
    {
        /// <summary>
        /// The whole archive is held in memory, which leaves Dispose with nothing to release.
        /// </summary>
        readonly byte[] z;
        ZipStorer(byte[] b) { z = b; }
        public static ZipStorer Open(string p) => new ZipStorer(File.ReadAllBytes(p));
        public void Dispose()
        {
        }
        /// <summary>
        /// Scans backwards for the end-of-central-directory signature, starting 22 bytes from the
        /// end (that record's minimum size), then walks the central directory using the entry count
        /// at +10 and offset at +16. The scan repeats on every call, and an absent part returns
        /// null.
        /// </summary>
        public XmlDocument Xml(string name)
        {
            int eocd = -1;
            for (int i = z.Length - 22; i >= 0; i--)
                if (BitConverter.ToUInt32(z, i) == 0x06054b50) { eocd = i; break; }
            if (eocd < 0) return null;
            int count = BitConverter.ToUInt16(z, eocd + 10);
            int dir = BitConverter.ToInt32(z, eocd + 16);
            for (int e = 0; e < count; e++)
            {
                // The central entry fields are method at +10, compressed size at +20, name, extra
                // and comment lengths at +28/+30/+32, and local header offset at +42; the name
                // starts at +46.
                int method = BitConverter.ToUInt16(z, dir + 10);
                int csize = BitConverter.ToInt32(z, dir + 20);
                int nlen = BitConverter.ToUInt16(z, dir + 28), elen = BitConverter.ToUInt16(z, dir + 30);
                int clen = BitConverter.ToUInt16(z, dir + 32), loc = BitConverter.ToInt32(z, dir + 42);
                string n = Encoding.UTF8.GetString(z, dir + 46, nlen);
                if (n == name)
                {
                    // Data begins after the 30-byte local header and its own name and extra
                    // fields. Their lengths can differ from the central copy, so they are read
                    // from the local header at +26 and +28.
                    int p = loc + 30 + BitConverter.ToUInt16(z, loc + 26) + BitConverter.ToUInt16(z, loc + 28);
                    byte[] raw;
                    // Method 0 means stored bytes. Any other method is inflated as raw deflate,
                    // which is the encoding zip method 8 uses.
                    if (method == 0) { raw = new byte[csize]; Buffer.BlockCopy(z, p, raw, 0, csize); }
                    else
                        using (var ds = new DeflateStream(new MemoryStream(z, p, csize), CompressionMode.Decompress))
                        using (var outMs = new MemoryStream()) { ds.CopyTo(outMs); raw = outMs.ToArray(); }
                    var doc = new XmlDocument();
                    // With no resolver, LoadXml does not fetch external DTDs or entities.
                    doc.XmlResolver = null;
                    // A byte-order mark decoded into the string is stripped before parsing.
                    doc.LoadXml(Encoding.UTF8.GetString(raw).TrimStart('\uFEFF'));
                    return doc;
                }
                dir += 46 + nlen + elen + clen;
            }
            return null;
        }
    }

    static List<XlsSheet> ReadXlsx(string path)
    {
        var sheets = new List<XlsSheet>();
        using (var zip = ZipStorer.Open(path))
        {
            // Shared strings are loaded before the sheets so that a cell of type s can swap its
            // index for the text.
            var st = new List<string>();
            var sstDoc = zip.Xml("xl/sharedStrings.xml");
            if (sstDoc != null)
                foreach (XmlNode si in sstDoc.GetElementsByTagName("si"))
                    st.Add(si.InnerText); // t + çalıştırma parçaları tek dizede
            // Sheets are read as sheet1.xml, sheet2.xml and so on up to sheet49, stopping at the
            // first missing number. Names come from that number, not from workbook.xml.
            for (int i = 1; i < 50; i++)
            {
                var wsDoc = zip.Xml("xl/worksheets/sheet" + i + ".xml");
                if (wsDoc == null) break;
                var sh = new XlsSheet { Name = "Sayfa" + i };
                foreach (XmlNode row in wsDoc.GetElementsByTagName("row"))
                {
                    var cells = new SortedDictionary<int, string>();
                    foreach (XmlNode cn in row.ChildNodes)
                    {
                        if (cn.Name != "c") continue;
                        // The column comes from the reference letters in base 26 with A=1: "AB12"
                        // gives 1*26+2 = 28, stored at index 27. A reference without letters maps
                        // to index 0.
                        string r = cn.Attributes["r"] != null ? cn.Attributes["r"].Value : "";
                        int col = 0;
                        foreach (char ch in r)
                        {
                            if (!char.IsLetter(ch)) break;
                            col = col * 26 + (char.ToUpperInvariant(ch) - 64);
                        }
                        // For t="s", the v text is a shared-string index, and an is element
                        // carries inline text. Other types keep the raw v text, so booleans stay 0
                        // or 1 and dates stay serial numbers.
                        string t = cn.Attributes["t"] != null ? cn.Attributes["t"].Value : "";
                        string vv = "";
                        foreach (XmlNode ch in cn.ChildNodes)
                        {
                            if (ch.Name == "v") vv = ch.InnerText;
                            else if (ch.Name == "is") vv = ch.InnerText;
                        }
                        // An index that fails to parse or is not below the table count keeps the
                        // raw v text.
                        if (t == "s" && int.TryParse(vv, out int idx) && idx < st.Count) vv = st[idx];
                        cells[Math.Max(0, col - 1)] = vv.Trim();
                    }
                    // Rows without c children are skipped, so, as in the .xls path, output rows do
                    // not line up with sheet row numbers.
                    if (cells.Count == 0) continue;
                    var arr = new string[cells.Keys.Max() + 1];
                    for (int c = 0; c < arr.Length; c++) arr[c] = cells.TryGetValue(c, out string v) ? v : "";
                    sh.Rows.Add(arr);
                }
                sheets.Add(sh);
            }
        }
        return sheets;
    }

    // --- Düz metin (eski dışa aktarımlar HTML/TSV/CSV olarak geliyordu) ---
    static List<XlsSheet> ReadText(byte[] b)
    {
        string txt;
        // FF FE marks UTF-16 little-endian text. Otherwise UTF-8 is tried, and if decoding
        // produced replacement characters, the bytes are decoded again as Windows-1254 (Turkish).
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) txt = Encoding.Unicode.GetString(b, 2, b.Length - 2);
        else
        {
            txt = Encoding.UTF8.GetString(b).TrimStart('\uFEFF');
            if (txt.Contains("\uFFFD")) txt = Encoding.GetEncoding(1254).GetString(b);
        }
        var sh = new XlsSheet { Name = "Sayfa1" };
        // Any "<table" switches to HTML parsing: each tr becomes a row and each td or th a cell,
        // with inner tags removed, entities decoded and whitespace trimmed.
        if (Regex.IsMatch(txt, "<table", RegexOptions.IgnoreCase))
        {
            foreach (Match tr in Regex.Matches(txt, @"<tr\b[^>]*>(.*?)</tr>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                sh.Rows.Add(Regex.Matches(tr.Groups[1].Value, @"<t[dh]\b[^>]*>(.*?)</t[dh]>", RegexOptions.IgnoreCase | RegexOptions.Singleline)
                    .Cast<Match>().Select(m => WebUtility.HtmlDecode(Regex.Replace(m.Groups[1].Value, "<[^>]+>", "")).Trim()).ToArray());
        }
        else
        {
            // One separator is chosen for the whole text: tab over semicolon over comma. A separator
            // inside double quotes belongs to the field.
            char sep = txt.Contains('\t') ? '\t' : (txt.Contains(';') ? ';' : ',');
            string ayr = Regex.Escape(sep.ToString());
            // Each match starts at line start or right after a separator. It is either a quoted
            // field, which may contain doubled quotes and have spaces around it, or a run of
            // non-separator characters. For a,"b,c",d the fields are a, b,c and d; outer quotes
            // are trimmed but inner doubled quotes stay doubled.
            string alan = "(?<=^|" + ayr + ")(?: *\"(?:[^\"]|\"\")*\" *|[^" + ayr + "]*)";
            // Lines split on CRLF or LF, and whitespace-only lines are dropped.
            foreach (var line in txt.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
                if (line.Trim().Length > 0)
                    sh.Rows.Add(Regex.Matches(line, alan).Cast<Match>().Select(x => x.Value.Trim().Trim('"')).ToArray());
        }
        // Text input always yields a single sheet named Sayfa1.
        return new List<XlsSheet> { sh };
    }
}
