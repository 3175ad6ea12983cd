/*
 * Holds the program's fixed version data and release history for display elsewhere, in a static
 * class that is never instantiated. The Version constant serves on its own and also labels the
 * newest row of Notes, so the top release note always carries the current version string.
 * BuildDate is not stored anywhere; each read asks the file system for the running executable's
 * last-write time. The Demo flag is the only member that can change at run time. Every other
 * member is either const or readonly.
 */
using System;
using System.Windows.Forms;

/// <summary>Sürüm notları. Her yayından sonra buraya bir satır eklenir.</summary>
internal static class AppInfo
{
    /// <summary>
    /// As a const, this string is written into every place that uses it when the program is
    /// compiled. It also appears as the first cell of the top row of Notes. Changing it therefore
    /// relabels the newest note, while every older row keeps its own literal version text.
    /// </summary>
    public const string Version = "9.46";
    /// <summary>
    /// Demo starts as false and stays that way until some code assigns it. Because it is a plain
    /// static field, any code in the process can change it, and every reader sees that one shared
    /// value. It is neither const nor readonly.
    /// </summary>
    public static bool Demo;                                      // tanıtım/afiş için sahte hastalarla gösterim, kaydetmez

    /// <summary>
    /// The value is set to true when the type is initialised and cannot be reassigned afterwards,
    /// because the field is readonly. Unlike Version, it is a field and not a const, so readers
    /// load it at run time rather than having the value copied in when they are compiled.
    /// </summary>
    public static readonly bool LocalOnly = true;


    /// <summary>EXE'nin derlendiği/güncellendiği tarih (dosya değiştirme zamanından)</summary>
    public static string BuildDate
    {
        // Nothing is cached here, so each read makes a fresh file-system call on the executable
        // path. Replacing or touching the executable file changes the value returned on the next
        // read, without the program needing a restart.
        get
        {
            // The custom format gives a two-digit day, a two-digit month and a four-digit year,
            // joined by literal dots, so day 7 of month 3 shows as 07.03 followed by the year. Any
            // exception from the path lookup, the file query or the formatting is swallowed. In
            // that case the property returns an empty string instead of throwing, so callers must
            // expect an empty result.
            try { return System.IO.File.GetLastWriteTime(Application.ExecutablePath).ToString("dd.MM.yyyy"); }
            catch { return ""; }
        }
    }

