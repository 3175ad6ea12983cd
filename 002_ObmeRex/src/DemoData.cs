/*
 * Builds a reproducible sample database for demo mode. A fixed-seed Random and day offsets from
 * the given date produce the customers, chronic refill reminders, debt and payment transactions,
 * pending items, call logs, expiry entries, notes and audit rows. The customer loop runs first and
 * keeps a local list, and every later section refers to those customers by index or id. One shared
 * counter issues all ids, so adding, removing or reordering a section changes the ids and random
 * draws of everything built after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class DemoData
{
    private static readonly string[] Men = {
        "Ahmet","Mehmet","Mustafa","Ali","Hüseyin","Hasan","İbrahim","İsmail","Osman","Yusuf","Murat","Ömer","Ramazan","Halil","Süleyman","Kemal","Recep","Salih","Cengiz","Erol"};
    private static readonly string[] Women = {
        "Ayşe","Fatma","Emine","Hatice","Zeynep","Elif","Meryem","Şerife","Zehra","Sultan","Hanife","Merve","Havva","Zeliha","Esra","Fadime","Hacer","Nermin","Gülsüm","Saadet"};
    private static readonly string[] Last = {
        "Yılmaz","Kaya","Demir","Şahin","Çelik","Yıldız","Yıldırım","Öztürk","Aydın","Özdemir","Arslan","Doğan","Kılıç","Aslan","Çetin","Kara","Koç","Kurt","Özkan","Şimşek","Polat","Korkmaz","Erdoğan","Güneş","Aktaş","Bulut","Keskin","Tekin"};
    private static readonly string[][] Chronic = {
        new[]{"CORASPIN 100 MG 30 TABLET","62,40"},new[]{"GLIFOR 1000 MG 100 TABLET","118,75"},new[]{"BELOC ZOK 50 MG 20 TABLET","74,10"},
        new[]{"EUTHYROX 100 MCG 50 TABLET","41,90"},new[]{"LUSTRAL 50 MG 30 TABLET","156,30"},new[]{"CONCOR 5 MG 30 TABLET","88,20"},
        new[]{"DIAMICRON MR 60 MG 30 TABLET","132,60"},new[]{"JANUMET 50/1000 MG 56 TABLET","512,80"},new[]{"ATOR 20 MG 30 TABLET","143,50"},
        new[]{"NEXIUM 40 MG 28 TABLET","205,40"},new[]{"DELIX 5 MG 28 TABLET","96,70"},new[]{"VENTOLIN INHALER 100 MCG","68,90"},
        new[]{"LANTUS SOLOSTAR 100 IU/ML","640,00"},new[]{"COVERSYL 5 MG 30 TABLET","112,30"},new[]{"XALATAN GÖZ DAMLASI","245,00"}
    };
    private static readonly string[][] Acute = {
        new[]{"PAROL 500 MG 20 TABLET","38,50"},new[]{"ARVELES 25 MG 20 TABLET","79,60"},new[]{"AUGMENTIN BID 1000 MG 14 TABLET","189,20"},
        new[]{"MAJEZIK 100 MG 15 TABLET","84,90"},new[]{"APRANAX FORT 550 MG 20 TABLET","92,40"},new[]{"MUSCORIL 4 MG 20 KAPSÜL","71,30"},
        new[]{"DIDERAL 40 MG 50 TABLET","36,80"},new[]{"MAJEZIK SPREY","98,00"},new[]{"BEPANTHEN KREM 30 G","112,00"},new[]{"OTRIVINE BURUN SPREYI","64,50"}
    };

    public static Db Build(DateTime today)
    {
        // The fixed seed makes every rnd.Next result repeat across runs, so names, phones and
        // amounts stay the same; one extra rnd.Next call anywhere shifts every value drawn after
        // it.
        var rnd = new Random(20261106);
        // D turns a day offset into a "yyyy-MM-dd" string relative to today: D(-5) is five days
        // earlier and D(12) twelve days later.
        Func<int, string> D = n => today.AddDays(n).ToString("yyyy-MM-dd");
        var db = new Db
        {
            settings = new Settings
            {
                pharmacyName="Papatya Eczanesi", address="Örnek Mah. Sağlık Cad. No: 12", phone="0212 000 00 00",
                overdueDays=30, remindBefore=3, reportWarn=30, exitOnClose=true, medulaAutoOff=true, autoWa=false, noBalloons=false
            }
        };
        // These status timestamps come from the real clock, not from today, so status checks see
        // them as just done.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        db.settings.backup2LastOk=now; db.settings.usbLastOk=now; db.settings.backupTestLast=now; db.settings.backupTestOk=true;
        db.settings.backupTestResult="Yedek sağlam";
        db.settings.hMedulaOk=now; db.settings.hBotanikOk=now; db.settings.hBotanikSeen=now; db.settings.hMedulaSeen=now;
        db.settings.recCreated=now; db.settings.recHash="demo"; db.settings.recSalt="demo";

        int seq=0;
        // Each call increments the shared seq, so ids run "demo0001", "demo0002" and so on across
        // all sections.
        Func<string> id = () => "demo" + (++seq).ToString("0000");
        // The do-while redraws until HashSet.Add succeeds, so all 46 full names are distinct; 20
        // first names times 28 surnames gives 560 choices per gender.
        var names = new HashSet<string>();
        var people = new List<Customer>();
        for (int i=0;i<46;i++){
            // Odd indexes are women and even indexes are men.
            bool fem = i%2==1;
            string n; do { n = (fem? Women[rnd.Next(Women.Length)]:Men[rnd.Next(Men.Length)]) + " " + Last[rnd.Next(Last.Length)]; } while(!names.Add(n));
            // Next's upper bound is exclusive, so created is 30 to 699 days ago and waConsent is
            // true about 8 times in 10. The birth year is 1940 to 1989 and the day is capped at
            // 28, so every month is valid.
            var c = new Customer{ id=id(), name=n, created=D(-rnd.Next(30,700)),
                phone="0500 "+rnd.Next(100,999)+" "+rnd.Next(10,99)+" "+rnd.Next(10,99),
                waConsent=(rnd.Next(10)<8), birthDate=new DateTime(1940+rnd.Next(50),1+rnd.Next(12),1+rnd.Next(28)).ToString("yyyy-MM-dd"),
                medulaTc="1"+rnd.Next(1000,9999)+"******"+rnd.Next(10,99) };
            // Indexes 4, 13, 22, 31 and 40 get a relative of the opposite sex, named only from the
            // first ten names of the list.
            if (i%9==4){ c.relName= (fem?"Oğlu ":"Kızı ")+(fem?Men:Women)[rnd.Next(10)]; c.relPhone="0500 "+rnd.Next(100,999)+" "+rnd.Next(10,99)+" "+rnd.Next(10,99); c.waToRel=true; }
            if (i==3) c.alert="Penisilin alerjisi var";
            if (i==11) c.alert="Aspirin kullanmıyor – mide kanaması öyküsü";
            // Indexes 2, 9, 16, 23, 30, 37 and 44 get a limit of 2000; customer 20 keeps an empty
            // phone.
            if (i%7==2) c.limit=2000;
            if (i==20) c.phone="";
            people.Add(c);
        }
        db.customers.AddRange(people);

        // çoğu hastaya 1-3 kronik ilaç
        int[] elapse = {-5,-12,-18,-22,-8,-15,-3,-28,-10,-20,-14,-29,-6,-24,-30,-17,-9,-33,-2,-26,-11,-19,-27,-13}; // son alımdan bugüne gün — bitmiş/bitmek üzere olanlar da var
        for (int i=0;i<people.Count;i++){
            // The count starts at 1, adds 1 if i is divisible by 3 and 1 if i is divisible by 5,
            // so i=0 gets 3 and i=3 gets 2; i%6==5 (5, 11, 17…) forces 0.
            int cnt = 1 + (i%3==0?1:0) + (i%5==0?1:0); if (i%6==5) cnt=0;
            for (int k=0;k<cnt;k++){
                // The drug index is (i*3+k*5)%15, e.g. i=2, k=1 gives 11; the modulo keeps every
                // pair inside Chronic.
                var d = Chronic[(i*3 + k*5) % Chronic.Length];
                // For example, i=0 and k=1 pick elapse[7] = -28, so with the 30-day interval that
                // reminder falls due in two days.
                int ago = elapse[(i + k*7) % elapse.Length];
                // raporlu is set when (i+k)%3==0, and qty is 2 when i%4==0. history holds three
                // earlier purchases, 30, 60 and 91 days before lastDate.
                var r=new Reminder{ id=id(), customerId=people[i].id, drug=d[0], intervalDays=30, lastDate=D(ago),
                    raporlu=((i+k)%3==0), qty=1+((i%4==0)?1:0), created=D(-200), history=new List<string>{D(ago-30),D(ago-60),D(ago-91)} };
                // bazı raporluların raporu birkaç gün içinde bitsin (eşik demosu)
                if (r.raporlu==true) r.reportEnd = D(i%8==1 ? 12 : 90 + rnd.Next(200));
                // Indexes with i%8==1 get a report ending in 12 days; other reported reminders end
                // 90 to 289 days ahead.
                db.reminders.Add(r);
            }
        }

        // bir miktar tek seferlik satış + kısmi ödeme
        foreach (var c in people){
            // r sets each customer's profile. Values 0–2 get no sales, 3–6 get one to three sales
            // dated within the last 27 days, and 7 gets one to six sales in that range. Values 8–9
            // get one to six sales dated 35 to 94 days back, which is past the 30-day overdueDays
            // setting.
            int r = rnd.Next(10);
            if (r<3) continue;
            int n = 1 + rnd.Next(r<7?3:6);
            for(int k=0;k<n;k++){
                // About one sale in three comes from Acute.
                var d = rnd.Next(3)==0 ? Acute[rnd.Next(Acute.Length)] : Chronic[rnd.Next(Chronic.Length)];
                decimal amt; U.TryParseAmount(d[1], out amt);
                int ago = r>=8 ? 35+rnd.Next(60) : rnd.Next(28);
                // Half the sales get a prescription number of "2K" plus five digits, and the other
                // half an empty one.
                db.tx.Add(new Tx{ id=id(), customerId=c.id, type="borc", amount=amt, desc=d[0], qty=1,
                    rxNo = (rnd.Next(2)==0?"":"2K"+rnd.Next(10000,99999)), payMethod="", date=D(-ago), created=today.AddDays(-ago).ToString("o") });
            }
            // At this point the sum covers only this customer's debt rows. Customers with r of 5
            // or 6 pay 60% and those with r of 9 pay 30%, rounded to the nearest 10. For example,
            // 262.40 × 0.6 = 157.44, /10 is 15.744, which rounds to 16 and then becomes 160.
            if (r==5 || r==6 || r==9){
                var tot = db.tx.Where(x=>x.customerId==c.id).Sum(x=>x.amount);
                decimal pay = Math.Round(tot * (r==9? 0.3m : 0.6m) /10)*10;
                if (pay>0) db.tx.Add(new Tx{ id=id(), customerId=c.id, type="odeme", amount=pay, desc="", qty=0, rxNo="", payMethod=(rnd.Next(2)==0?"Nakit":"Kredi kartı"),
                    date=D(-rnd.Next(1,20)), created=today.AddDays(-3).ToString("o") });
            }
        }

        // bekleyenler
        Action<int,string,string,string,int,string> P = (ci, drug, kind, status, ago, note) =>
            db.pending.Add(new Pending{ id=id(), customerId=people[ci].id, drug=drug, qty=1, kind=kind, status=status,
                created=D(-ago), arrived = status=="geldi"?D(0):null, note=note, due = kind=="teslimat"?D(1):null });
        P(0,"Parol 500 mg 20 tablet","emanet","bekliyor",1,"1 kutu eksik verildi");
        P(5,"Lantus Solostar","siparis","geldi",2,"");
        P(8,"Janumet 50/1000 mg","siparis","bekliyor",1,"Depoda yoktu");
        P(13,"Xalatan göz damlası","recete","bekliyor",3,"Reçetesini yarın getirecek");
        P(17,"Coraspin 100 mg","teslimat","bekliyor",0,"Yürüyemiyor, eve götürülecek");
        P(22,"Augmentin BID 1000 mg","siparis","geldi",1,"");
        P(30,"Nexium 40 mg","emanet","bekliyor",4,"");
        // Customer 0's pending item gets a notification at 17:00 today, or one hour from now if it
        // is already past 17:00.
        db.pending.First().notifyAt = (DateTime.Now.Hour>=17? DateTime.Now.AddHours(1): today.AddHours(17)).ToString("yyyy-MM-ddTHH:mm");

        // arama kayıtları
        string[] res = {"Ulaşıldı","Ulaşılamadı","Gelecek","Mesaj gönderildi"};
        // The customers chosen are (i*5)%46, so 0, 5 … 45, then 4, 9 and so on. Hours run from 9
        // to 17 within the last ten days; "borç" is used when i is a multiple of 3, and results
        // cycle through the four values.
        for (int i=0;i<14;i++)
            db.calls.Add(new CallLog{ id=id(), customerId=people[(i*5)%people.Count].id, time=today.AddDays(-rnd.Next(0,10)).AddHours(9+rnd.Next(9)).ToString("yyyy-MM-dd HH:mm"),
                reason=(i%3==0?"borç":"ilaç"), result=res[i%4], note="" });

        // skt
        db.expiry.Add(new Expiry{id=id(),drug="BEPANTHEN KREM 30 G",expiry=D(18),qty=3,created=D(-60)});
        db.expiry.Add(new Expiry{id=id(),drug="OTRIVINE BURUN SPREYI",expiry=D(55),qty=2,created=D(-60)});
        // Together the three entries cover near, later and already-past expiry.
        db.expiry.Add(new Expiry{id=id(),drug="VENTOLIN INHALER 100 MCG",expiry=D(-3),qty=1,created=D(-90)}); // süresi geçmiş

        // notlar
        db.notes.Add(new Note{id=id(),text="Depo siparişi\r\nJanumet 2 kutu, Lantus 3 kutu, Xalatan 1 kutu.\r\nÖğleden önce ara.",created=D(0)+" 09:10",updated=D(0)+" 09:12:00" });
        // This note's reminder fires at 19:00 today.
        db.notes.Add(new Note{id=id(),text="Kasa sayımı – akşam 19:00",created=D(0)+" 08:45",updated=D(0)+" 08:45:00",remindAt=today.AddHours(19).ToString("yyyy-MM-ddTHH:mm")});
        db.notes.Add(new Note{id=id(),text="Eczacılar odası toplantısı\r\nPerşembe 14:00 – SGK yeni uygulama",created=D(-2)+" 16:20",updated=D(-2)+" 16:20:00"});

        // Each customer gets one audit row at 09:00 on its creation date.
        foreach (var c in people)
            db.audit.Add(new AuditEntry{ time=c.created+" 09:00", action="Hasta eklendi", detail=c.name, user="Eczacı" });

        return db;
    }
}
