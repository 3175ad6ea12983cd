// STAND-IN for the Windows OCR engine (Windows.Media.Ocr.OcrEngine with the Turkish language, a
// Windows Runtime API) that EkranOcr hands the captured window image to. There is no Windows
// Runtime here, so the engine cannot be created: it recognises nothing and says why.
// Compiled into ObmeRex by a <Compile Include="..\stubs\OcrMotoru.cs" Link="stubs\OcrMotoru.cs" />
// line in 002_ObmeRex/ObmeRex.csproj.
using System.Collections.Generic;
using System.Drawing;

static class OcrMotoru
{
    // Motor kurulamıyorsa nedeni; kurulabiliyorsa null
    public static string Neden { get { return "Windows yazı tanıma (Windows.Media.Ocr) bu sistemde yok"; } }

    public static bool Var { get { return Neden == null; } }

    // Görüntüdeki sözcükler (görüntüye göre konumlarıyla); tanınamazsa null ve nedeni
    public static List<EkranOcr.Word> Tani(Bitmap resim, int timeoutMs, out string neden)
    {
        neden = Neden;
        return null;
    }
}
