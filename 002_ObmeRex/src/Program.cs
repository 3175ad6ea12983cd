/*
 * Handles startup of a single-instance Windows Forms program for a pharmacy. A named mutex keeps
 * the program to one running instance, and a named event lets a second launch bring the running
 * window forward. When a shared data folder is in use, startup waits until that folder can be
 * reached. It then passes an online account gate, if one is required, or a local password check.
 * Next it loads the data file, which may be encrypted, checks the log chain and merges shared
 * data. On a first run it shows a setup wizard, then it enforces a password and encryption before
 * the main form runs. The static fields CurrentUser, IsAdmin, MustSetPassword and Unlocked carry
 * the login outcome to later code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

using Graphics = System.Drawing.Graphics;
using Size = System.Drawing.Size;
using Point = System.Drawing.Point;

/// <summary>
/// Static helpers shared by Main, the login dialogs and the settings code. Most of them write the
/// static login fields as a side effect.
/// </summary>
static class Program
{
    /// <summary>
    /// Native call to opt out of DPI scaling. Both Main and DemoMain wrap the call in try/catch, so
    /// a failure is ignored.
    /// </summary>
    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();
    /// <summary>
    /// Name of the auto-reset event that Main creates and waits on. A second launch sets this event
    /// to ask the running instance to show its window.
    /// </summary>
    const string ShowEventName = "ObmeRex_OneGetir_7c41e9";
    /// <summary>
    /// Name of the single-instance mutex. It is a public static field and not a const, so other
    /// code can change it before TekKopya is called.
    /// </summary>
    public static string TekKopyaAdi = "ObmeRex_TekKopya_7c41e9";
    // Eski kopyalar (v6.9.x ve öncesi) bu ada bırakıyordu; son senaryoda da bek.
    const string EskiTekKopyaAdi = "VeresiyeDefteri_TekKopya";
    /// <summary>
    /// User name recorded for every administrator login and written as the user of the first-setup
    /// audit entry.
    /// </summary>
    public const string AdminName = "Eczacı";
    /// <summary>
    /// Name of the file that ApplySetup writes in Store.Dir, listing one post-setup step per line.
    /// </summary>
    public const string PostSetupFile = "kurulum-sonrasi.txt";
    /// <summary>
    /// Set after a recovery-key login or when no password exists. Main then shows the new-password
    /// dialog and clears the flag afterwards.
    /// </summary>
    public static bool MustSetPassword;
    public static string CurrentUser = "Eczacı";
    public static bool IsAdmin = true;

    /// <summary>
    /// The mutex is requested with initial ownership. The calling thread owns it only when isNew
    /// comes back true; otherwise the caller must wait on it to gain ownership. The caller disposes
    /// it.
    /// </summary>
    public static System.Threading.Mutex TekKopya(out bool isNew)
    {
        return new System.Threading.Mutex(true, TekKopyaAdi, out isNew);
    }

    // Güncelleme yeniden başlatıyorsa: eski sürüm oturumu bırakana kadar (≤15 sn) sıra bekle.
    // Eski kopya hiç yoksa aç-kapa gibi hemen döner.
    static void EskiKopyaBekle()
    {
        // Every error is swallowed, including the one thrown when no mutex with the older name
        // exists. That is the case that makes the method return at once.
        try
        {
            using (var eski = System.Threading.Mutex.OpenExisting(EskiTekKopyaAdi))
            {
                bool alindi;
                // Waits up to 15000 ms. An abandoned mutex means its holder exited without
                // releasing it. The wait still grants ownership, so this case counts as acquired.
                try { alindi = eski.WaitOne(15000); }
                catch (System.Threading.AbandonedMutexException) { alindi = true; }
                // Ownership is given back at once, because this method only waits for the older
                // instance to exit and does not need to hold the mutex.
                if (alindi) try { eski.ReleaseMutex(); } catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Overload that has no staff list and discards the typed password, so only the administrator
    /// password or a recovery key can succeed.
    /// </summary>
    public static bool AskPassword(Settings s)
    {
        string t;
        return AskPassword(s, null, out t);
    }
    /// <summary>
    /// Checks a local login for up to five attempts. On success it sets CurrentUser and IsAdmin and
    /// returns true; cancelling returns false at once. With no stored pwHash it logs in as
    /// administrator without showing a dialog. typed is filled only for an administrator password
    /// login.
    /// </summary>
    public static bool AskPassword(Settings s, System.Collections.Generic.List<Staff> staff, out string typed)
    {
        typed = null;
        if (string.IsNullOrEmpty(s.pwHash)) { CurrentUser = AdminName; IsAdmin = true; return true; }
        // Only active staff who have a stored hash can be chosen. The dialog lists the
        // administrator first, so dialog index i maps to list[i - 1].
        var list = (staff ?? new System.Collections.Generic.List<Staff>()).Where(x => x.active && !string.IsNullOrEmpty(x.hash)).ToList();
        string title = string.IsNullOrWhiteSpace(s.pharmacyName) ? "ObmeRex" : "ObmeRex – " + s.pharmacyName;
        for (int i = 0; i < 5; i++)
        {
            // With staff A and B, the dialog lists the administrator entry, A and B. A UserIndex
            // of 2 then selects list[1], which is B. The last argument is true only when no staff
            // exist and an account session is present.
            var dlg = new PasswordDialog(
                title,
                list.Count > 0 ? new[] { "Eczacı (yönetici)" }.Concat(list.Select(x => x.name)).ToArray() : null,
                list.Count == 0 && Hesap.Session != null);
            try
            {
                // Cancelling stops the loop at once, without using up the remaining attempts.
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return false;
                if (dlg.UserIndex <= 0)
                {
                    // Compares salted hashes, and a null salt is treated as an empty string. Only
                    // this branch can save the password through Hesap.RememberPassword.
                    if (U.Hash(s.pwSalt ?? "", dlg.Pw) == s.pwHash)
                    {
                        if (dlg.Remember) Hesap.RememberPassword(dlg.Pw);
                        typed = dlg.Pw; CurrentUser = AdminName; IsAdmin = true;
                        return true;
                    }
                    // When the password does not match, the same text is tried as a recovery key
                    // after NormRecovery; a null result skips this check. A recovery login sets
                    // MustSetPassword, so Main later asks for a new password.
                    var rec = Store.NormRecovery(dlg.Pw);
                    if (rec != null && !string.IsNullOrEmpty(s.recHash) && U.Hash(s.recSalt ?? "", rec) == s.recHash)
                    {
                        CurrentUser = AdminName; IsAdmin = true; MustSetPassword = true;
                        Log.Info("Kurtarma anahtarıyla giriş yapıldı");
                        return true;
                    }
                }
                else
                {
                    // Subtracts one to skip the administrator entry at index 0. A staff login sets
                    // IsAdmin to false.
                    var p = list[dlg.UserIndex - 1];
                    if (U.Hash(p.salt ?? "", dlg.Pw) == p.hash)
                    {
                        CurrentUser = p.name; IsAdmin = false;
                        return true;
                    }
                }
            }
            finally { dlg.Dispose(); }
            // Each failed attempt shows this warning and the loop continues. After five failures
            // the method returns false.
            MessageBox.Show("Şifre yanlış.", title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        }
        return false;
    }

    /// <summary>
    /// Completes an account login against local data, after Store.Load has run. When the gate
    /// carries a staff name, that name and password are checked against db.staff and the account
    /// prompt is shown again on failure. Otherwise the login is as administrator, and the account
    /// password must become the local password. typedPw returns the password that EnsureEncryption
    /// later uses.
    /// </summary>
    static bool AccountUnlock(Db db, ref Gate gate, bool askedToDecrypt, ref string typedPw)
    {
        // Only the staff path uses more than one iteration. The administrator path always returns
        // during its first pass.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            // Hesapta elle girilebilecek adlar: Ayarlar → Personel'deki aktif personel + "Eczacı".
            string staffName = gate.StaffName == null ? null : gate.StaffName.Trim();
            // Finds an active staff entry with a hash. Names are trimmed and compared ignoring
            // case under the current culture.
            Staff match = staffName == null ? null :
                db.staff.FirstOrDefault(x => x.active && !string.IsNullOrEmpty(x.hash) &&
                    string.Equals((x.name ?? "").Trim(), staffName, StringComparison.CurrentCultureIgnoreCase));
            if (staffName != null)
            {
                if (match != null && U.Hash(match.salt ?? "", gate.StaffPw) == match.hash)
                {
                    CurrentUser = match.name; IsAdmin = false;
                    return true;
                }
                // A wrong staff name or password opens the account dialog again. The new gate may
                // be an administrator or a staff login, and null means the user cancelled.
                gate = AskAccount(Hesap.Session == null ? null : Hesap.Session.user, "Kullanıcı adı ya da şifre yanlış.\n\nEczacı: eczane kullanıcı adınız. Personel: Ayarlar → Personel'de tanımlı adınız.");
                if (gate == null) return false;
                continue;
            }
            CurrentUser = AdminName; IsAdmin = true;
            string pw = gate.AccountPw;
            // The old password is asked for only when a local password exists and the account
            // password does not match it.
            if (!string.IsNullOrEmpty(db.settings.pwHash) && U.Hash(db.settings.pwSalt ?? "", pw) != db.settings.pwHash)
            {
                // Hesap şifresi bu bilgisayarın açılış şifresinden farklıysa eski şifre bir kez sorulur.
                // Eski şifreyi unuttuysa kurtarma anahtarını da kabul et.
                bool ok = askedToDecrypt && typedPw != null &&
                          (U.Hash(db.settings.pwSalt ?? "", typedPw) == db.settings.pwHash || Store.OpenedWithRecovery);
                // Allows up to five tries. Either the old local password or a recovery key is
                // accepted, and cancelling returns false.
                for (int tries = 0; !ok && tries < 5; tries++)
                {
                    string raw = AskRawPassword("Bu bilgisayardaki ESKİ açılış şifresi (bir kez sorulur)");
                    if (raw == null) return false;
                    var rec = Store.NormRecovery(raw);
                    ok = U.Hash(db.settings.pwSalt ?? "", raw) == db.settings.pwHash
                         || (rec != null && !string.IsNullOrEmpty(db.settings.recHash)
                             && U.Hash(db.settings.recSalt ?? "", rec) == db.settings.recHash);
                    if (!ok) MessageBox.Show("Şifre yanlış. Eski şifrenizi unuttuysanız kurtarma anahtarını yazabilirsiniz.", "ObmeRex",
                                             System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                }
                if (!ok) return false;
                // Bundan sonra bu PC'de yalnız hesap şifresiyle girilsin: açılış şifresi de ona eşitlensin.
                SyncLocalPassword(db, pw);
                MessageBox.Show("✔ Bu bilgisayardaki veriler artık eczane hesabı şifrenizle korunuyor.\nBundan sonra tek şifre kullanılır: hesap şifreniz.",
                                "ObmeRex", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            // The account password now serves as the local password, so no separate new password
            // is required.
            typedPw = pw; MustSetPassword = false;
            if (gate.MustChange)
            {
                // Returns the new password, or null when the user cancelled or a network error
                // occurred. Without a new password, startup is refused.
                var np = ForcedPasswordChange(pw);
                if (np == null)
                {
                    MessageBox.Show("Şifre değiştirilmeden devam edilemez. Programı yeniden açıp tekrar deneyin.", "ObmeRex",
                                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    return false;
                }
                // The local password is synced to the new account password only when a local
                // password already exists.
                if (!string.IsNullOrEmpty(db.settings.pwHash)) SyncLocalPassword(db, np);
                // The gate and typedPw take the new password, so the steps after this use it.
                gate.AccountPw = np; typedPw = np; gate.MustChange = false;
            }
            return true;
        }
        return false;
    }
    /// <summary>
    /// Stores the license from the gate only when it is non-empty, differs from the saved one and
    /// Lic.Parse accepts it. A failed save is only logged.
    /// </summary>
    static void ApplyGateLicense(Db db, string key)
    {
        if (string.IsNullOrEmpty(key) || key == db.settings.license) return;
        string err;
        if (Lic.Parse(key, out err) == null) { Log.Info("Hesaptaki lisans geçersiz: " + err); return; }
        db.settings.license = key;
        try { Store.Save(db); } catch (Exception ex) { Log.Error("Lisans kaydı", ex); }
    }

    /// <summary>
    /// Result of the account step. Hidden marks a tray start inside the offline grace period. Auto
    /// marks a login with the remembered password. AccountPw is set for an owner login, StaffName
    /// and StaffPw for a staff login.
    /// </summary>
    public class Gate { public bool Hidden; public bool Auto; public string AccountPw; public string StaffName, StaffPw, License; public bool MustChange; }
    public static bool Unlocked;   // bu PC'ye şifre/hesapla girildi mi (internetsiz girişte evrak gönderilmez)

    /// <summary>
    /// Returns null when the dialog is cancelled.
    /// </summary>
    public static string AskRawPassword(string title)
    {
        using (var dlg = new PasswordDialog(title)) return dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dlg.Pw : null;
    }

    // Ortak klasörde başka makinelerin kayıtları varsa önce yedek alınır, sonra onların anahtarına katılmaya çalışılır.
    static bool OrtakAnahtar(Db db, string pw)
    {
        // Joining is tried only when the data folder is shared, not yet encrypted, and other
        // machines' files are present.
        if (!Store.Shared || Store.Encrypted || Store.ForeignPeers.Count == 0) return false;
        // A failed backup is logged and the join still goes ahead.
        try { Store.HourlyBackup(); } catch (Exception ex) { Log.Error("Birleştirme öncesi yedek", ex); }
        // Returns true only if at least one record set was joined and the store ended up
        // encrypted. Otherwise EnsureEncryption sets its own password.
        return Store.JoinKnown(db, pw) > 0 && Store.Encrypted;
    }

    /// <summary>
    /// Turns on data encryption once a local password exists. It does nothing when there is no
    /// local hash, the store is already encrypted, or pw is null or empty. On any exception it
    /// turns encryption off again and shows a warning, so the data stays in its previous
    /// unencrypted state.
    /// </summary>
    public static void EnsureEncryption(Db db, string pw, IWin32Window owner)
    {
        if (string.IsNullOrEmpty(db.settings.pwHash) || Store.Encrypted || string.IsNullOrEmpty(pw)) return;
        try
        {
            // Şifreleme açmadan ÖNCE ayrı makinelerin kayıtları birleştirilir; sonra eski yedekler de şifrelenir.
            if (!OrtakAnahtar(db, pw))
            {
                Store.SetPassword(pw);
                Store.Save(db);
            }
            // Encrypts old backups in backupDir2. The returned count is shown in the message only
            // when it is greater than zero.
            int moved = Store.EncryptOldBackups(db.settings.backupDir2);
            Welcome.End(false);
            MessageBox.Show(owner, "🔒 Verileriniz artık şifreli saklanıyor." +
                (moved > 0 ? "\n" + moved + " eski yedek dosyası da şifrelendi." : "") +
                "\n\nBu bilgisayarda program şifre sormadan da hatırlatma gösterebilir; yedekleri başka bir bilgisayarda açmak için açılış şifreniz gerekir.",
                "Veri şifreleme", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            Store.ClearEncryption();
            MessageBox.Show(owner, "Şifreleme açılamadı, veriler şifresiz kalmaya devam ediyor:\n" + ex.Message, "Veri şifreleme", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        }
    }

    [STAThread]
    static void Main(string[] args)
    {
        // Arguments match only as whole words, ignoring case. "/demo" skips all of the startup
        // that follows.
        bool startHidden = args.Any(a => string.Equals(a, "/tray", StringComparison.OrdinalIgnoreCase));
        bool restarting = args.Any(a => string.Equals(a, "/restart", StringComparison.OrdinalIgnoreCase));
        if (args.Any(a => string.Equals(a, "/demo", StringComparison.OrdinalIgnoreCase))) { DemoMain(); return; }
        // Güncelleme yeniden başlattıysa eski sürüm oturumu henüz çıkmamış olabilir.
        if (restarting) EskiKopyaBekle();
        bool isNew;
        // Disposing the mutex at the end of Main closes it. Every return inside this block
        // therefore gives up the instance lock.
        using (System.Threading.Mutex mutex = TekKopya(out isNew))
        {
            // A restarted instance waits up to 15 s for the previous process to let go of the
            // mutex. An abandoned mutex counts as acquired, which covers a previous process that
            // exited without releasing it.
            if (!isNew && restarting)
            {
                try { isNew = mutex.WaitOne(15000); }   // süresi dolan oturumu devralınca AbandonedMutexException
                catch (System.Threading.AbandonedMutexException) { isNew = true; }
            }
            // Another instance is running. A normal launch asks it to show its window through the
            // event, or shows a message if the event cannot be opened. A tray launch quits
            // silently.
            if (!isNew)
            {
                if (!startHidden)
                {
                    try
                    {
                        System.Threading.EventWaitHandle.OpenExisting(ShowEventName).Set();
                    }
                    catch { MessageBox.Show("ObmeRex zaten açık.", "ObmeRex", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information); }
                }
                return;
            }
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Log.Hook();
            // Scale is the screen DPI divided by 96. For example, 144 DPI gives a scale of 1.5.
            using (var g = Graphics.FromHwnd(IntPtr.Zero)) U.Scale = g.DpiX / 96f;
            Theme.Init();
            Local.Load();
            // When auto-start is enabled, its entry is written again. Errors are only logged.
            try { if (AutoStart.Get()) AutoStart.Set(true); } catch (Exception ex) { Log.Error("Otomatik açılış kaydı", ex); }
            // Ortak klasöre ulaşılamıyorsa bağlantı beklenir; önce yerel kayıttaki "bu makinenin konumu" denenir.
            if (Store.Shared && !IkinciPc.Ulasilir(Store.DataDir, 3000))
            {
                Log.Info("Ortak klasöre ulaşılamadı: " + Store.DataDir);
                string klasor = Store.DataDir;
                // The folder read from the pointer file, when present, is preferred over
                // Store.DataDir as the folder to wait for.
                try { if (File.Exists(Store.PointerFile)) klasor = File.ReadAllText(Store.PointerFile).Trim(); } catch { }
                using (var bekle = new BaglantiBekleForm(klasor))
                {
                    // Cancelling the wait ends startup.
                    if (bekle.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                    Log.Info("Ortak klasöre ulaşıldı: " + bekle.Bulunan);
                    // Bağlandığı klasör başkaysa yol tutarlılığı için yeniden başlat.
                    string a = bekle.Bulunan.TrimEnd('\\'), b = Store.DataDir.TrimEnd('\\');
                    if (!string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
                    {
                        // The new process starts with /restart, so it waits on the mutex. This
                        // process disposes the mutex without releasing it, and the new process's
                        // wait treats the abandoned mutex as acquired.
                        try { Process.Start(Application.ExecutablePath, "/restart" + (startHidden ? " /tray" : "")); } catch (Exception ex) { Log.Error("Yeniden açma", ex); }
                        return;
                    }
                }
            }
            if (Bag.RolSimdi == "ana") IkinciPc.UyanikTut();
            Gate gate = null;
            // The account gate runs before any data is loaded. A null gate means the user
            // cancelled, and startup ends.
            if (Hesap.Required)
            {
                gate = AccountGate(startHidden, restarting);
                if (gate == null) return;
            }
            // Yarım yazım (akü/donma sonrası) varsa program açılmadan önce asıl dosyaya alınır.
            Store.KurtarYarim(Store.DataFile);
            // Only a local, non-shared setup with no data file yet counts as a first run.
            bool firstRun = !Store.Shared && !File.Exists(Store.DataFile);
            bool askedToDecrypt = false;
            string typedPw = null;
            int decryptTries = 0;
            // Callback that Store.Load calls for the decryption password. The first call reuses
            // the account password when one exists; later calls prompt. It records that a prompt
            // happened and what was typed, so the later steps do not ask again.
            Func<string> decryptPw = () =>
            {
                askedToDecrypt = true; decryptTries++;
                if (decryptTries == 1 && gate != null && gate.AccountPw != null) { typedPw = gate.AccountPw; return typedPw; }
                typedPw = AskRawPassword(gate != null ? "Bu bilgisayardaki eski açılış şifresini girin" : "Veriler şifreli – açılış şifrenizi girin");
                return typedPw;
            };
            Db db;
            try
            {
                db = Store.Load(decryptPw);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                Welcome.End(false);
                Log.Error("Veri dosyası okunamadı", ex);
                MessageBox.Show("Veri dosyası okunamadı:\n" + Store.DataFile + "\n\n" + ex.Message + "\n\nVerileriniz silinmedi. 'Yedekler' klasöründeki en son yedeği 'ObmeRex-Veri.json' adıyla program klasörüne kopyalayarak geri dönebilirsiniz.", "ObmeRex", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            // Günlük zinciri: sessiz bozulma ve elle silinmiş kayıt için açılışta kanıt.
            // Ortak klasördeki dosya adlarından bilinen PC kimlikleri toplanır.
            var knownM = new List<string> { Store.MachineId };
            try
            {
                foreach (var f in Store.PeerFiles())
                {
                    var stem = Path.GetFileNameWithoutExtension(f);
                    // The machine id is the text after the first '-' that follows "Veri". For
                    // "ObmeRex-Veri-PC2", "Veri" is at 9, the dash is at 13 and the id is "PC2".
                    // Without "Veri", IndexOf gives -1, so the search starts at 0. A k of 0 or -1
                    // adds nothing.
                    int k = stem.IndexOf('-', stem.IndexOf("Veri", StringComparison.OrdinalIgnoreCase) + 1);
                    if (k > 0) knownM.Add(stem.Substring(k + 1));
                }
            }
            catch { }
            try
            {
                // The second argument is true only for non-shared storage. The result is kept in
                // Chain.Last, and a failed check is only logged.
                Chain.Last = Chain.Verify(db, !Store.Shared, knownM);
                if (!Chain.Last.Ok) Log.Info("Zincir uyarısı: " + Chain.Last.Detail);
            }
            catch (Exception ex) { Log.Error("Zincir doğrulama", ex); }
            // Ortak klasördeki güncel ayarlar açılışta çekilir.
            if (Store.Shared)
            {
                try { Store.SyncFromDisk(db); }
                catch (Exception ex) { Log.Error("Açılışta eşitleme", ex); }
            }
            // Ağ kesintisi sırasında yerelde kalan değişiklikler ortak veriye katılır.
            if (Store.Shared)
            {
                try { Store.AbsorbOutage(db); } catch (Exception ex) { Log.Error("Ağ kesintisi değişikliklerini katma", ex); }
            }
            // Migrates the old bigFont flag to a level: true becomes 1 and false becomes 0.
            if (!db.settings.fontLevel.HasValue) db.settings.fontLevel = db.settings.bigFont ? 1 : 0;
            // Level 2 maps to 13.5, level 1 to 12 and any other value to 10.
            U.FontSize = db.settings.fontLevel == 2 ? 13.5f : (db.settings.fontLevel == 1 ? 12f : 10f);
            if (NeedsWho(gate, db))
            {
                // Kayıtlı şifreyle otomatik girildiyse ve personel varsa kimin kullandığı sorulur.
                Welcome.End(false);
                // Replaces the automatic gate with one the user enters, so a staff member can
                // identify themselves. Cancelling ends startup.
                gate = AskAccount(Hesap.Session == null ? null : Hesap.Session.user, null);
                if (gate == null) return;
            }
            // Hesapla girildiyse kilit hesap/personel bilgisiyle açılır; hesap yoksa açılış şifresi sorulur.
            if (gate != null && !gate.Hidden)
            {
                // Returning false, on cancel or after failed attempts, ends startup.
                if (!AccountUnlock(db, ref gate, askedToDecrypt, ref typedPw)) return;
            }
            else if (gate == null && !startHidden && !askedToDecrypt)
            {
                // Runs only without an account gate and outside tray mode. It is also skipped when
                // the decryption prompt already checked a password.
                string t;
                // typedPw is assigned only when AskPassword succeeds, because a failure returns
                // before this statement.
                if (!AskPassword(db.settings, db.staff, out t)) return; typedPw = t;
            }
            // Unlocked: bu açılışta şifre ya da hesapla girildi mi (gizli açılışta girilmemiş sayılır).
            Unlocked = gate != null ? !gate.Hidden : !startHidden;
            // Kurtarma anahtarıyla giriş yapıldıysa yeni şifre seçtir.
            if (Store.OpenedWithRecovery && gate == null) MustSetPassword = true;
            // The gate's license is applied only after the login has completed.
            if (gate != null) ApplyGateLicense(db, gate.License);

            // İlk kez açılıyorsa (ya da şifre hiç yoksa) kurulum sihirbazı gösterilir; hesapla girildiyse
            // sihirbazdaki şifre hesap şifresine sabitlenir.
            bool needsPw = string.IsNullOrEmpty(db.settings.pwHash);
            // When an account is in use, the wizard's password field is fixed to the account
            // password.
            SetupWizard.FixedPassword = gate != null ? gate.AccountPw : null;
            // When no local password exists but the account supplied one, existing data gets the
            // account password as its local password instead of going through the wizard.
            if (needsPw && gate != null && gate.AccountPw != null)
            {
                // Bu PC'de açılış şifresi yoksa ve veri varsa açılış şifresi hesap şifresine eşitlenir.
                if (!firstRun || db.customers.Count != 0)
                {
                    SyncLocalPassword(db, gate.AccountPw);
                    typedPw = gate.AccountPw;
                    needsPw = false;
                }
            }
            // The wizard runs only on a true first run with no customers and still no password.
            if (needsPw && firstRun && db.customers.Count == 0)
            {
                Welcome.End(false);
                using (var w = new SetupWizard())
                {
                    var r = w.ShowDialog();
                    // A Yes result means "join as a second PC" when a join target was chosen.
                    // Otherwise Yes falls through to the OK check below.
                    if (r == System.Windows.Forms.DialogResult.Yes)
                    {
                        // "Bu bilgisayar ikinci PC" — ortak klasörü seçip kabuğu yeniden başlat
                        if (w.JoinUnc != null || w.JoinBag != null)
                        {
                            // Each join path returns an error text, or null on success.
                            string jerr = w.JoinBag != null ? BagBekleForm.Calistir(null, w.JoinBag) : ApplyJoin(w.JoinUnc);
                            if (jerr != null)
                            {
                                MessageBox.Show("Ortak klasör ayarlanamadı:\n" + jerr, "ObmeRex",
                                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                                return;
                            }
                            Log.Info("İkinci bilgisayar olarak bağlandı: " + w.JoinHost);
                            // The mutex is owned here, because only a new instance reaches this
                            // point. Releasing it lets the restarted process acquire it directly.
                            mutex.ReleaseMutex();
                            try { Process.Start(Application.ExecutablePath, "/restart"); } catch (Exception ex) { Log.Error("Bağlandıktan sonra yeniden açma", ex); }
                            return;
                        }
                    }
                    // Any result other than OK, including Yes without a join target, ends startup.
                    if (r != System.Windows.Forms.DialogResult.OK) return;
                    bool mainPc; string setupPw;
                    // Returns true when this machine was set up as the main PC with a shared
                    // folder. Such a setup requires a restart so that the shared paths take
                    // effect.
                    mainPc = ApplySetup(db, w, out setupPw);
                    typedPw = setupPw; needsPw = false; MustSetPassword = false;
                    // Ortak klasör kurulduysa yeniden başlatıp baştan aç
                    if (mainPc)
                    {
                        mutex.ReleaseMutex();
                        try { Process.Start(Application.ExecutablePath, "/restart"); } catch (Exception ex) { Log.Error("Kurulum sonrası yeniden açma", ex); }
                        return;
                    }
                }
            }

            if (needsPw)
            {
                Welcome.End(false);
                MustSetPassword = true;
                MessageBox.Show("ObmeRex tüm hasta ve işlem bilgilerini bu bilgisayarda şifreli (AES-256) saklar.\n\nDevam etmek için bir açılış şifresi belirleyin. Bu şifreyi unutmayın; kurtarma anahtarını da yazdırıp saklayın (Ayarlar → Yedek ve kayıtlar → Kurtarma anahtarı).", "ObmeRex – Şifre gerekli", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }

            // Cancelling is allowed only when a password already exists, as after a recovery-key
            // login. When no password exists, the program will not open without one.
            if (MustSetPassword)
            {
                using (var nd = new NewPasswordDialog())
                {
                    var r = nd.ShowDialog();
                    if (r != System.Windows.Forms.DialogResult.OK && needsPw)
                    {
                        MessageBox.Show("Şifre belirlenmeden program açılmaz; bilgiler şifresiz bırakılamaz.", "ObmeRex", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                        return;
                    }
                    if (r == System.Windows.Forms.DialogResult.OK)
                    {
                        typedPw = nd.Pw;
                        // Each password change gets a fresh salt. The Store password is updated
                        // before saving.
                        db.settings.pwSalt = U.NewId(); db.settings.pwHash = U.Hash(db.settings.pwSalt, nd.Pw); Store.SetPassword(nd.Pw);
                        // Şifre değişti: eski kurtarma anahtarı artık geçersiz.
                        db.settings.recHash = null; db.settings.recSalt = null; db.settings.recCreated = null;
                        try { Store.Save(db); } catch (Exception ex) { Log.Error("Yeni şifre kaydı", ex); }
                        MessageBox.Show("✔ Yeni şifreniz kaydedildi.\n\nŞimdi Ayarlar → Sistem durumu bölümünden YENİ bir kurtarma anahtarı yazdırıp kasaya koyun.", "ObmeRex", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    }
                }
                MustSetPassword = false;
            }

            // Şifre yeni belirlendiyse veri şifreli dosyaya taşınır (yedeklerle kurtarıldığında da geçerli).
            EnsureEncryption(db, typedPw, null);

            // Oturum başına bir kez günlük yedek
            try { Store.DailyBackup(); } catch (Exception ex) { Log.Error("Açılış yedeği", ex); }

            var form = new MainForm(db, startHidden);
            form.Shown += (s, e) => Welcome.End(true);
            // Reading Handle creates the window now, so the show thread's BeginInvoke works before
            // Application.Run.
            var h = form.Handle;   // pencere tutamacı Run'dan önce oluşturulsun (BeginInvoke için)
            var showEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, ShowEventName);
            // Each time the event is signalled, the form is shown from the UI thread. If
            // BeginInvoke fails, the loop ends. The background flag keeps the thread from holding
            // the process open.
            var showThread = new System.Threading.Thread(() => { while (showEvent.WaitOne()) { try { form.BeginInvoke((Action)form.ShowFromTray); } catch { break; } } }) { IsBackground = true };
            showThread.Start();
            // Background store errors and outage notices are passed to the UI thread only while
            // the form exists and has a handle.
            Store.ArkaHata += ex => { try { if (!form.IsDisposed && form.IsHandleCreated) form.BeginInvoke((Action)(() => form.ArkaKayitHatasi(ex))); } catch { } };
            Store.ArkaKesinti += () => { try { if (!form.IsDisposed && form.IsHandleCreated) form.BeginInvoke((Action)form.ArkaKesintiGoster); } catch { } };
            // Background writing is disabled in demo mode. After Application.Run returns, it is
            // switched off and Store.Bekle is called.
            Store.ArkaYaz = !AppInfo.Demo;
            Application.Run(form);
            Store.ArkaYaz = false;
            Store.Bekle();
        }   // using
    }

    // ---------- DEMO ----------
    static void DemoMain()
    {
        bool isNew;
        // The demo uses its own mutex name, so it can run next to the normal program. It uses
        // generated data and skips the account gate, the password check and Store.Load.
        using (var mutex = new System.Threading.Mutex(true, "ObmeRex_Demo_TekKopya", out isNew))
        {
            if (!isNew) { MessageBox.Show("Demo zaten açık.", "ObmeRex – Demo", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information); return; }
            AppInfo.Demo = true;
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Log.Hook();
            using (var g = Graphics.FromHwnd(IntPtr.Zero)) U.Scale = g.DpiX / 96f;
            Theme.Init();
            Local.Load();
            var db = DemoData.Build(DateTime.Today);
            U.FontSize = 10f;   // sihirbazın önceki font tercihi demoda büyük kalmasın
            Application.Run(new MainForm(db, false));
        }
    }

    /// <summary>
    /// Applies the wizard's answers. It saves the pharmacy details, a fresh password hash and local
    /// options, adds an audit entry, saves the data and writes the post-setup step list. It returns
    /// true only when the main-PC option was chosen and the shared folder was set up without an
    /// error.
    /// </summary>
    public static bool ApplySetup(Db db, SetupWizard w, out string typedPw)
    {
        typedPw = w.Password;
        db.settings.pharmacyName = w.PharmacyName;
        // Empty phone or address values leave the existing settings unchanged.
        if (w.Phone.Length > 0) db.settings.phone = w.Phone;
        if (w.Address.Length > 0) db.settings.address = w.Address;
        db.settings.pwSalt = U.NewId(); db.settings.pwHash = U.Hash(db.settings.pwSalt, w.Password); Store.SetPassword(w.Password);
        Local.Medula = w.LocalMedula; Local.Card = w.LocalCard; Local.AutoWa = w.LocalWa; Local.Save();
        db.audit.Add(new AuditEntry { time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), action = "İlk kurulum", detail = w.PharmacyName, user = AdminName });
        Store.Save(db);
        var steps = new System.Collections.Generic.List<string>();
        if (w.DoRecovery) steps.Add("kurtarma");
        if (w.DoImport) steps.Add("excel");
        if (w.DoZoe) steps.Add("zoe");
        if (w.DoTour) steps.Add("tur");
        if (w.DoGuide) steps.Add("kilavuz");
        // "hosgeldin" is always the last step, after whichever optional steps were chosen.
        steps.Add("hosgeldin");
        // Writes one step per line. A failed write is only logged.
        try { File.WriteAllLines(Path.Combine(Store.Dir, PostSetupFile), steps.ToArray()); } catch (Exception ex) { Log.Error("Kurulum sonrası dosyası", ex); }
        // Ana eczane bilgisayarı: ortak klasör burada oluşturulup paylaşıma açılır.
        if (!w.MainPc) return false;
        try
        {
            Directory.CreateDirectory(@"C:\ObmeRexOrtak");
            var err = MainForm.SetSharedFolder(@"C:\ObmeRexOrtak", null);
            // Failing to set up the shared folder does not stop setup. It shows a message and the
            // program continues as a standalone machine.
            if (err != null)
            {
                MessageBox.Show("Ortak klasör hazırlanamadı: " + err
                    + "\n\nProgram şimdilik yalnızca bu bilgisayarda çalışacak; sonra Ayarlar → Eczanedeki 2. bilgisayar'dan yeniden deneyebilirsiniz.",
                    "ObmeRex");
                return false;
            }
            return true;
        }
        catch (Exception ex) { Log.Error("Ana bilgisayar kurulumu", ex); return false; }
    }

    // Bu bilgisayar ikinci eczane bilgisayarı olarak ortak klasöre bağlanır.
    public static string ApplyJoin(string unc)
    {
        // Returns the error text from SetSharedFolder. On success it applies and saves the
        // second-PC local defaults, then returns null.
        string err = MainForm.SetSharedFolder(unc, null);
        if (err != null) return err;
        JoinDefaults(true);
        return null;
    }

    /// <summary>
    /// Clears syncOff in the given settings and changes nothing else.
    /// </summary>
    public static void JoinSettings(Settings s) { s.syncOff = false; }
    public static void JoinDefaults(bool save)
    {
        Local.AutoWa = false; Local.Medula = true; Local.Card = true;
        if (save) Local.Save();
    }

    /// <summary>
    /// Decides the account login at startup. A tray start with a session inside the offline grace
    /// period gets a hidden gate without a dialog. Otherwise the remembered password is tried
    /// first, with the welcome splash shown only for a visible, non-restart start. If that fails,
    /// the account dialog opens with any note from the attempt.
    /// </summary>
    public static Gate AccountGate(bool startHidden, bool restart)
    {
        Hesap.Load();
        // Gizli (tepsi) açılışta internetsiz süre içindeyse oturum sorulmadan kullanılır.
        if (startHidden && Hesap.Session != null && Hesap.WithinGrace)
            return new Gate { Hidden = true, License = Hesap.Session.license };
        string note = null;
        if (Hesap.RememberedPassword != null)
        {
            bool visible = !restart && !startHidden;
            if (visible) Welcome.Begin(System.Drawing.Rectangle.Empty);
            var auto = AutoAccount(out note);
            // Auto is false after a restart, so NeedsWho does not ask again who is using the
            // program.
            if (auto != null) { auto.Auto = !restart; if (visible) Welcome.Done(Hesap.Session != null ? Hesap.Session.eczane : null); return auto; }
            if (visible) Welcome.End(false);
        }
        return AskAccount(Hesap.Session == null ? null : Hesap.Session.user, note);
    }

    static bool HasStaff(System.Collections.Generic.List<Staff> staff)
    {
        // A null list, or one with no active staff who have a hash, counts as having no staff.
        return staff != null && staff.Any(x => x.active && !string.IsNullOrEmpty(x.hash));
    }
    // Kayıtlı şifreyle otomatik girildiyse ve personel varsa kimin kullandığı sorulmalı.
    public static bool NeedsWho(Gate g, Db db)
    {
        return g != null && g.Auto && HasStaff(db.staff);
    }

    /// <summary>
    /// Lets later code skip the password prompt. It never skips when staff exist. It skips when
    /// this session is already unlocked, or when the remembered password matches the local hash; in
    /// that case it also logs in as administrator and sets Unlocked.
    /// </summary>
    public static bool SkipPassword(Settings s, System.Collections.Generic.List<Staff> staff, out string typed)
    {
        typed = null;
        // Personel varsa şifre sorusu atlanmaz.
        if (HasStaff(staff)) return false;
        if (Unlocked) return true;
        var pw = Hesap.RememberedPassword;
        if (pw == null || string.IsNullOrEmpty(s.pwHash) || U.Hash(s.pwSalt ?? "", pw) != s.pwHash) return false;
        typed = pw;
        CurrentUser = AdminName; IsAdmin = true;
        Unlocked = true;
        return true;
    }

    /// <summary>
    /// Logs in with the remembered password and the saved session user. Returns null when either is
    /// missing or the login fails.
    /// </summary>
    static Gate AutoAccount(out string note)
    {
        note = null;
        var pw = Hesap.RememberedPassword;
        if (pw == null || Hesap.Session == null) return null;
        var r = Hesap.Login(Hesap.Session.user, pw);
        if (r.Ok)
        {
            Hesap.RememberPassword(pw);   // sunucu dönünce kaydın uzaması için
            Log.Info("Kayıtlı şifreyle girildi");
            return new Gate { AccountPw = pw, License = r.License, MustChange = r.MustChange };
        }
        // For the "yanlis" failure code, the remembered password is forgotten and the user is
        // asked to type it again. Other failures pass on the error text as the dialog note.
        if (r.Code == "yanlis") { Hesap.ForgetPassword(); note = "Kayıtlı şifre artık geçerli değil (şifre değişmiş olabilir). Şifrenizi yeniden yazın."; }
        else note = r.Error;
        return null;
    }

    /// <summary>
    /// Shows the account dialog, and its Try callback does the login work. The gate built in that
    /// callback is returned only when the dialog ends with OK. The remembered password is filled in
    /// only when the normalised user matches the session user.
    /// </summary>
    public static Gate AskAccount(string user, string note)
    {
        Gate result = null;
        string rememberedPw = Hesap.Session != null && user != null && Hesap.NormUser(user) == Hesap.Session.user
            ? Hesap.RememberedPassword : null;
        using (var dlg = new AccountLoginDialog(user, note, rememberedPw))
        {
            dlg.Try = delegate (AccountLoginDialog d)
            {
                string u = Hesap.NormUser(d.User);
                // Hesap sahibinden başka bir ad (e-posta değil) yazıldıysa personel girişi sayılır; hesabın geçerliliği denetlenir.
                if (Hesap.Session != null && u != Hesap.Session.user && !u.Contains("@"))
                {
                    var hr = Hesap.Check();
                    if (hr.Ok)
                    {
                        result = new Gate { StaffName = d.User, StaffPw = d.Pw, License = hr.License, MustChange = false };
                        return true;
                    }
                    d.ShowError(hr.NetError ? "İnternet yok ve internetsiz çalışma süresi doldu. Eczacı (hesap sahibi) girişi gerekiyor." : (hr.Error ?? "Eczane hesabıyla yeniden giriş yapılmalı."));
                    return false;
                }
                var r = Hesap.Login(u, d.Pw);
                // Başvuru onay bekliyorsa onay penceresi gösterilir.
                if (!r.Ok && r.Code == "bekliyor") {
                    using (var im = new PendingApprovalDialog(u, d.Pw)) {
                        d.Hide();
                        bool onaylandi = im.ShowDialog() == System.Windows.Forms.DialogResult.OK && im.Result != null && im.Result.Ok;
                        if (!onaylandi) { d.Show(); d.ShowError("Başvurunuz onaylanınca bu kullanıcı adı ve şifreyle girebilirsiniz."); return false; }
                        r = im.Result;
                    }
                }
                if (!r.Ok) { d.ShowError(r.Error); return false; }
                // The remember checkbox decides whether the password is stored or forgotten, on
                // every successful login.
                if (d.Remember) Hesap.RememberPassword(d.Pw); else Hesap.ForgetPassword();
                result = new Gate { AccountPw = d.Pw, License = r.License, MustChange = r.MustChange };
                if (r.Offline) Welcome.End(false);
                // An offline login shows the remaining grace hours, after closing the splash so
                // the message is visible.
                if (r.Offline) MessageBox.Show(d, "İnternet bağlantısı yok – internetsiz giriş yapıldı.\nYaklaşık " + Hesap.GraceHoursLeft + " saat içinde internete bağlanın.", "ObmeRex", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return true;
            };
            return dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK ? result : null;
        }
    }

    /// <summary>
    /// Stores the password only when it matches the local hash. Returns whether Hesap actually kept
    /// it.
    /// </summary>
    public static bool TryRemember(Settings s, string pw)
    {
        if (string.IsNullOrEmpty(pw) || string.IsNullOrEmpty(s.pwHash)) return false;
        if (U.Hash(s.pwSalt ?? "", pw) != s.pwHash) return false;
        Hesap.RememberPassword(pw);
        return Hesap.RememberedPassword != null;
    }

    /// <summary>
    /// Repeats the change dialog until the server accepts a new password. It returns null when the
    /// dialog is cancelled or a network error occurs; other errors are shown and the user can try
    /// again.
    /// </summary>
    public static string ForcedPasswordChange(string currentPw)
    {
        while (true)
        {
            using (var dlg = new AccountPasswordDialog(true, false))
            {
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return null;
                var r = Hesap.ChangePassword(currentPw, dlg.Pw);
                if (r.Ok) return dlg.Pw;
                MessageBox.Show(r.Error, "Şifre değiştir", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                if (r.NetError) return null;
            }
        }
    }

    /// <summary>
    /// Makes pw the local password. It sets a fresh salt and hash and the Store password, then
    /// saves; a failed save is only logged.
    /// </summary>
    public static void SyncLocalPassword(Db db, string pw)
    {
        db.settings.pwSalt = U.NewId();
        db.settings.pwHash = U.Hash(db.settings.pwSalt, pw);
        Store.SetPassword(pw);
        try { Store.Save(db); } catch (Exception ex) { Log.Error("Şifre eşitleme kaydı", ex); }
    }
}
