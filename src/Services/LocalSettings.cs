using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace PosDesk.Services;

/// <summary>إعدادات على جهاز الكاشير نفسه (ليست مرتبطة بمؤسسة): المخزن الافتراضي، واصل بعد كل بيعة.</summary>
public sealed class LocalSettings
{
    public Guid? WarehouseId    { get; set; }
    public bool  PrintAfterSale { get; set; } = true;
    public bool  SoundOnScan    { get; set; } = true;

    /// <summary>آخر مستخدم دخل على هذا الجهاز، ليظهر اسمه في شاشة الدخول عند تسجيل الخروج.</summary>
    public string? LastUserName { get; set; }
    /// <summary>كلمة مرور المستخدم الاخير مشفرة للجهاز فقط عند طلب التذكر.</summary>
    public string? ProtectedPassword { get; set; }

    /// <summary>
    /// DPAPI entropy. Changing this string makes every saved ProtectedPassword unreadable, and
    /// RememberedPassword then returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BerryPOS.RememberPassword.v1");
    /// <summary>
    /// A null or empty password clears the stored one but still records the user name. Every call
    /// writes the settings file.
    /// </summary>
    public void RememberPassword(string userName, string? password)
    { LastUserName = userName; ProtectedPassword = string.IsNullOrEmpty(password) ? null : Protect(password!); Save(); }
    public static string Protect(string password) => Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(password), Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser));
    public static string Unprotect(string protectedPassword) => Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(protectedPassword), Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser));
    public string? RememberedPassword(string userName)
    {
        // Hands back the password only for the last user, compared trimmed and case-insensitive. A
        // blob from another Windows account or machine fails Unprotect and yields null.
        if (ProtectedPassword is null || !string.Equals(userName?.Trim(), LastUserName, StringComparison.OrdinalIgnoreCase)) return null;
        try { return Unprotect(ProtectedPassword); } catch { return null; }
    }

    /// <summary>طابعة الفاتورة على هذا الجهاز (واصل مباشر بحجم 80مم). فارغة = مربع حوار النظام عند كل فاتورة.</summary>
    public string? ReceiptPrinter { get; set; }

    private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BerryPOS");
    /// <summary>
    /// This is static, so the last Load decides the file that every later Save writes to, on any
    /// instance.
    /// </summary>
    private static bool IsDemo;
    // وضع الديمو يحفظ في ملف مستقل، وإلا لحملت كل جلسة ديمو (جديدة) بيانات مخزن انتهت صلاحيته.
    private static string FilePath => Path.Combine(Folder, IsDemo ? "settings-demo.json" : "settings.json");

    public static LocalSettings Load(bool demo = false)
    {
        IsDemo = demo;
        // A missing file, a corrupt file, or JSON "null" all give default settings.
        try { if (File.Exists(FilePath)) return JsonConvert.DeserializeObject<LocalSettings>(File.ReadAllText(FilePath)) ?? new(); }
        catch { /* ملف تالف: نبدأ بالافتراضيات */ }
        return new();
    }

    public void Save()
    {
        try { Directory.CreateDirectory(Folder); File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented)); }
        catch { /* تعذر حفظ الإعدادات ليس سبباً لإيقاف الكاشير */ }
    }
}
