using System;

// Tarama sıklığı (v9.3): kullanıcı bir süredir boştaysa tarama en çok AraSn'de bir yapılır.
internal static class Dinlen
{
    public const int BostaMs = 60000;     // bu kadar süre dokunulmadıysa kullanıcı başında değil sayılır
    public const int AraSn = 30;          // boştayken en çok bu sıklıkta okunur

    /// <summary>bostaMs: boşta geçen süre (ms).
    /// sonOkuma/simdi: son okumanın ve şimdinin zaman damgaları.</summary>
    public static bool Atla(uint bostaMs, DateTime sonOkuma, DateTime simdi)
    {
        // Example: idle for 90 s with the last read 10 s ago skips the scan. Once 30 s have passed
        // it runs again.
        if (bostaMs < BostaMs) return false;
        return (simdi - sonOkuma).TotalSeconds < AraSn;
    }
}