    // [sürüm, tarih, özet] — en yenisi ÜSTTE
    public static readonly string[][] Notes = new string[][]
    {
        new[] { Version, "Aralık 2026",
            "Medula'dan \"Borca yaz\" derken borç, hastanın aile hesabındaki bir yakınına da yazılabilir: yakınlar hasta listesinde \"Yakını\" olarak çıkar, açıklamaya hastanın adı eklenir." },
        new[] { "9.45", "Aralık 2026",
            "Başka bir veresiye programından geçiş: \"Veri al / ver\" menüsünden eski programın yedek dosyası (.exa) seçilince bütün hastalar, borçlar ve tahsilatlar kendi tarihleriyle ObmeRex'a aktarılır." },
        new[] { "9.44", "Aralık 2026",
            "Kayıtlar artık arka planda diske yazılıyor; büyük veride kaydederken pencerenin takılması azalır.\n" +
            "Ekranda kesik sütunlar ve taşan yazılar düzeltildi; koyu temada açılır listeler beyaz kenarsız.\n" +
            "Hasta kartı sadeleşti: sekmeler daha belirgin, borç grafiği en yüksek borcu yazıyor, Düzenle / Sil düğmeleri yalnız bir işlem seçiliyken çıkıyor.\n" +
            "Görüş ve destek pencereleri sadeleşti." },
        new[] { "9.43", "Aralık 2026",
            "Aynı ilacın farklı kutu boyu (ör. 30'luk yerine 20'lik) artık aynı ilaç sayılır; hasta kartında gereksiz \"gecikti\" uyarısı çıkmaz.\n" +
            "Bilgisayarda başka bir veresiye programı kuruluysa ObmeRex artık onunla karışmadan açılır ve kurulur." },
        new[] { "9.42", "Aralık 2026",
            "\"⏰ Hatırlat\" düğmesi artık bütün otomasyonlarda reçete kaydedilmeden de çıkar; hızlı seçime \"+1 gün\" ve \"+2 gün\" eklendi.\n" +
            "Emanet ilaç verilirken kutuların karekodu okutulabilir; hangi kutunun verildiği hasta kartında \"Bekleyen ilaçlar\" sekmesinde görünür.\n" +
            "İkinci bilgisayarı bağlarken veri ana bilgisayarda kendiliğinden C:\\ObmeRexOrtak klasörüne alınır (gerekirse bir kez sorulur).\n" +
            "RxMedia reçetelerinde ilaç adı barkoddan daha iyi bulunur.\n" +
            "Hasta sayısı çok olan eczanelerde 15 dakikada bir olan kısa takılma giderildi." },
        new[] { "9.41", "Aralık 2026",
            "Medula reçete ekranında \"⏰ Hatırlat\" düğmesi: ilacın günü henüz gelmediyse tarih ve saat seçin; o gün reçeteyi yeniden girmeniz için hasta adı, reçete numarası ve günü gelmeyen ilaçlarla hatırlatma çıkar. Tarih, ilacın verilebileceği günden kendiliğinden önerilir.\n" +
            "RxMedia'da Medula ilaç listesi tablosu boş görünüyorsa artık ekrandan okunuyor." },
        new[] { "9.40", "Aralık 2026",
            "Alacak tutarını gizleme: hasta listesinin üstündeki \"Alacak\" kartına tıklayınca toplam alacak yıldızla gizlenir, yeniden tıklayınca görünür. Seçiminiz hatırlanır.\n" +
            "Yeni (Chrome tabanlı) Medula reçete ekranında depo sipariş sepeti düğmesi artık çıkıyor; ilaç tablosu doğru okunuyor.\n" +
            "Görünmeyen ya da boş Medula penceresi artık \"yanıt vermedi\" diye bildirilmiyor." },
        new[] { "9.39", "Aralık 2026",
            "Hızlandırma: iki bilgisayarlı eczanede yeni sürümün ortak klasöre kopyalanması ve oradan alınması artık arka planda yapılır; program bu sırada takılmaz.\n" +
            "Medula'da işi bitmiş (\"Reçete Sonlandırıldı\") reçete sayfası artık okuma sorunu diye bildirilmiyor." },
        new[] { "9.38", "Aralık 2026",
            "Saatli görev: eczane görevine saat ekleyebilirsiniz; saati gelince görev yapılmadıysa saatin yanında bildirim çıkar (tıklayınca görev listesi açılır).\n" +
            "Yeni örnek görevler: eksik listesi ve depo siparişi, Medula'da yarım kalan reçeteler, emanet ilaçlar (her gün), ilaç iadeleri (her ayın 25'i). Miad kontrolü her ayın 1'ine alındı; buzdolabı örneği kaldırıldı (değiştirdiğiniz görevlere dokunulmaz).\n" +
            "\"Borç yaz\"da hazır kalemler: \"+ Reçete\", \"+ Katkı payı\", \"+ Muayene\" ile adı tek tıkla yazılır, yalnız tutarı girersiniz." },
        new[] { "9.37", "Aralık 2026",
            "Eczane görevleri: günlük, haftalık ve aylık işler (soğuk zincir sıcaklığı, kasa sayımı, miad kontrolü, stok sayımı gibi örneklerle gelir; değiştirip silebilirsiniz) Bugün panosunda hatırlatılır; \"Yapıldı\" deyince o dönem için kapanır. Panodaki \"✅ Eczane görevleri\" düğmesinden açılır.\n" +
            "\"Borç yaz\"da ürün adı artık zorunlu değil: reçete tutarı, katkı payı, muayene ücreti gibi tutarları ad yazmadan ekleyebilirsiniz.\n" +
            "Hızlandırma: iki bilgisayarlı eczanede ortak klasör eşitlemesi arka planda yapılır, pencere takılmaz.\n" +
            "RxMedia reçetelerinde ilaç adı barkoddan bulunur; ilacı teslim alan kişinin adı (\"Tes. Al\") hasta adı sanılmaz.\n" +
            "Otomasyon ekranı uzun süre okunamazsa bu, ObmeRex ekibine kendiliğinden bildirilir (hasta bilgisi gönderilmez)." },
        new[] { "9.36", "Aralık 2026",
            "Okuma sorunu bildirimleri: Medula'yı içinde açan otomasyonlarda (RxMedia) henüz ilaç girilmemiş boş reçete artık okuma sorunu diye bildirilmiyor; okunamayan reçete bildirimlerine sorunu bulmamızı kolaylaştıran ek bilgi (yalnız sayılar) eklendi." },
        new[] { "9.35", "Aralık 2026",
            "Ekrandan okuma: Medula'yı içinde açan otomasyonlarda (RxMedia) reçetenin altındaki toplam ve düğme satırları artık ilaç adlarının bulunmasını engellemiyor." },
        new[] { "9.34", "Kasım 2026",
            "Destek: \"Destek talebi\" penceresine WhatsApp hattı eklendi; beklemek istemezseniz tıklayıp ObmeRex ekibine WhatsApp'tan yazabilirsiniz.\n" +
            "Ekrandan okuma: Medula'yı içinde açan otomasyonlarda (RxMedia) reçetedeki ilaç adları, sütun başlığı okunamasa da bulunur; yavaş bilgisayarlarda ekran okumasına daha uzun süre tanınır.\n" +
            "Okuma sorunu bildirimleri: Medula'nın reçete hata listesi gibi ilaç listesi olmayan sayfaları ve okunurken küçültülen pencere artık bildirilmez; bildirimlere ekran başlıklarından yalnız bilinen ekran sözleri yazılır (hasta ya da hekim adı karışmaz)." },
        new[] { "9.33", "Kasım 2026",
            "Hızlandırma: hasta sayısı çok olan eczanelerde ekranın yenilenmesi ve kaydetme belirgin biçimde hızlandı; otomasyon ekranları artık ana pencereyi bekletmeden okunur, bilgisayara dokunulmuyorsa daha seyrek okunur.\n" +
            "Açılışta daha az bildirim: program açılınca çıkan bildirimler tek bildirimde toplanır, Bugün panosunda yazanlar ayrıca gösterilmez. \"İlaç hatırlatmaları\" penceresi artık açılışta kendiliğinden gelmez; isteyen Ayarlar → Hatırlatmalar'dan yeniden açar.\n" +
            "Uzaklaşan hastalar: düzenli gelip bir süredir uğramayan hastalar listelenir (İlaçlar menüsü), isterseniz tek tıkla mesaj hazırlanır.\n" +
            "Ödeme sözü: hastanın \"şu gün öderim\" dediği tarih yazılır (alttaki 📅 Taksit/Söz); o güne kadar borç mesajı gitmez, günü gelince Bugün panosunda görünür.\n" +
            "Mesajda IBAN: Ayarlar'a IBAN yazılırsa borç ve taksit mesajlarına eklenir.\n" +
            "Medula'da ilaç girilmemiş boş reçete \"okunamadı\" diye bildirilmez. Ekrandan okunan Medula penceresinde otomatik okuma düzeltildi." },
        new[] { "9.32", "Kasım 2026",
            "Raporlu ilaçlar: aylık raporlu ilaç, alımdan 46 gün sonra hatırlatma listesinden düşüyordu; artık günü 90 gün geçene kadar (3–4 ay önce alınmış ilaç da) listede kalır, süre Ayarlar → Hatırlatmalar'dan değişir. Otomatik WhatsApp'ın sınırı aynı kaldı. Medula'da bazı otomasyonlarda aynı reçetenin ikinci ilacı okunmuyordu, düzeltildi. Son alımı raporsuz olan ilaç da takipte kalır. Günü geçmiş ilacın sarı \"Yazılabilir\" yazısı, yerine başka ilaç verilmiş sanılmaz.\n" +
            "Aynı isimli hastalar: Medula'daki hasta artık yalnız adına bakılarak kayıtlı hastayla eşleştirilmez. TC, doğum tarihi ya da telefon tutmuyorsa program bir kez sorar (aynı kişi / başka kişi). Borca yaz penceresinde başka kişi seçilebilir; Excel aktarmada belirsiz satır atlanır; otomasyondaki telefon yalnız kim olduğu kesinse yazılır.\n" +
            "Düzeltme: iki bilgisayardan biri şifresiz ya da başka anahtarla kaldıysa birlikte çalışmıyor ve sürekli hata yazıyordu; eczane şifresi aynıysa artık sormadan birleşir. Ortak klasöre yazma izni reddedilirse değişiklik bu bilgisayarda saklanır. Medula'daki sepet ve \"Borca yaz\" düğmeleri otomasyon yavaşken programı dondurmaz.\n" +
            "Taksitlendirme: hastanın borcu taksitlere bölünebilir (alttaki 📅 Taksitlendir). Ödemeler her zamanki gibi alınır, program en eski taksitten düşer; günü gelen ve geciken taksitler Bugün panosunda görünür, tek tıkla hatırlatma gönderilir. Otomatik taksit mesajı Ayarlar'dan açılır (başta kapalı). Faiz eklenmez, borç toplamı değişmez.\n" +
            "Açılışta bazen çıkan yanlış \"Veri program dışında değiştirilmiş\" uyarısı düzeltildi. İki bilgisayarda değişmeyen bir kaydın değişmiş sayılması da önlendi." },
        new[] { "9.31", "Kasım 2026",
            "İkinci bilgisayarı bağlarken \"erişim engellendi\" hatası düzeltildi: ana bilgisayara eski şifreyle açık kalan bağlantı kapatılıp yeni şifreyle bağlanılıyor; olmazsa nedeni ve ne yapılacağı yazılıyor. Üçüncü bilgisayarı bağlamak (ya da bağlama penceresini yeniden açmak) artık bağlı bilgisayarları koparmıyor.\n" +
            "Daha az şifre: \"Şifreyi hatırla\" işaretliyse ObmeRex şifre sormadan açılır; pencereyi kapatıp saat yanından yeniden açınca da şifre sorulmaz. Ayarlar → Eczane hesabı'ndan açılıp kapatılır. Personel tanımlı eczanelerde kimin girdiği yine sorulur.\n" +
            "Yeni kurulan programda ilk açılışta silinen bir kaydın ikinci bilgisayardan geri gelmesi düzeltildi.\n" +
            "İkinci bilgisayar ayarındaki eşitleme kutusu ters anlaşılıyordu: artık \"Diğer bilgisayarın değişiklikleri otomatik alınsın\" yazıyor, kapalıysa program uyarıyor.\n" +
            "Kayıt anında elektrik kesilirse veri dosyasının yarım kalması önlendi; yarım kalmış bir kayıt varsa program açılışta kurtarıyor.\n" +
            "Medula okuma: RxMedia'da ekrandan okunan listede dar sütunlar ve reçete ekranında biraz farklı yazılmış başlıklar da tanınıyor." },
        new[] { "9.29", "Kasım 2026",
            "Otomasyonun Medula penceresi takıldığında program artık donmuyor: Medula ayrı bir arka plan işinde okunuyor, ana pencere beklemiyor." },
        new[] { "9.28", "Kasım 2026",
            "İkinci bilgisayar: açılışta ana bilgisayara ulaşılamazsa program kendiliğinden bekler ve ulaşınca açılır (\"Tekrar dene\"ye basmak gerekmez); bilgisayar adı ağda bulunamazsa ağ adresiyle de dener. Ana bilgisayar ObmeRex açıkken uyku moduna girmez; ağ türü \"Ortak\"a dönerse ya da paylaşım kapanırsa uyarır." },
        new[] { "9.27", "Kasım 2026",
            "Medula Chrome'da ya da otomasyonun içindeki yeni tarayıcıda açıkken program artık donmuyor: sayfa arka planda okunuyor, ana pencere beklemiyor." },
        new[] { "9.26", "Kasım 2026",
            "Medula Chrome'da açıkken Chrome sayfanın içini göstermezse ObmeRex ekrandan okumayı dener. Küçültülmüş pencere ve ilaç geçmişi boş hasta artık okuma sorunu diye bildirilmiyor." },
        new[] { "9.25", "Kasım 2026",
            "Medula'da ilaç eklenmemiş boş reçete açıkken ObmeRex yanlışlıkla \"okuma sorunu\" bildirmiyor. İkinci bilgisayarı bağlarken ana bilgisayarın klasörü adıyla bulunamazsa ağ adresiyle de denenir; bağlanamazsa nedeni ve ne yapılacağı yazılır." },
        new[] { "9.24", "Kasım 2026",
            "Program artık donmuyor ve yavaşlamıyor: 9.22 ile gelen bir değişiklik, Medula'da ilaç listesi açık değilken otomasyonun sayfasını gereğinden çok kez okuyordu. Düzeltildi." },
        new[] { "9.23", "Kasım 2026",
            "İki bilgisayarlı eczanelerde ana bilgisayar kapanınca ya da ağ kopunca program artık donmaz. Çalışmaya devam edebilirsiniz: değişiklikler bu bilgisayarda saklanır, ana bilgisayara yeniden ulaşılınca kendiliğinden aktarılır. Program bu arada kapansa da değişiklikler kaybolmaz, sonraki açılışta aktarılır. Ayrıca program, kendisini yavaşlatan durumları ölçüp (hasta bilgisi olmadan) ObmeRex ekibine bildirir; böylece yavaşlıklar daha hızlı giderilir. Ana pencere küçültülmüşken çıkan uyarılar artık görünmez kalmaz (önceden İlaç hatırlatmaları gibi açık pencereler donmuş görünebiliyordu)." },
        new[] { "9.22", "Kasım 2026",
            "Giriş penceresine \"Şifreyi hatırla\" kutusu eklendi. İşaretlerseniz şifreniz yalnızca bu bilgisayarda, Windows korumasıyla saklanır; program güncellenince şifre sormadan kendiliğinden kapanıp yeniden açılır. Programı açarken şifre kutusu dolu gelir, \"Giriş\"e basmanız yeter. Medula'daki ilaç listesi tablosunun adı değişse de başlıklarından (İlaç Adı, Verilebileceği Tarih) tanınır. Medula penceresinin bir anlık takılması artık okuma sorunu diye bildirilmez. İçindeki tarayıcıyı okutmayan otomasyonlarda Medula ilaç listesi ekran görüntüsünden okunur (görüntü yalnız bellekte işlenir, kaydedilmez, gönderilmez). \"Giriş\"e basınca artık pencere donmuş gibi durmaz: program açılana kadar \"Hoş geldiniz\" karşılama ekranı görünür (açılış süresi uzamaz)." },
        new[] { "9.21", "Kasım 2026",
            "ObmeRex ekibiyle yazışma: görüş ve destek taleplerinize gelen cevapları sol alttaki \"Görüş\" düğmesinde okuyup cevap yazabilirsiniz; yeni cevap gelince düğmede sayı ve saat yanında bildirim çıkar. Yazışmaya görsel (ekran görüntüsü) ekleyebilirsiniz: göndermeden önce hasta bilgisi olan yerleri fareyle karalarsınız. ObmeRex ekibi gerektiğinde programınızın hemen güncellenmesini isteyebilir (güncelleme program boştayken yapılır)." },
        new[] { "9.20", "Kasım 2026",
            "Sol menünün altına \"Destek\" düğmesi eklendi: ne konuda yardım istediğinizi ve telefonunuzu yazın, ObmeRex ekibi sizi arasın. Yazdığınız metindeki hasta bilgileri gönderilmeden silinir." },
        new[] { "9.19", "Kasım 2026",
            "Programın içindeki tarayıcıda (ör. RxMedia) ilaç listesi olmayan bir sayfa açıkken ya da sayfa okunurken değiştiğinde yanlışlıkla \"okuma sorunu\" bildirilmiyor. Eski altyapıda tanınmayan Medula sayfası için bildirime sayfa yolu ve tablo adları eklendi (hasta bilgisi yok)." },
        new[] { "9.18", "Kasım 2026",
            "Chrome ya da Edge'de Medula'nın ilaç listesi olmayan bir sayfası (menü, arama) açıkken yanlışlıkla \"okuma sorunu\" bildirilmiyor. Bildirime sayfada ilaç listesi olup olmadığı da eklendi." },
        new[] { "9.17", "Kasım 2026",
            "Düzeltme: iki bilgisayarlı eczanede açılışta çıkan yanlış \"Zincir mührü uyarısı\" giderildi (eşitlemede işlem geçmişindeki aynı satır çoğalıyordu ve birleşen veri mühürlenmeden yazılıyordu; kayıtlarınızda sorun yoktu). Gerçekten silinen ya da değiştirilen satır yine yakalanır. Chrome'da açılan Medula'da ilaç listesi artık okunur; Chrome ve programların içindeki gömülü tarayıcılar sayfayı daha eksiksiz verir." },
        new[] { "9.16", "Kasım 2026",
            "RxMedia gibi programların içindeki Medula sayfasında ilaç listesi artık okunabilir: bu programların gömülü tarayıcısı tabloyu farklı biçimde bildiriyordu. Okunamazsa panele daha ayrıntılı teşhis gider (yalnız sayılar, hasta bilgisi yok)." },
        new[] { "9.15", "Kasım 2026",
            "Düzeltme: bazı bilgisayarlarda Windows Defender ObmeRex'u yanlışlıkla tehdit sanıp karantinaya alabiliyordu. Program artık her açılışta otomatik açılış kaydını yeniden yazmıyor; yalnız gerektiğinde (program dosyası değiştiyse) günceller." },
        new[] { "9.14", "Kasım 2026",
            "Ekranı öğrenen okuyucu artık otomasyon ekranına doğrudan çizilmiş yazıları da okur (Windows'un kendi Türkçe yazı tanıması). Böylece etiketleri Windows'a bildirilmeyen otomasyonlarda da hasta adının ve tutarın yerini öğrenebilir. Ekran görüntüsü yalnız bellekte işlenir; hiçbir yere kaydedilmez ve gönderilmez." },
        new[] { "9.13", "Kasım 2026",
            "Düzeltme: iki bilgisayarlı eczanede, bilgisayarlardan birinde eski bir ObmeRex sürümü çalıştıysa açılışta yanlışlıkla \"Zincir mührü uyarısı\" çıkıyordu; kayıtlarda sorun yoktu. Gerçekten değiştirilen ya da silinen satır yine yakalanır. İkinci bilgisayarda depo sipariş sepeti, Medula renklendirmesi, otomatik raporlu ilaç kaydı ve hasta kartı da çalışır (yalnız otomatik WhatsApp ana bilgisayarda kalır)." },
        new[] { "9.12", "Kasım 2026",
            "İkinci bilgisayarı kodla bağlama. Ana bilgisayarda Ayarlar → Eczanedeki 2. bilgisayar → \"➕ İkinci bilgisayarı bağla\": program Windows paylaşımını kendisi hazırlar ve 6 haneli kod gösterir. İkinci bilgisayarda ilk açılışta (ya da aynı Ayarlar sayfasında) \"Ana bilgisayara bağlan\" → kodu yazın. Windows ayarı, şifre ya da klasör aramak gerekmez. İki bilgisayarlı eczanede bir bilgisayar güncellenince diğeri yarım dakika içinde görür ve 30 saniye boşta kalınca güncellenir; \"⬆ Güncellemeleri denetle\" ortak klasöre de bakar ve hemen günceller. Borç yazma satırındaki \"Otomasyon\" düğmesi artık her otomasyonda çalışmayı öğrenir: tutarı elle yazıp kaydettiğiniz birkaç borçtan (3 farklı tutar) tutarın ekrandaki yerini öğrenir, ilk kullanımda \"Bu tutar doğru mu?\" diye sorar. Bir otomasyonda öğrenilen yerler en az iki eczanede doğrulanınca aynı otomasyonu kullanan eczanelere de gelir (yalnız ekrandaki etiket paylaşılır; hasta bilgisi ve tutar gitmez). RxMedia gibi programların içindeki Medula sayfası daha iyi okunur." },
        new[] { "9.11", "Kasım 2026",
            "Yeni görünüm (Aurora): koyu zemin üzerinde yumuşak renkler, hastanın borcu büyük rakamla ve son hareketlere göre küçük bir seyir çizgisiyle gösterilir.\n" +
            "Yeni düzen: hasta listesi sağda; borç yazma, ödeme alma ve WhatsApp satırı hareket listesinin hemen altında.\n" +
            "Soldaki menü düğmelerinin adı her zaman yazılı (küçük pencerede de), okuması kolay.\n" +
            "Yeni: \"⬆ Güncellemeleri denetle\" (Ayarlar menüsü ve Ayarlar → Sistem). Yeni sürüm varsa hemen indirir; \"Evet\" derseniz program kendini güncelleyip yeniden açılır.\n" +
            "Düzeltme: iki bilgisayarlı eczanede, eski sürümde kalmış bilgisayar diğerini eski sürüme geri döndürebiliyordu; artık hep yeni sürüm kazanır.\n" +
            "Eski görünümü isteyen Ayarlar → Görünüm'den başka bir tema seçebilir." },
        new[] { "9.10", "Kasım 2026",
            "Medula'yı yeni tip (Chrome tabanlı) tarayıcıyla gösteren otomasyonlarda (ör. RxMedia) ve Edge / Chrome'da açılan Medula'da da okuma: ilaç hatırlatmaları, hasta kartı, uyarı notu, \"➕ Borca yaz\" ve sipariş simgesi çalışır (renklendirme bu pencerelerde yapılamaz). Okunamazsa ObmeRex ekibine tarayıcı türüyle birlikte bildirilir.\n" +
            "Sipariş: Medula reçetesinde stoku 3 ve altındaki ilacın yanında küçük sepet simgesi; ilk basışta depo sorulur, sonra ilacın depodaki sipariş sayfası tarayıcınızda açılır (Selçuk'ta ilaç doğrudan açılır). Depo Ayarlar → Otomasyon ve Medula'dan değiştirilir. ObmeRex sipariş vermez.\n" +
            "Düzeltmeler: büyük ekran ölçeğinde (ör. %125) düğmelerin yeri; ilaç tablosu olmayan Medula sayfasında yanlış \"sayfa tanınmadı\" bildirimi; program kapanırken yazılan gereksiz hata kaydı. \"İkinci bilgisayar\" yazıları." },
        new[] { "9.9", "Kasım 2026",
            "Ekranı öğrenen okuyucu: Medula'da hasta açıkken ObmeRex, otomasyonunuzun ekranında aynı adın yerini öğrenir; en az 3 farklı hastada doğrulandıktan sonra Medula kapalıyken de hasta kartını açar. Medula ile çelişirse öğrendiğini bırakır. Ekrana bir şey yazmaz, yalnızca okur; hasta adı saklanmaz. Ayarlar → Otomasyon ve Medula'dan kapatılabilir.\n" +
            "Otomatik hata bildirimi: program bir hata yaşarsa teknik rapor (hasta adı, telefon, TC çıkarılmış) saatte en fazla bir kez ObmeRex ekibine gider; sorunlar daha hızlı çözülür." },
        new[] { "9.8", "Kasım 2026",
            "Okuma sorunu bildirimi: ObmeRex, Medula'yı ya da otomasyon ekranını okuyamazsa nedenini bulur (yönetici yetkisi farkı, yeni tarayıcı altyapısı, sayfa tanınmadı, pencere yanıt vermedi) ve hangi otomasyonda olduğuyla birlikte ObmeRex ekibine bildirir; hasta bilgisi gönderilmez. Sistem durumu'nda \"Okuma sorunları\" satırında da görünür.\n" +
            "Hasta kartı (borç, günü gelen ilaç, bekleyen ilaç) artık her otomasyonda: Medula'da hasta açılınca adı ve TC'sinden bulunur ve köşede gösterilir.\n" +
            "Programdaki yazılarda belirli bir otomasyon adı yerine \"otomasyon\" kullanılıyor." },
        new[] { "9.7", "Kasım 2026",
            "ObmeRex artık her zaman yönetici olarak çalışır. Eczane otomasyonu yönetici olarak çalışıyorsa Windows, yönetici olmayan bir programın Medula'yı ve hasta adını okumasına izin vermiyordu; bu durum artık olmaz. Windows'un kullanıcı hesabı denetimi açıksa program açılırken bir kez izin sorulabilir (\"Evet\" deyin).\n" +
            "Windows açılışında otomatik başlama, izin sormadan çalışan bir görevle yapılır (kendiliğinden taşınır).\n" +
            "Sistem durumu'nda \"Yetki\" satırı: ObmeRex'un yönetici olarak çalışıp çalışmadığı." },
        new[] { "9.6", "Kasım 2026",
            "Medula ilaç listesi renklendirme: Medula ilaç listesini kendisi renklendirmeyen otomasyonlarda (Byte, TEBEOS, Eczanem, Farmakom…) da hasta ilaç listesi renkli görünür – ilaç adı pembe: günü gelmedi, yeşil: verilebilir; aynı reçetenin satırları aynı renk; sona \"Yazılabilir Tarih\" sütunu (tarih, kaç gün kaldı, hangi gün) eklenir. Yalnızca görünüş değişir, Medula'ya bir şey gönderilmez. Ayarlar → Otomasyon ve Medula'dan kapatılabilir.\n" +
            "Düzeltme: Otomasyon dışındaki programlarda \"➕ Borca yaz\" tutarı artık Medula'nın yazdığı \"Hastanın eczaneye ödemesi gereken toplam tutar\"dan alınır; ilaç katılım payı maaştan kesiliyorsa tutara ve açıklamaya eklenmez." },
        new[] { "9.5", "Kasım 2026",
            "Geri bildirim penceresi düzeltmesi: bazı ekranlarda alttaki Gönder / Vazgeç düğmelerinin üstüne gri bir şerit biniyordu. Mesaj 10 karakterden kısaysa Gönder düğmesinin neden kapalı olduğu artık yazıyor (\"en az 10 karakter yazın\")." },
        new[] { "9.4", "Kasım 2026",
            "Geri bildirim: sol menüdeki \"Görüş\" düğmesiyle (ya da Ayarlar → Geri bildirim gönder) sorun, öneri ya da şikâyetinizi doğrudan ObmeRex ekibine yazabilirsiniz. Mesajda hasta adı, telefon ya da TC geçerse gönderilmeden silinir.\n" +
            "Medula artık yalnızca otomasyonda değil, Medula'yı kendi içinde açan diğer eczane programlarında da okunur: raporlu ilaç hatırlatmaları, uyarı notu ve reçetedeki ilacın uyarısının gizlenmesi bu programlarda da çalışır. Reçete ekranında \"➕ Borca yaz\" düğmesi de çıkar; tutar, reçetedeki elden ödenen kalemlerin toplamıdır ve onaylamadan önce değiştirilebilir." },
        new[] { "9.3", "Kasım 2026",
            "İlaç listesi artık programla birlikte geliyor (yaklaşık 13.600 ürün: barkod, ad, fiyat). Excel aktarmadan da barkod okutunca ilaç adı, ilaç adı yazarken öneriler ve daha önce yazılmamış ilacın fiyatı kendiliğinden gelir. Sizin okuttuğunuz barkodlar, aktardığınız liste ve yazdığınız fiyatlar her zaman önce gelir." },
        new[] { "9.2", "Kasım 2026",
            "İlaç eksik listesine \"➕ İlaç ekle\" düğmesi: istediğiniz ilacı elle ekleyebilirsiniz (yazarken bilinen ilaç adları önerilir). Karışıklık olmasın diye \"İlaç ihtiyaç listesi\" menüden kaldırıldı; depo siparişi için eksik listesini kullanın.\n" +
            "Program kilitleme (Ctrl+Alt+L ve boşta kalınca kilitlenme) ayarı ile sol alttaki Bildirim düğmesi kaldırıldı; açılış şifresi aynen çalışır, okunmamış bildirimler Bugün panosunda görünür." },
        new[] { "9.1", "Kasım 2026",
            "Medula'da \"Borca yaz\": açıklamaya ilaç adlarının yanında reçetenin tutar kalemleri de yazılır – muayene katkı payı, ilaç farkı, ilave katkı payı ve reçete katkı payı (yalnızca sıfır olmayanlar). Böylece hastaya borcun nereden geldiğini kalem kalem gösterebilirsiniz." },
        new[] { "9.0", "Kasım 2026",
            "Varsayılan tema artık Kurumsal Gri (önceden Windows 11 Koyu). Daha önce tema seçmiş olanlar kendi temalarında kalır; değiştirmek için Ayarlar → Görünüm." },
        new[] { "8.9", "Kasım 2026",
            "Düzeltme: iki bilgisayar kullanan eczanelerde açılışta yanlışlıkla \"Zincir mührü uyarısı – işlem geçmişinde satır silinmiş\" çıkıyordu. İki bilgisayarın işlem geçmişi eşitlenince satırlar araya girdiği için oluyordu; kayıtlarınızda bir sorun yoktu. Artık her bilgisayarın geçmişi ayrı doğrulanıyor; gerçekten silinen ya da değiştirilen satır yine yakalanır." },
        new[] { "8.8", "Kasım 2026",
            "İlaç eksik listesi (İlaçlar menüsü → 📉 İlaç eksik listesi): Medula reçete ekranında stoku (Stk/Raf) 3 ve altına inen ilaçlar kendiliğinden listeye düşer; \"Sipariş verildi\" / \"Geldi\" işaretlenir, depoya sipariş için kopyalanır ya da yazdırılır. Eşik ve açma/kapama listenin üstünden değişir.\n" +
            "\"➕ Borca yaz\" açıklamasına reçetedeki ilaçların adı kendiliğinden yazılır (ör. \"Reçete: ATOR 20 MG, PAROL 500 MG\"); hasta \"neyin borcu?\" diye sorduğunda cevap kayıtta. Yazmadan önce değiştirebilirsiniz." },
        new[] { "8.7", "Kasım 2026",
            "Otomasyonda hasta açılınca çıkan kartta, Medula'da açık reçetede zaten yazılı olan ilacın \"günü geldi\" uyarısı artık gösterilmez (ör. reçetede Ator varsa Ator uyarısı çıkmaz). Reçete karttan sonra yüklenirse uyarı karttan kendiliğinden kalkar. Reçetede olmayan ilaçların uyarısı aynen görünür." },
        new[] { "8.6", "Kasım 2026",
            "Eczaneler artık siteden kendileri kayıt olabiliyor (defterim.example/kayit, 30 gün deneme). Başvuru onaylanana kadar program \"Başvurunuz inceleniyor\" der ve onaylanınca kendiliğinden açılır. Ayarlar → Eczane hesabı ve kurulum sihirbazının sonunda tavsiye kodunuz: getirdiğiniz her eczane için +30 gün (WhatsApp'ta paylaşabilirsiniz)." },
        new[] { "8.5", "Kasım 2026",
            "Hasta ekranı yenilendi: büyük baş harf yuvarlağı, simgeli bilgi satırı (yaş, telefon, raporlu ilaç), adın yanında lacivert \"Güncel borç\" kartı, simgeli Veresiye / Tahsilat / WhatsApp sekmeleri, kutuların üstünde başlıklar (Tutar, Ödeme yöntemi...), hesap hareketlerinde ortada tarih. Ekstre / İlaç takvimi / Düzenle düğmeleri sağdaki özet kartına taşındı. Küçük ekranlarda sağ taraf kaydırılabilir, hareket listesi kaybolmaz. Sol menüde simgelerin altında adları yazıyor (Bugün, Hastalar, Aranacak, Hatırlatma...); ekran kısaysa menü yalnızca simgelere döner. Otomasyonda otomatik fatura okuma (8.4) ve Zoe'nin \"fatura çek\" komutu kaldırıldı; ObmeRex faturalara dokunmaz." },
        new[] { "8.4", "Kasım 2026",
            "Otomasyonda fatura okuma artık kendiliğinden: belirlediğiniz saatlerde (09:00 ve 17:00) ObmeRex sizin yerinize FaturaOku → OKU yapar, kaç yeni fatura geldiğini bildirir (Ayarlar → Otomasyon ve Medula'dan açılır; siz reçete girerken bekler). Zoe'ye \"fatura çek\" yazınca hemen okur ve gelen ürünleri sayar (ör. Parol 5 adet, Ator 10 adet)." },
        new[] { "8.3", "Kasım 2026",
            "Medula reçete ekranında, mavi tutarın (ör. 55,18 Nak) yanında küçük \"➕ Borca yaz\" butonu: basınca tutar ve hasta sorulur, onaylarsanız hastanın veresiye borcuna yazılır (Fiş tutarı da seçilebilir; hasta kayıtlı değilse yeni hasta açılır). Ayarlar'dan kapatılabilir." },
        new[] { "8.2", "Kasım 2026",
            "İki bilgisayar anlık eşitlenir: bir bilgisayarda eklenen hasta, borç ya da ödeme diğerinde 1-2 saniye içinde görünür (önceden 10 saniyeye kadar sürebiliyordu; açık bir pencere varsa pencere kapanınca hemen alınır)" },
        new[] { "8.1", "Kasım 2026",
            "İki bilgisayar: ikinci bilgisayar ortak klasöre bağlanmadan önce kendi başına açıldıysa artık diğerinin verisini görmeme sorunu yok – program eczane şifresini bir kez sorar, iki bilgisayarın verisini birleştirir (önce yedek alır, kayıt kaybolmaz)" },
        new[] { "8.0", "Kasım 2026",
            "Yeni kullanıcı rehberi: kurulumdan sonra ana ekranı 1 dakikada tanıtan tur (Ayarlar → Tanıtım turu ile tekrar izlenir)\n" +
            "Bugün panosunda İlk adımlar kartı: ilk hasta, ilk veresiye, otomasyon kartı, USB yedeği, kurtarma anahtarı, tur ve kılavuz – yapıldıkça kendiliğinden işaretlenir\n" +
            "Kurulum sihirbazının son adımında tanıtım turu ve kullanım kılavuzu seçenekleri" },
        new[] { "7.9", "Kasım 2026",
            "Ayarlar → Kullanım kılavuzu: defterim.example/yardim sayfası (adım adım kullanım)\n" +
            "Lisans ve giriş ekranlarında iletişim artık destek@defterim.example" },
        new[] { "7.8", "Kasım 2026",
            "İnternetten otomatik güncelleme: yeni sürüm defterim.example'dan indirilir; sunucu imzası, dosya özeti (SHA-256) ve boyutu doğrulanmadan kurulmaz, program boşta kalınca kendini günceller\n" +
            "Sistem durumu → Hata raporu gönder: teknik bilgi desteğe gider; hasta adı, telefon ve TC numarası otomatik çıkarılır, göndermeden önce görürsünüz\n" +
            "Otomasyon / Medula ekranı uzun süre okunamazsa bu kısa not hesap kontrolüyle desteğe bildirilir (hasta bilgisi gönderilmez)" },
        new[] { "7.7", "Kasım 2026",
            "Uyarı notu hatırlatması: hasta kartında uyarı notu (ör. Penisilin alerjisi var) olan hasta otomasyonda ya da Medula reçete ekranında açılınca ekranın üstünde büyük kırmızı uyarı çıkar; \"Gördüm\" diyene kadar kalır, otomasyonda yazmaya engel olmaz\n" +
            "Ayarlar → Otomasyon ve Medula'dan kapatılabilir" },
        new[] { "7.6", "Kasım 2026",
            "Zoe daha akıllı: tek cümlede birkaç iş (\"Ahmet'e 200 yaz, Ayşe'den 100 aldım\"; hepsine tek seferde evet denebilir)\n" +
            "Konuşmayı hatırlar: \"100 daha yaz\", \"aynısını Fatma'ya da yaz\", \"geri al\"; hasta adı yazılmazsa az önce konuşulan hastayı kullanır (kayıttan önce sorar)\n" +
            "Yeni sorular: son ödeme / son işlem / hesap dökümü, dün kim ödedi, kime borç yazıldı, bu ay en çok borçlanan, kaç borçlu var, ilacı bitenler, limiti aşanlar\n" +
            "Anlamadığında \"Bunu mu demek istediniz?\" diye sorar ve seçenek sunar; düzelttiğiniz kelimeyi öğrenir (\"öğren: bıraktı = ödedi\", \"bıraktı'yı unut\", \"ne öğrendin\")" },
        new[] { "7.5", "Kasım 2026",
            "Sade menüler: hasta ekranındaki ⋯ menüsünden ekranda zaten düğmesi olan maddeler çıkarıldı; Ayarlar kısaldı (Eczane hesabı ve lisans tek yerde, Kurtarma anahtarı Yedek ve kayıtlar içinde, Demo modu / Sürüm notları / Kurulum sihirbazı Gelişmiş altında)\n" +
            "Raporlar menüsünde içe / dışa aktarma Veri al / ver altında toplandı; İlaç hazırlık listesi tek madde (Yarın / 7 gün)\n" +
            "Uzun menü adları kısaldı, ayrıntı fareyle üzerine gelince görünür; Otomatik WhatsApp durdurma yalnızca gönderim sırasında çıkar" },
        new[] { "7.4", "Kasım 2026",
            "Düzenli program klasörü: program ObmeRex.exe, veri dosyası ObmeRex-Veri.json adını aldı (eski dosyalar ilk açılışta kendiliğinden taşınır); yardımcı dosyalar gizli Sistem klasöründe" },
        new[] { "7.3", "Kasım 2026",
            "Güvenlik: lisans yalnızca eczane hesabından gelir; elle anahtar girme ve lisans.txt kaldırıldı, eski Lisans Aracı anahtarı artık tanınmaz\n" +
            "Lisans penceresinde \"Şimdi kontrol et\" ile yenilenen lisans hemen alınır" },
        new[] { "7.2", "Kasım 2026",
            "defterim.example/yonetim panelinden verilen lisanslar tanınır (sunucunun imza anahtarı programa eklendi)" },
        new[] { "7.1", "Kasım 2026",
            "Eczane hesabı: program kullanıcı adı ve şifreyle açılır, giriş defterim.example'da doğrulanır (hasta bilgisi gönderilmez). İnternet yoksa son girişten sonra 3 gün daha girilebilir\n" +
            "Tek şifre: hesap şifresi aynı zamanda verilerin şifresidir; ilk girişte kendi şifrenizi belirlersiniz. Personel kendi adı ve şifresiyle girer\n" +
            "Lisans hesaptan otomatik gelir ve uzatılınca kendiliğinden yenilenir; Ayarlar → Eczane hesabı'ndan şifre değiştirilir" },
        new[] { "7.0", "Kasım 2026",
            "Aile hesabı: hastanın \"Aile hesabı\" düğmesiyle ailedeki herkes ve toplam borç tek pencerede; aileye hasta ekleme / çıkarma\n" +
            "Aileden ödeme al: getirilen para ailedeki borçlara otomatik dağıtılır (önce en uzun süredir ödemeyen), dağıtım elle değiştirilebilir, tek tuşla geri alınır\n" +
            "Tahsilatta yazarken kalan borç görünür; bir hastanın ödemesi kendi borcundan fazlaysa fazlası ailedeki diğer borçlardan düşülebilir\n" +
            "Zoe: \"Yılmaz ailesinden 500 aldım\", \"Yılmaz ailesi borcu\", \"aile hesapları\"" },
        new[] { "6.9", "Kasım 2026",
            "İTS karekodu: ilaç kutusunun karekodu okutulunca ilaç adı, son kullanma tarihi ve parti okunur. Veresiye kutusunda ad ve fiyat gelir, miadı geçmiş kutuda uyarı çıkar; tanınmayan ürünün adı bir kez yazılınca öğrenilir\n" +
            "Ana arama kutusuna okutulan ilacı bekleyen hasta varsa \"Depodan gelen ilaç\" ekranı açılır; Miad Takibi'nde \"Okutarak hızlı ekle\" ile kutular arka arkaya okutulur\n" +
            "İlk kurulum sihirbazı: yeni eczanede eczane bilgileri, açılış şifresi, bilgisayar rolü (tek / ana bilgisayar) ve ilk adımlar (Excel aktarımı, kurtarma anahtarı, Zoe)" },
        new[] { "6.8", "Kasım 2026",
            "Zoe daha akıllı: yazım hatalarını tolere eder (\"Hacer Yıldrım\"), yazıyla sayıları anlar (\"yüz elli lira\", \"iki buçuk saat sonra\", \"saat beş buçukta\", \"3 gün sonra\", \"haftaya\"), \"onun / ona\" deyince son konuşulan hastayı hatırlar\n" +
            "Yeni işler: yeni hasta ekleme, \"ilacı geldi\" (işaretler, WhatsApp'tan haber verir), \"ilacını verdim\", düzenli / raporlu ilaç hatırlatması (\"30 günde bir\", \"her ay\"), arama kaydı (\"aradım ulaşamadım\"), hatırlatma iptal ve erteleme, notlarda arama\n" +
            "Rapor soruları: bu ay / geçen hafta veresiye ve tahsilat, en çok borcu olan N hasta, vadesi geçen borçlar, bugün kimi aramalıyım\n" +
            "Sabah özeti: Zoe her gün ilk açıldığında günün işlerini özetler" },
        new[] { "6.7", "Kasım 2026",
            "Veriler yalnızca bu bilgisayarda: USB / ikinci yer / bulut kopyası, dışarıya yedek alma ve şifresiz Excel (CSV) aktarma kapatıldı. Bu bilgisayardaki şifreli günlük / saatlik yedekler sürüyor\n" +
            "Eczanedeki 2. bilgisayar: iki bilgisayar yalnızca eczanenin kendi ağındaki klasörle eşitlenir; bulut, USB ve internet klasörleri reddedilir. Ana bilgisayar tek tıkla hazırlanır (C:\\ObmeRexOrtak), ikinci bilgisayar kurulumu ağ klasöründen yapılır\n" +
            "Şifre zorunlu: şifresiz kurulumda program önce açılış şifresi belirletir, tüm bilgiler AES-256 ile şifreli tutulur\n" +
            "Zincir mührü (blok zinciri mantığı): her kayıtta veriler SHA-256 ile önceki mühre bağlanır, işlem geçmişinin her satırı bir öncekine bağlıdır; dosya dışarıdan değiştirilirse ya da eski bir kopyayla değiştirilirse Sistem durumu'nda uyarı çıkar" },
        new[] { "6.6", "Kasım 2026",
            "Lisans (Ayarlar → Lisans): yeni kurulumda 30 gün ücretsiz deneme; aylık veya yıllık lisans anahtarı; bir anahtar eczanenin 2 bilgisayarında çalışır. Süre dolarsa program salt okunur olur – kayıtlar silinmez, görülebilir ve yazdırılabilir\n" +
            "Lisans penceresinden bilgisayar kodu kopyalanır, WhatsApp / e-posta ile lisans istenir" },
        new[] { "6.5", "Kasım 2026",
            "Demo modu (Ayarlar → Demo modu): tanıtım, afiş ve video için uydurma hastalarla ayrı pencerede açılır. Gerçek veriler gösterilmez; demoda hiçbir şey kaydedilmez, WhatsApp gönderilmez, Medula / otomasyon okunmaz\n" +
            "Zoe: beyaz kedi, ObmeRex tasmalı" },
        new[] { "6.4", "Kasım 2026",
            "Not Defteri: istediğinizi yazın, kendiliğinden kaydedilir; notlarda arama, yazdırma ve saatli hatırlatma\n" +
            "Asistanımız Zoe (kedi simgesi, Ctrl+J): Türkçe yazılan işi yapar – \"17:00'de Ahmet Ö. ilacını almaya gelecek\" gibi hatırlatma, borç yazma, ödeme, borç / telefon sorma, \"X kimler kullanıyor\", \"bugün ne var\". İnternetsiz çalışır, kayıttan önce onay ister" },
        new[] { "6.3", "Kasım 2026",
            "Bekleyen İlaçlar penceresinden istenen hastaya istenen ilaç eklenebiliyor (+ Ekle); listede olmayan hasta yeni hasta olarak açılır\n" +
            "Yeni logo (kapsül) – program simgesi, kurulum ve masaüstü kısayolu\n" +
            "Bekleyen ilaca tarih ve saat seçip bildirim kurma: saat / dakika listeden, hızlı seçim düğmeleri (30 dk, 1 saat, yarın 09:00…)\n" +
            "Düzeltme: koyu temada pencere kapanırken otomatik tamamlamalı kutulardaki yazı (ilaç / hasta adı) kaybolabiliyordu" },
        new[] { "6.2", "Kasım 2026",
            "Otomasyon Excel listelerini aktarma (.xls / .xlsx / .csv): hasta listesi ve ilaç listesi\n" +
            "Açılışta ilaç hatırlatmaları penceresi isteğe bağlı" },
        new[] { "6.1", "Kasım 2026",
            "Bugün panosu (açılış ekranı) ve bildirim merkezi\n" +
            "Klavye kısayolları (F2/F3/F4, Ctrl+K komut kutusu, Ctrl+Z geri al)\n" +
            "Akıllı arama: >500, 100-500, ilaç adına göre, telefonun bir kısmı\n" +
            "İlaç fiyat hafızası\n" +
            "Çift kayıt ve benzer hasta uyarısı\n" +
            "Açık borç kalemleri ve hasta zaman çizelgesi\n" +
            "Personel yetkileri, fiş yazıcı, barkodlu hasta kartı" },
        new[] { "6.0", "Kasım 2026",
            "Yeni ekran düzeni: lacivert simge menüsü, hasta sütunu, kartlar\n" +
            "Veresiye / Tahsilat / WhatsApp tek kartta sekmeli\n" +
            "Güncel borç kartı ve hasta özeti\n" +
            "Hesap hareketleri oklu ve renkli; raporlu ilaçlar, bekleyenler, aramalar bağlantılarla\n" +
            "Yeni tema: Lacivert (ObmeRex)" },
        new[] { "5.2", "Kasım 2026",
            "İkinci bilgisayarla bulut klasörü (OneDrive / Google Drive) üzerinden ortak kullanım – her bilgisayar kendi dosyasına yazar, değişiklikler kayıt kayıt birleşir\n" +
            "Otomatik güncelleme: bir bilgisayarda güncellenen program diğerine kendiliğinden geçer\n" +
            "Kurulum dosyası: ObmeRex-Kurulum.exe\n" +
            "Bilgisayara özel seçenekler: otomatik WhatsApp, Medula ve otomasyon kartı yalnızca ana bilgisayarda" },
        new[] { "5.1", "Kasım 2026",
            "Yeni isim: ObmeRex ve yeni logo (defter ve haç)\n" +
            "Günü 30 günden fazla geçmiş ilaçlar hatırlatmalarda gösterilmez (ayarlanabilir)" },
        new[] { "5.0", "Kasım 2026",
            "Kurtarma anahtarı (şifre unutulursa veriyi açar, yazdırılıp saklanır)\n" +
            "Bilgisayar dışı yedek uyarısı ve bulut klasörü seçimi\n" +
            "Haftalık otomatik yedek testi\n" +
            "Otomasyon / Medula okuma sağlık uyarısı\n" +
            "Hata günlüğü ve Sistem durumu penceresi\n" +
            "İki bilgisayardan ortak klasörle kullanım (değişiklikler birleştirilir)\n" +
            "16 hazır tema, ayrıntılı ayarlar penceresi\n" +
            "Koyu temada uyarı kutuları, tarih seçici ve ipucu yazıları düzeltildi\n" +
            "Medula'da yerine başka ilaç verilen (sarı) satırlar hatırlatmaya eklenmez\n" +
            "İlaç hatırlatmalarında sıralama ve arama" },
        new[] { "4.2", "Kasım 2026",
            "Yan menülü yeni düzen ve koyu tema\n" +
            "Otomasyon satış ekranından tutar alma" },
        new[] { "4.0", "Kasım 2026",
            "Otomasyon uyarı kartı, ilaç takvimi, ihtiyaç listesi, depodan gelen ilaç, miad takibi\n" +
            "Grafikli özet, mesaj şablonları, personel girişi, USB'ye otomatik yedek" },
        new[] { "3.x", "Ekim 2026",
            "Medula'dan raporlu ilaçları otomatik kaydetme, WhatsApp hatırlatmaları, şifreleme ve yedekler" },
    };
}
