/*
 * Builds a deterministic JSON form of objects so that two values can be compared by string
 * equality. Alanlar caches, per type, the public, readable, non-indexed instance properties in
 * metadata-token order. J serializes through one shared serializer. Its converter turns every
 * class reachable from Db in this assembly into a name-to-value dictionary built from that same
 * ordered property list.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Media;

// Tür alanlarını dolaşma ve kanonik JSON.
static class Kanon {
    /// <summary>
    /// Shared across threads; every read and write of this cache goes through the lock in Alanlar.
    /// </summary>
    static readonly Dictionary<Type, PropertyInfo[]> alanlar = new Dictionary<Type, PropertyInfo[]>();

    // public instance özellikleri, metadata sırasıyla
    public static PropertyInfo[] Alanlar(Type t) {
        PropertyInfo[] a;
        // On a miss the reflection result is computed and stored inside the lock, so each type is
        // scanned once. Ordering by MetadataToken gives a fixed order, since GetProperties alone
        // does not guarantee one.
        lock (alanlar) if (!alanlar.TryGetValue(t, out a))
            alanlar[t] = a = t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                              .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                              .OrderBy(p => p.MetadataToken).ToArray();
        return a;
    }

    /// <summary>
    /// Returns null when the type has no readable property named exactly "id"; Lww uses that null
    /// to tell keyed lists from the rest.
    /// </summary>
    public static PropertyInfo Id(Type t) { return Alanlar(t).FirstOrDefault(p => p.Name == "id"); }

    static JavaScriptSerializer Yeni() {
        var s = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        s.RegisterConverters(new[] { new Cevirici() });
        return s;
    }

    static readonly JavaScriptSerializer ser = Yeni();
    public static string J(object o) { return ser.Serialize(o); }

    class Cevirici : JavaScriptConverter {
        // Db'den referansla ulaşılan, bu derlemedeki türleri topla: alan / öğe türü.
        static Type[] Topla() {
            // Breadth-first walk from Db. Each property type and its generic arguments (for
            // example the T of a List<T>) that is a class in Db's assembly is recorded once and
            // queued, so its own properties are walked too.
            var sonuc = new List<Type>(); var kuyruk = new Queue<Type>(new[] { typeof(Db) });
            while (kuyruk.Count > 0) foreach (var pr in Alanlar(kuyruk.Dequeue())) {
                var ilgili = (new[] { pr.PropertyType })
                    .Concat(pr.PropertyType.IsGenericType ? pr.PropertyType.GetGenericArguments() : new Type[0]);
                foreach (var tip in ilgili)
                    if (tip.IsClass && tip.Assembly == typeof(Db).Assembly && !sonuc.Contains(tip)) { sonuc.Add(tip); kuyruk.Enqueue(tip); }
            }
            return sonuc.ToArray();
        }
        static readonly Type[] turler = Topla();
        public override IEnumerable<Type> SupportedTypes { get { return turler; } }
        public override object Deserialize(IDictionary<string, object> d, Type t, JavaScriptSerializer s) { throw new NotSupportedException(); }
        public override IDictionary<string, object> Serialize(object o, JavaScriptSerializer s) {
            var d = new Dictionary<string, object>();
            // Keys follow Alanlar order, so the property order in the output does not depend on
            // reflection order.
            foreach (var p in Alanlar(o.GetType())) d[p.Name] = p.GetValue(o, null);   // yalnız public alanlar
            return d;
        }
    }
}
