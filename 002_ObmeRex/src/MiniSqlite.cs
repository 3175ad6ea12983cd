/*
 * Loads a SQLite database image from a byte array into an in-memory winsqlite3 connection and
 * reads query results as rows of boxed values. The constructor opens the connection and hands it a
 * copy of the bytes. Satirlar then prepares, steps and finalizes one statement per enumeration,
 * and TabloVar is built on top of it. The native handle and the unmanaged buffer belong to the
 * instance until Dispose releases them. A small sheet holder with a name and string rows is
 * declared alongside.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Hesabın SQLite veritabanını bellekteki bayt bloğundan okumak için winsqlite3
/// P/Invoke sınırı: sqlite3_open_v2 :memory: + sqlite3_deserialize, ardından
/// sqlite3_prepare_v2, sqlite3_step, sqlite3_column_*, sqlite3_finalize,
/// sqlite3_errmsg. Paketsiz kurulumda dll-yok durumu Türkçe mesaj olarak verilir.
/// </summary>
internal sealed class MiniSqlite : IDisposable {
    const string Dll = "winsqlite3.dll";
    [DllImport(Dll, EntryPoint = "sqlite3_open_v2",
        CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_open_v2(byte[] f, out IntPtr db, int flags,
        IntPtr vfs);

    [DllImport(Dll, EntryPoint = "sqlite3_deserialize",
        CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_deserialize(IntPtr db, byte[] schema,
        IntPtr data, long size, long bufSize, int flags);

    [DllImport(Dll, EntryPoint = "sqlite3_prepare_v2",
        CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int n,
        out IntPtr st, IntPtr tail);

    [DllImport(Dll, EntryPoint = "sqlite3_step",
        CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_step(IntPtr st);

    [DllImport(Dll, EntryPoint = "sqlite3_column_count",
        CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_column_count(IntPtr st);

    [DllImport(Dll, EntryPoint = "sqlite3_column_type",
        CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_column_type(IntPtr st, int i);

    [DllImport(Dll, EntryPoint = "sqlite3_column_int64",
        CallingConvention = CallingConvention.StdCall)]
    static extern long sqlite3_column_int64(IntPtr st, int i);

    [DllImport(Dll, EntryPoint = "sqlite3_column_double",
        CallingConvention = CallingConvention.StdCall)]
    static extern double sqlite3_column_double(IntPtr st, int i);

    [DllImport(Dll, EntryPoint = "sqlite3_column_blob",
        CallingConvention = CallingConvention.StdCall)]
    static extern IntPtr sqlite3_column_blob(IntPtr st, int i);

    [DllImport(Dll, EntryPoint = "sqlite3_column_bytes",
        CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_column_bytes(IntPtr st, int i);

    [DllImport(Dll, EntryPoint = "sqlite3_finalize",
        CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_finalize(IntPtr st);

    [DllImport(Dll, EntryPoint = "sqlite3_close",
        CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_close(IntPtr db);

    [DllImport(Dll, EntryPoint = "sqlite3_errmsg",
        CallingConvention = CallingConvention.StdCall)]
    static extern IntPtr sqlite3_errmsg(IntPtr db);

    IntPtr db;
    IntPtr mem;
    public MiniSqlite(byte[] data) {
        try {
            // Flags 0x06 are the SQLite read-write and create open flags; a missing winsqlite3.dll
            // surfaces here as DllNotFoundException on the first native call.
            if (sqlite3_open_v2(Z(":memory:"), out db, 0x06, IntPtr.Zero) != 0)
                throw new InvalidOperationException("SQLite açılamadı");
        } catch (DllNotFoundException) {
            throw new InvalidOperationException(
                "Bu Windows sürümünde gereken veritabanı bileşeni (winsqlite3) yok; "
                + "Windows 10 ya da yenisi gerekir.");
        }
        // Bayt bloğu yönetilmeyen belleğe kopyalanıp sqlite'a verilir; Dispose'da boşaltılır.
        mem = Marshal.AllocHGlobal(data.Length);
        Marshal.Copy(data, 0, mem, data.Length);
        // Flag 0x04 is the SQLite read-only deserialize flag, and the free-on-close flag is not
        // set, so SQLite never frees mem; it must stay allocated until the connection closes.
        int rc = sqlite3_deserialize(db, Z("main"), mem, data.Length,
            data.Length, 0x04);
        if (rc != 0)
            throw new InvalidOperationException("Veritabanı açılamadı (" + rc
                + ")");
    }

    /// <summary>
    /// The native functions read these byte arrays as C strings, so the terminating NUL is
    /// required; prepare_v2 is given -1 as the length and reads up to it.
    /// </summary>
    static byte[] Z(string s) {
        return System.Text.Encoding.UTF8.GetBytes(s + "\0");
    }


    /// <summary>Metin sütunları UTF-8 önce; geçersiz UTF-8 olursa
    /// CP-1254 (eski/karışık DB'ler).</summary>
    static readonly System.Text.Encoding Utf8Kesin =
        new System.Text.UTF8Encoding(false, true);
    static readonly System.Text.Encoding Eski =
        System.Text.Encoding.GetEncoding(1254);

    /// <summary>
    /// Nothing runs until enumeration starts, so prepare errors appear on the first MoveNext, not
    /// at the call. Each row gets a fresh array, so callers may keep rows.
    /// </summary>
    public IEnumerable<object[]> Satirlar(string sql) {
        IntPtr st; int rc;
        if (sqlite3_prepare_v2(db, Z(sql), -1, out st, IntPtr.Zero) != 0)
            throw new InvalidOperationException("Veritabanı sorgusu: "
                + Marshal.PtrToStringAnsi(sqlite3_errmsg(db)));
        try {
            // Step result 100 means a row is ready, and 101 means the statement is done; any other
            // code ends the loop and throws below.
            while ((rc = sqlite3_step(st)) == 100) {
                int n = sqlite3_column_count(st);
                object[] r = new object[n];
                for (int i = 0; i < n; i++) {
                    switch (sqlite3_column_type(st, i)) {
                    // Column type codes: 1 integer becomes long, 2 float becomes double, and 5
                    // becomes null; text (3) and blob (4) both fall to default and come back as
                    // strings.
                    case 1: r[i] = sqlite3_column_int64(st, i); break;
                    case 2: r[i] = sqlite3_column_double(st, i); break;
                    case 5: r[i] = null; break;
                    default:
                        IntPtr b = sqlite3_column_blob(st, i);
                        int len = sqlite3_column_bytes(st, i);
                        byte[] bb = new byte[len];
                        // SQLite may return a null pointer for a zero-length value, so the copy is
                        // skipped and an empty array is decoded.
                        if (len > 0) Marshal.Copy(b, bb, 0, len);
                        try {
                            // The strict encoder throws on invalid bytes instead of substituting,
                            // which triggers the fallback.
                            r[i] = Utf8Kesin.GetString(bb);
                        } catch (System.Text.DecoderFallbackException) {
                            r[i] = Eski.GetString(bb);
                        }
                        break;
                    }
                }
                yield return r;
            }
            if (rc != 101) throw new InvalidOperationException("Veritabanı okunamadı (" + rc + ")");
        } finally {
            // This also runs when a caller stops early, because leaving a foreach disposes the
            // iterator.
            sqlite3_finalize(st);
        }
    }

    public bool TabloVar(string ad) {
        // Quotes are doubled so the name stays one SQL literal, e.g. O'Brien becomes 'O''Brien'.
        // Returning inside the loop finalizes the statement through the iterator's finally.
        foreach (object[] r in Satirlar(
            "select count(*) from sqlite_master where type='table' and name='"
            + ad.Replace("'", "''") + "'"))
            return (long)r[0] > 0;
        return false;
    }

    public void Dispose() {
        // The connection is closed before mem is freed, because SQLite may use the buffer until
        // close; each handle is zeroed so a second Dispose does nothing.
        if (db != IntPtr.Zero) { sqlite3_close(db); db = IntPtr.Zero; }
        if (mem != IntPtr.Zero) { Marshal.FreeHGlobal(mem); mem=IntPtr.Zero; }
    }
}
/// <summary>
/// Holds one named sheet as a list of string rows; nothing here enforces equal row lengths.
/// </summary>
internal class XlsSheet {
    public string Name = "";
    public List<string[]> Rows = new List<string[]>();
}
