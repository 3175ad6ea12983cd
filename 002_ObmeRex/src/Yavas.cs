/*
 * Gathers counts, totals and maxima of slow durations per name under one lock. Run times work and
 * passes it to TurBitti, which adds kept times to turMs. Beat takes and resets that total so each
 * long gap between beats splits into the whole freeze and the part no measured turn accounts for.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

internal static class Yavas {
	public const int Esik = 1000;
	public const int BeatMs = 250;
	public const string Freeze = "Pencere donması";
	public const string Olculmeyen = "Pencere donması (ölçülmeyen iş)";
	public const string Uyku = "2 dakikadan uzun ara (uyku olabilir)";
	public static void Record(string what, long ms) {
		// Eşik altı süreler tutulmaz.
		if (ms < Esik) return;
		lock (stats) {
			Stat s;
			if (!stats.TryGetValue(what, out s)) stats[what] = s = new Stat();
			s.N++; s.Sum += ms; if (ms > s.Max) s.Max = ms;
		}
	}
	static long lastBeat, turMs;
	static int beats;
	public static void Beat(long nowMs) {
		beats++;
		long d = nowMs - lastBeat;
		bool ilk = lastBeat == 0; lastBeat = nowMs;
		// For example, beats at 1000 and 3000 ms with 1200 ms of measured turns give d=2000. That
		// yields a freeze of 1750 and an unmeasured 550, which Record drops as below Esik.
		long tur = Interlocked.Exchange(ref turMs, 0);
		// Donmanın tamamı ve ölçülen turlar düşüldükten sonra kalan kısmı ayrı adlarla tutulur.
		if (!ilk && d >= BeatMs + Esik && d < 120000) { Record(Freeze, d - BeatMs); Record(Olculmeyen, d - BeatMs - tur);
	}
	}
	public static bool HasNew { get { lock (stats) return stats.Count > 0; } }
	public static int Count { get { lock (stats) return stats.Values.Sum(s => s.N); } }
	static string Sn(long ms) { return (ms / 1000.0).ToString("0.0", U.TR) + " sn"; }
	public static string Summary() {
		lock (stats) return stats.Count == 0 ? null : string.Join("\n",
			stats.OrderByDescending(x => x.Key == Freeze).ThenByDescending(x => x.Value.Sum)
				.Select(x => x.Key + ": " + x.Value.N + " kez, en uzun " + Sn(x.Value.Max) + ", toplam " + Sn(x.Value.Sum)));
	}
	public static string Title() { return Count + " yavaş tur / pencere donması"; }
	public static void MarkSent() { lock (stats) stats.Clear(); }
	public static void Run(string what, Action work) {
		Stopwatch sw = Stopwatch.StartNew();
		int ilkBeat = beats;
		try { work(); } finally { TurBitti(what, sw.ElapsedMilliseconds, beats - ilkBeat); }
	}
	static readonly Dictionary<string,Stat> stats = new Dictionary<string,Stat>();
	class Stat { public int N; public long Max; public long Sum; }
	public static void TurBitti(string what, long ms, int beatFark) {
		// Work spanning more than one beat is not recorded. Work of two minutes or more goes under
		// Uyku with the work name appended.
		if (beatFark > 1) return;
		if (ms >= 120000) { Record(Uyku + ": " + what, ms); return; }
		Record(what, ms); Interlocked.Add(ref turMs, ms);
	}
}
