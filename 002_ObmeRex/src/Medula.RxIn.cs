using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

    static partial class Medula
    {
        public static string WritableHtml(DateTime? next, DateTime today)
        {
            // Randevu sütunu: tarih gelecekteyse tarih ve kaç gün kaldığı yazılır; tarih bugün
            // veya daha önceyse "Yazılabilir" yazılır; randevu yoksa hücre boş kalır.
            if (!next.HasValue) return "";
            // Both values are cut to whole dates, so the difference is whole days; for example,
            // next 12.03 and today 10.03 give 2, so "2 Gün".
            int d = (int)(next.Value.Date - today.Date).TotalDays;
            // Past dates also count as dispensable, not only today.
            if (d <= 0) return "Yazılabilir";
            // DayOfWeek runs from Sunday as 0, so TrDays must hold seven names starting with
            // Sunday.
            return next.Value.ToString("dd.MM.yyyy") + "<br>" + d + " Gün <small>" + TrDays[(int)next.Value.DayOfWeek] + "</small>";
        }

        // MEDULA penceresindeki belgelerde reçete/barkod listesini arar; bulunursa belgenin
        // ekran alanını da doldurur.
        public static Rx ReadRxIn(IntPtr top, uint timeoutMs)
        {
            if (top == IntPtr.Zero) return null;
            var handles = new List<IntPtr>();
            List<dynamic> docs;
            // If Docs throws, the Krom path is never tried.
            try { docs = Docs(timeoutMs, top, handles); } catch { return null; }
            for (int i = 0; i < docs.Count; i++)
            {
                Rx rx = RxIn(docs[i], 0);
                if (rx == null) continue;
                RECT r;
                // handles[i] is taken to be the window of docs[i], so Docs must keep both lists in
                // the same order.
                if (GetWindowRect(handles[i], out r))
                    rx.Area = Rectangle.FromLTRB(r.L, r.T, r.R, r.B);
                rx.Top = top;
                return rx;
            }
            // belgelerde bulunamadi: uygunsa Krom yoluyla okunur
            try
            {
                return Krom.Eligible(top) ? Krom.ReadRx(top) : null;
            }
            catch
            {
                return null;
            }
        }
        static Rx RxHeadIn(dynamic docObj, int depth)
        {
            try
            {
                var r = ParseRxHtml((string)(docObj.body.outerHTML));
                if (r.Head) return r;
            }
            catch { }
            // The body is checked down to depth 4, but frames are not opened below that.
            if (depth > 3) return null;
            try
            {
                dynamic frames = docObj.frames;
                int n = (int)frames.length;
                for (int i = 0; i < n; i++)
                {
                    try
                    {
                        var r = RxHeadIn(frames.item(i).document, depth + 1);
                        if (r != null) return r;
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }
        // reçete tablosunun günlük için özeti
        public static string RxNote(Rx rx)
        {
            if (rx == null || !rx.Head) return "reçete tablosu: başlık yok";
            return "reçete tablosu: başlık var, " + rx.HeadRows + " satır, hücre: " +
                (rx.RowCells.Count > 0 ? string.Join("/", rx.RowCells) : "-") +
                ", gereken: " + rx.HeadNeed + ", dolu satır: " + rx.HeadFilled +
                (rx.Bilinmeyen.Count > 0 ? ", listede bulunmayan barkod: " + rx.Bilinmeyen.Count + " (hane " + string.Join("/", rx.Bilinmeyen.Take(6)) + ")" : "");
        }

        static Rx RxIn(dynamic docObj, int depth)
        {
            // önce gövdenin kendisini dene, olmadı alt karelere in
            try
            {
                string tbl = (string)(docObj.body.outerHTML);
                // yalnızca Verilebilecek Adet/Barkod başlıkları olan ve ilaç içeren tablo kabul edilir
                if (tbl != null && tbl.IndexOf("Verilebilece", StringComparison.OrdinalIgnoreCase) >= 0
                    && tbl.IndexOf("Barkod", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Rx rh = ParseRxHtml(tbl);
                    // A table with the headers but no drugs is skipped, and its frames are still
                    // searched.
                    if (rh.Drugs.Count > 0) return rh;
                }
            }
            catch { }
            if (depth > 3) return null;
            try
            {
                dynamic frames = docObj.frames;
                int n = (int)frames.length;
                for (int i = 0; i < n; i++)
                {
                    try
                    {
                        var r = RxIn(frames.item(i).document, depth + 1);
                        if (r != null) return r;
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }
    }
