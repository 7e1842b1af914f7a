/*
 * Supplies the installer's interface text in English or Turkish. The language is decided once,
 * when the static Turkish field initializes. The checks run in order: a language marker file in
 * Host.DorridexData, then the LANG variable, then a platform lookup on Windows or macOS, and
 * finally the current UI culture. Get reads the Turkish or English table, falls back to English
 * and then to the key itself, and fills placeholders using the invariant culture.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Dorridex.Installer.Core;

namespace Dorridex.Installer;

public static class Strings
{
    // Önce launcher'ın kaydettiği uygulama dili; dosya yoksa sistem diline bakılıyor.
    public static readonly bool Turkish = DetectTurkish();

    /// <summary>
    /// This native call is reached only behind the OperatingSystem.IsWindows check, so other
    /// platforms never invoke it.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern ushort GetUserDefaultUILanguage();

    /// <summary>
    /// The first check that reaches a decision wins. A marker file holding anything other than "tr"
    /// returns false at once, and no system setting is consulted after that.
    /// </summary>
    private static bool DetectTurkish()
    {
        try
        {
            var marker = Path.Combine(Host.DorridexData, "index.language");
            if (File.Exists(marker))
                return File.ReadAllText(marker).Trim().Equals("tr", StringComparison.OrdinalIgnoreCase);
        }
        catch { }

        // A missing LANG becomes an empty string, which never matches. Matching is by prefix, so
        // "tr_TR.UTF-8" is accepted.
        var lang = Environment.GetEnvironmentVariable("LANG") ?? "";
        if (lang.StartsWith("tr", StringComparison.OrdinalIgnoreCase)) return true;

        if (OperatingSystem.IsWindows())
            return GetUserDefaultUILanguage() == 0x041F; // 1055
        // macOS'ta LANG çoğu kez boş gelir; tercihlerdeki ilk dilden karar ver.
        if (OperatingSystem.IsMacOS())
        {
            try
            {
                // "defaults read -g AppleLanguages" prints a parenthesized list with one language
                // per line. Skip(1) drops the opening "(" line, leaving the first preferred
                // language, and the trims reduce a line such as     "tr-TR", to tr-TR.
                var psi = new ProcessStartInfo("defaults", "read -g AppleLanguages")
                { RedirectStandardOutput = true, UseShellExecute = false };
                // If Process.Start returns null, first is null and the method returns false.
                using var p = Process.Start(psi);
                var first = p?.StandardOutput.ReadToEnd().Split('\n').Skip(1).FirstOrDefault();
                // Once the process has started, the macOS branch returns its answer even when it
                // is false. Only an exception falls through to the culture check.
                return first != null && first.Trim().Trim('"', ',', ' ').StartsWith("tr", StringComparison.OrdinalIgnoreCase);
            }
            catch { }
        }
        // The last fallback covers Linux and other platforms, and macOS when running defaults
        // throws.
        return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr";
    }

    /// <summary>
    /// English table. Get also uses it as the fallback when a key is missing from the Turkish
    /// table. Placeholders such as {0} and {1} are filled in by Get.
    /// </summary>
    private static readonly Dictionary<string, string> En = new()
    {
        ["Title"] = "GallaVan",
        ["Welcome.Title"] = "Install Dorridex",
        ["Welcome.Subtitle"] = "Minecraft launcher with Dorridex Client, Vanilla and Modrinth support.",
        ["Welcome.Version"] = "Version {0} will be installed.",
        ["Welcome.VersionLoading"] = "Checking the latest version…",
        ["Welcome.VersionFailed"] = "Could not reach the update server.",
        ["Welcome.Location"] = "Install location",
        ["Welcome.Browse"] = "Browse…",
        ["Welcome.Desktop"] = "Create a desktop shortcut",
        ["Welcome.StartMenu"] = "Add to the Start menu",
        ["Welcome.AppMenu"] = "Add to the applications menu",
        ["Welcome.MacNote"] = "Dorridex will appear in Launchpad and Finder → Applications.",
        ["Welcome.NoAdmin"] = "No administrator rights needed.",
        ["Welcome.PickFolder"] = "Choose where to install Dorridex",
        ["Install"] = "Install",
        ["Cancel"] = "Cancel",
        ["Close"] = "Close",
        ["Finish"] = "Finish",
        ["Retry"] = "Try again",
        ["Back"] = "Back",
        ["RunAsAdmin"] = "Run as administrator",

        ["Maint.Title"] = "Dorridex is installed",
        ["Maint.Installed"] = "Installed version: {0}",
        ["Maint.Latest"] = "Latest version: {0}",
        ["Maint.UpToDate"] = "You have the latest version.",
        ["Maint.UpdateAvailable"] = "An update is available.",
        ["Maint.Location"] = "Location: {0}",
        ["Maint.Update"] = "Update",
        ["Maint.Repair"] = "Repair",
        ["Maint.Open"] = "Open Dorridex",
        ["Maint.Uninstall"] = "Uninstall",
        ["Unknown"] = "unknown",

        ["Progress.Installing"] = "Installing Dorridex",
        ["Progress.Updating"] = "Updating Dorridex",
        ["Progress.Uninstalling"] = "Uninstalling Dorridex",
        ["Step.Checking"] = "Checking for the latest version…",
        ["Step.Comparing"] = "Checking installed files…",
        ["Step.Downloading"] = "Downloading…",
        ["Step.Extracting"] = "Extracting…",
        ["Step.WaitingLauncher"] = "Waiting for Dorridex to close…",
        ["Step.Copying"] = "Copying files…",
        ["Step.Shortcuts"] = "Creating shortcuts…",
        ["Step.Finishing"] = "Finishing…",
        ["Step.Removing"] = "Removing files…",
        ["Step.UpToDate"] = "Already up to date.",
        ["Bytes"] = "{0} of {1}",

        ["Done.Installed"] = "Dorridex is ready",
        ["Done.InstalledText"] = "Dorridex {0} was installed.",
        ["Done.Updated"] = "Dorridex is up to date",
        ["Done.UpdatedText"] = "Dorridex {0} is installed.",
        ["Done.Launch"] = "Start Dorridex now",
        ["Done.Uninstalled"] = "Dorridex was removed",
        ["Done.UninstalledText"] = "Thanks for playing with Dorridex.",

        ["Uninstall.Title"] = "Uninstall Dorridex?",
        ["Uninstall.Text"] = "The launcher, its shortcuts and its update tool will be removed from this computer.",
        ["Uninstall.Data"] = "Also delete accounts, settings and downloaded game files",
        ["Uninstall.DataNote"] = "This cannot be undone. Your Minecraft worlds in .minecraft are not touched.",
        ["Uninstall.Confirm"] = "Uninstall",

        ["Error.Title"] = "Something went wrong",
        ["Err.NoRelease"] = "No Dorridex build has been published for this platform ({0}) yet.",
        ["Err.BadManifest"] = "The update information is invalid: {0}",
        ["Err.Hash"] = "The downloaded file \"{0}\" is damaged (checksum mismatch). Please try again.",
        ["Err.Missing"] = "The download does not contain \"{0}\".",
        ["Err.Running"] = "Dorridex is still running. Close it and try again.",
        ["Err.NoAccess"] = "Setup cannot write to:\n{0}\n\nChoose another location or allow administrator access.",
        ["Err.Locked"] = "\"{0}\" is in use by another program. Close Dorridex and try again.",
        ["Err.Network"] = "Could not download the update. Check your internet connection.\n\n{0}",
        ["Err.Canceled"] = "Canceled.",
        ["Err.NotEmpty"] = "The selected folder already contains other files. Choose an empty folder or a new one.",
    };

    /// <summary>
    /// Turkish table, looked up with the same keys as the English one.
    /// </summary>
    private static readonly Dictionary<string, string> Tr = new()
    {
        ["Title"] = "Dorridex Kurulum",
        ["Welcome.Title"] = "Dorridex'ı kur",
        ["Welcome.Subtitle"] = "Dorridex Client, Vanilla ve Modrinth destekli Minecraft launcher'ı.",
        ["Welcome.Version"] = "{0} sürümü kurulacak.",
        ["Welcome.VersionLoading"] = "Güncel sürüm kontrol ediliyor…",
        ["Welcome.VersionFailed"] = "Güncelleme sunucusuna ulaşılamadı.",
        ["Welcome.Location"] = "Kurulum konumu",
        ["Welcome.Browse"] = "Gözat…",
        ["Welcome.Desktop"] = "Masaüstüne kısayol oluştur",
        ["Welcome.StartMenu"] = "Başlat menüsüne ekle",
        ["Welcome.AppMenu"] = "Uygulamalar menüsüne ekle",
        ["Welcome.MacNote"] = "Dorridex, Launchpad'de ve Finder → Uygulamalar'da görünecek.",
        ["Welcome.NoAdmin"] = "Yönetici izni gerekmez.",
        ["Welcome.PickFolder"] = "Dorridex'ın kurulacağı yeri seç",
        ["Install"] = "Kur",
        ["Cancel"] = "Vazgeç",
        ["Close"] = "Kapat",
        ["Finish"] = "Bitti",
        ["Retry"] = "Tekrar dene",
        ["Back"] = "Geri",
        ["RunAsAdmin"] = "Yönetici olarak dene",

        ["Maint.Title"] = "Dorridex kurulu",
        ["Maint.Installed"] = "Kurulu sürüm: {0}",
        ["Maint.Latest"] = "Güncel sürüm: {0}",
        ["Maint.UpToDate"] = "En güncel sürümü kullanıyorsun.",
        ["Maint.UpdateAvailable"] = "Yeni bir güncelleme var.",
        ["Maint.Location"] = "Konum: {0}",
        ["Maint.Update"] = "Güncelle",
        ["Maint.Repair"] = "Onar",
        ["Maint.Open"] = "Dorridex'ı aç",
        ["Maint.Uninstall"] = "Kaldır",
        ["Unknown"] = "bilinmiyor",

        ["Progress.Installing"] = "Dorridex kuruluyor",
        ["Progress.Updating"] = "Dorridex güncelleniyor",
        ["Progress.Uninstalling"] = "Dorridex kaldırılıyor",
        ["Step.Checking"] = "Güncel sürüm kontrol ediliyor…",
        ["Step.Comparing"] = "Kurulu dosyalar kontrol ediliyor…",
        ["Step.Downloading"] = "İndiriliyor…",
        ["Step.Extracting"] = "Arşivden çıkarılıyor…",
        ["Step.WaitingLauncher"] = "Dorridex'ın kapanması bekleniyor…",
        ["Step.Copying"] = "Dosyalar kopyalanıyor…",
        ["Step.Shortcuts"] = "Kısayollar oluşturuluyor…",
        ["Step.Finishing"] = "Tamamlanıyor…",
        ["Step.Removing"] = "Dosyalar siliniyor…",
        ["Step.UpToDate"] = "Zaten güncel.",
        ["Bytes"] = "{0} / {1}",

        ["Done.Installed"] = "Dorridex hazır",
        ["Done.InstalledText"] = "Dorridex {0} kuruldu.",
        ["Done.Updated"] = "Dorridex güncel",
        ["Done.UpdatedText"] = "Dorridex {0} kurulu.",
        ["Done.Launch"] = "Dorridex'ı şimdi başlat",
        ["Done.Uninstalled"] = "Dorridex kaldırıldı",
        ["Done.UninstalledText"] = "Dorridex'ı kullandığın için teşekkürler.",

        ["Uninstall.Title"] = "Dorridex kaldırılsın mı?",
        ["Uninstall.Text"] = "Launcher, kısayolları ve güncelleme aracı bu bilgisayardan silinecek.",
        ["Uninstall.Data"] = "Hesapları, ayarları ve indirilen oyun dosyalarını da sil",
        ["Uninstall.DataNote"] = "Bu işlem geri alınamaz. .minecraft içindeki dünyalarına dokunulmaz.",
        ["Uninstall.Confirm"] = "Kaldır",

        ["Error.Title"] = "Bir sorun oluştu",
        ["Err.NoRelease"] = "Bu platform ({0}) için henüz Dorridex sürümü yayınlanmadı.",
        ["Err.BadManifest"] = "Güncelleme bilgisi geçersiz: {0}",
        ["Err.Hash"] = "İndirilen \"{0}\" dosyası bozuk (hash uyuşmuyor). Lütfen tekrar dene.",
        ["Err.Missing"] = "İndirilen paket \"{0}\" dosyasını içermiyor.",
        ["Err.Running"] = "Dorridex hâlâ açık. Kapatıp tekrar dene.",
        ["Err.NoAccess"] = "Kurulum şu konuma yazamıyor:\n{0}\n\nBaşka bir konum seç ya da yönetici iznini onayla.",
        ["Err.Locked"] = "\"{0}\" başka bir program tarafından kullanılıyor. Dorridex'ı kapatıp tekrar dene.",
        ["Err.Network"] = "Güncelleme indirilemedi. İnternet bağlantını kontrol et.\n\n{0}",
        ["Err.Canceled"] = "İptal edildi.",
        ["Err.NotEmpty"] = "Seçilen klasörde başka dosyalar var. Boş ya da yeni bir klasör seç.",
    };

    /// <summary>
    /// For example, Get("Bytes", "1 MB", "5 MB") gives "1 MB of 5 MB" in English and "1 MB / 5 MB"
    /// in Turkish. A key found in neither table, such as "Foo", comes back as "Foo".
    /// </summary>
    public static string Get(string key, params object[] args)
    {
        var dict = Turkish ? Tr : En;
        var text = dict.TryGetValue(key, out var v) ? v : (En.TryGetValue(key, out var e) ? e : key);
        // Formatting happens only when arguments are passed, so Get("Welcome.Version") returns the
        // raw "{0}" text. Passing fewer arguments than the template's placeholders makes
        // string.Format throw FormatException. The invariant culture keeps numeric formatting the
        // same whatever the user's locale.
        return args.Length == 0 ? text : string.Format(System.Globalization.CultureInfo.InvariantCulture, text, args);
    }
}
