using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using PosDesk.Models;

namespace PosDesk.Services;

/// <summary>
/// جلسة دخول بلا اتصال. كلمة المرور لا تخرج من الذاكرة إلا كبصمة pbkdf2
/// مملّحة بجانب معطيات جلسة آخر دخول ناجح، والملف كله محمي بحماية ويندوز
/// بحساب المستخدم (DPAPI): ملف منسوخ لجهاز آخر أو لحساب آخر لا يُفك.
/// </summary>
public sealed class OfflineSession
{
    /// <summary>
    /// Offline sign-in is refused once the last online sign-in is more than 7 days old. Failed
    /// attempts are still counted after expiry.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BerryPOS.OfflineSession.v1");

    public string     UserName      { get; set; } = "";     // اسم المستخدم كما دخل به
    public string     Salt          { get; set; } = "";
    public string     Verifier      { get; set; } = "";     // PBKDF2-SHA256 كلمة المرور، بلا كلمة المرور
    public DateTime   SignedInAtUtc { get; set; }           // آخر دخول ناجح بالإنترنت: 7 أيام من هنا
    public string?    RefreshToken  { get; set; }
    public UserDto?   User          { get; set; }
    public PrivilegesDto? Privileges{ get; set; }
    public List<WarehouseDto> Warehouses { get; set; } = [];
    public List<JournalDto>   Journals   { get; set; } = [];
    public WorkPeriodCurrentDto? Period { get; set; }       // آخر فترة عمل معروفة (للبيع المحلي)
    public int        Failures      { get; set; }           // محاولات فاشلة متتالية
    public DateTime?  LockedUntilUtc{ get; set; }           // قفل مؤقت بعد 5 محاولات فاشلة

    public bool Expired => DateTime.UtcNow - SignedInAtUtc > MaxAge;
    public Session ToSession() => new() { User = User!, Privileges = Privileges ?? new() };

    private const int Iterations = 150_000;
    public const int MaxFailures = 5;

    private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BerryPOS");
    /// <summary>
    /// The file name is the first 24 hex characters of the SHA-256 of the trimmed, lower-cased
    /// name. "Ali " and "ali" share one file, and the name never appears in it.
    /// </summary>
    private static string FileFor(string userName) => Path.Combine(Folder,
        "offline-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(userName.Trim().ToLowerInvariant()))).Substring(0, 24) + ".dat");

    public static OfflineSession Create(string userName, string password, Session session, string refreshToken)
    {
        // A new 16-byte salt on every online sign-in. An old Verifier is therefore not reusable
        // after the file is rewritten.
        var salt = RandomNumberGenerator.GetBytes(16);
        return new OfflineSession
        {
            UserName = userName.Trim(), Salt = Convert.ToBase64String(salt),
            Verifier = Convert.ToBase64String(Derive(password, salt)),
            SignedInAtUtc = DateTime.UtcNow, RefreshToken = refreshToken, User = session.User, Privileges = session.Privileges,
        };
    }
    /// <summary>
    /// PBKDF2-SHA256 with 150,000 iterations and a 32-byte output. Changing any of these makes
    /// every existing Verifier fail Matches until the next online sign-in.
    /// </summary>
    private static byte[] Derive(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
    public bool Matches(string password)
    {
        // The comparison runs in constant time. A corrupt Base64 Salt or Verifier counts as a
        // wrong password rather than throwing.
        try { return CryptographicOperations.FixedTimeEquals(Derive(password, Convert.FromBase64String(Salt)), Convert.FromBase64String(Verifier)); }
        catch (FormatException) { return false; }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this));
            File.WriteAllBytes(FileFor(UserName), ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser));
        }
        catch { /* تعذر حفظ الجلسة لا يمنع الدخول، يُلغى حفظها فقط */ }
    }

    /// <summary>
    /// Returns null when there is no file, on a DPAPI failure (another user or machine), or on bad
    /// JSON. TrySignIn then reports that the user has never signed in here.
    /// </summary>
    public static OfflineSession? Load(string userName)
    {
        try
        {
            var file = FileFor(userName);
            if (!File.Exists(file)) return null;
            var json = ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy, DataProtectionScope.CurrentUser);
            return JsonConvert.DeserializeObject<OfflineSession>(Encoding.UTF8.GetString(json));
        }
        catch { return null; }
    }

    /// <summary>دخول بلا اتصال: كلمة المرور ومهلة 7 أيام وحد المحاولات كلها شروط معاً.</summary>
    public static (OfflineSession? session, string? error) TrySignIn(string userName, string password)
    {
        var cached = Load(userName);
        if (cached?.User == null) return (null, "لا يوجد اتصال بالسيرفر، ولم يسبق لهذا المستخدم تسجيل الدخول على هذا الجهاز");
        // The lock is checked before the password, so a correct password is still refused while
        // locked.
        if (cached.LockedUntilUtc is { } until && until > DateTime.UtcNow)
            return (null, $"محاولات خاطئة كثيرة: حاول بعد {Math.Ceiling((until - DateTime.UtcNow).TotalMinutes):0} دقيقة، أو ادخل عند عودة الإنترنت");
        if (!cached.Matches(password))
        {
            cached.Failures++;
            // The backoff runs from the 5th failure: 5, 10, 20, 40 minutes and so on. It is capped
            // at 1440 minutes, which it reaches on the 14th consecutive failure (5·2^9 = 2560 is
            // already over the cap).
            if (cached.Failures >= MaxFailures)
            {
                // 5 دقائق أولاً، ثم تتضاعف مع كل محاولة أخرى حتى 24 ساعة.
                var minutes = Math.Min(5 * Math.Pow(2, cached.Failures - MaxFailures), 24 * 60d);
                cached.LockedUntilUtc = DateTime.UtcNow.AddMinutes(minutes);
            }
            // The failure count is saved before returning. If saving fails, the count resets on
            // the next Load.
            cached.Save();
            return (null, "كلمة المرور غير صحيحة");
        }
        // The counters are cleared only after a correct password and before the expiry check. A
        // correct but expired sign-in still ends the lockout.
        if (cached.Failures > 0 || cached.LockedUntilUtc != null) { cached.Failures = 0; cached.LockedUntilUtc = null; cached.Save(); }
        if (cached.Expired)
            return (null, "لا يوجد اتصال بالسيرفر: مضى أكثر من 7 أيام على آخر دخول بالإنترنت، يلزم الدخول بالإنترنت");
        return (cached, null);
    }

    public static void Forget(string userName) { try { File.Delete(FileFor(userName)); } catch { } }
}
