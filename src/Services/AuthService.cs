/*
 * Keeps simple username-only local accounts and a login session in MAUI Preferences, with no
 * in-memory state beyond the shared Instance. Each account is stored as JSON under "user_" plus
 * its lowercased name, and a JSON list under "user_list" records those lowercased names. The
 * current username and the remember-me flag sit in their own keys, so IsLoggedIn and CurrentUser
 * re-read Preferences on every access. LoginOrCreate and RenameCurrentUser validate the name, then
 * go through GetUser and SaveUser, which keep the record keys and the name list in step. A
 * separately stored last-online timestamp drives the offline-day count.
 */
using System.Text.Json;

namespace CylaRex.Services;

public class UserAccount
{
    public string Username { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string ProfilePicturePath { get; set; } = "";
}

public class AuthService
{
    public static AuthService Instance { get; } = new();

    private const string KeyCurrentUser  = "auth_current_user";
    private const string KeyRememberMe   = "auth_remember_me";
    private const string KeyUserList     = "user_list";
    private const string KeyLastOnline   = "auth_last_online_utc";

    /// <summary>هل الشبكة متوفرة الآن؟ (نستخدمها لتسجيل آخر اتصال)</summary>
    public bool IsInternetAvailable
    {
        get
        {
            // If the connectivity API throws, the network is reported as available.
            try { return Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess == Microsoft.Maui.Networking.NetworkAccess.Internet; }
            catch { return true; }
        }
    }

    /// <summary>يُسجَّل عند كل اتصال ناجح بالإنترنت</summary>
    public void RecordOnlineTime()
        => Preferences.Default.Set(KeyLastOnline, DateTime.UtcNow.ToString("o"));

    /// <summary>عدد الأيام منذ آخر اتصال بالإنترنت (0 إذا لم يُسجَّل أبداً)</summary>
    public int OfflineDays()
    {
        string raw = Preferences.Default.Get(KeyLastOnline, "");
        if (string.IsNullOrEmpty(raw)) return 0;
        // RoundtripKind keeps the UTC kind written by the "o" format, so the subtraction below
        // compares two UTC times.
        if (!DateTime.TryParse(raw, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime last))
            return 0;
        // Partial days are truncated, e.g. 2.9 days gives 2. Max clamps a timestamp later than now
        // to 0.
        return Math.Max(0, (int)(DateTime.UtcNow - last).TotalDays);
    }

    /// <summary>هل حان عرض تنبيه الانقطاع (3 أيام أو أكثر)؟</summary>
    public bool IsOfflineAlertDue => OfflineDays() >= 3;

    public bool IsLoggedIn     => !string.IsNullOrEmpty(CurrentUsername);
    public bool IsRemembered   => Preferences.Default.Get(KeyRememberMe, false);
    /// <summary>
    /// A null default means nobody is logged in. IsLoggedIn also treats an empty string as logged
    /// out.
    /// </summary>
    public string CurrentUsername => Preferences.Default.Get<string>(KeyCurrentUser, null);

    public UserAccount CurrentUser
    {
        get
        {
            var name = CurrentUsername;
            // This is null when there is no current name or when that name has no stored record.
            return name == null ? null : GetUser(name);
        }
    }

    /// <summary>
    /// تسجيل دخول أو إنشاء حساب جديد.
    /// يعيد (نجاح, رسالة_خطأ)
    /// </summary>
    public (bool success, string message) LoginOrCreate(string username, bool rememberMe)
    {
        username = (username ?? "").Trim();
        // Length is checked after trimming, so a valid name has 3 to 20 characters inclusive.
        if (string.IsNullOrEmpty(username) || username.Length < 3)
            return (false, "الاسم يجب أن يكون 3 أحرف على الأقل");
        if (username.Length > 20)
            return (false, "الاسم يجب ألا يتجاوز 20 حرفاً");

        // إذا لم يكن موجوداً — أنشئه
        var user = GetUser(username);
        // Lookup ignores case, so logging in as "ALICE" finds an existing "alice", and the stored
        // casing becomes the current username.
        if (user == null)
        {
            user = new UserAccount { Username = username, CreatedAt = DateTime.UtcNow };
            SaveUser(user);
        }

        Preferences.Default.Set(KeyCurrentUser, user.Username);
        Preferences.Default.Set(KeyRememberMe, rememberMe);

        return (true, "");
    }

    /// <summary>
    /// تغيير اسم المستخدم الحالي (اليوزر) من داخل التطبيق.
    /// يعيد (نجاح, رسالة_خطأ)
    /// </summary>
    public (bool success, string message) RenameCurrentUser(string newName)
    {
        newName = (newName ?? "").Trim();
        if (newName.Length < 3)
            return (false, "الاسم يجب أن يكون 3 أحرف على الأقل");
        if (newName.Length > 20)
            return (false, "الاسم يجب ألا يتجاوز 20 حرفاً");

        var user = CurrentUser;
        if (user == null)
            return (false, "لا يوجد مستخدم مسجّل");

        string oldUsername = user.Username;
        // An identical name is a successful no-op.
        if (string.Equals(oldUsername, newName, StringComparison.Ordinal))
            return (true, "");   // لا تغيير

        // For a case-only change such as "alice" to "Alice", both names map to "user_alice", so
        // the record is overwritten in place and must not be removed afterward.
        bool onlyCaseChanged = string.Equals(oldUsername, newName, StringComparison.OrdinalIgnoreCase);
        if (!onlyCaseChanged && UserExists(newName))
            return (false, "الاسم مستخدم بالفعل، اختر اسماً آخر");

        // حفظ بيانات المستخدم مع الاحتفاظ بالصورة ووقت الإنشاء
        string oldKey = "user_" + oldUsername.ToLowerInvariant();
        // SaveUser writes under the key derived from the new name and adds it to the name list,
        // while keeping CreatedAt and the picture path.
        user.Username = newName;
        SaveUser(user);   // يحفظ تحت المفتاح الجديد

        // في حالة اختلاف حجم الأحرف فقط يتم الحفظ تحت نفس المفتاح (user_name)
        // أما عند تغيير الاسم فعلاً فنزيل المفتاح القديم والقائمة القديمة.
        if (!onlyCaseChanged)
        {
            // The old record is removed only after the new one is saved.
            Preferences.Default.Remove(oldKey);
            RemoveFromUserList(oldUsername);
        }

        Preferences.Default.Set(KeyCurrentUser, newName);
        return (true, "");
    }

    private static void RemoveFromUserList(string username)
    {
        var list = LoadUserList();
        // The list holds lowercased names, so the match uses the lowercased form.
        if (list.Remove(username.ToLowerInvariant()))
            Preferences.Default.Set(KeyUserList, JsonSerializer.Serialize(list));
    }

    public void Logout()
    {
        // Only the session keys are cleared. The account record and the name list remain.
        Preferences.Default.Remove(KeyCurrentUser);
        Preferences.Default.Remove(KeyRememberMe);
    }

    public string GetProfilePicturePath()
    {
        return CurrentUser?.ProfilePicturePath;
    }

    public void SaveProfilePicturePath(string path)
    {
        var user = CurrentUser;
        // With no current user the path is silently discarded.
        if (user == null) return;
        user.ProfilePicturePath = path;
        SaveUser(user);
    }

    private static UserAccount GetUser(string username)
    {
        // Lowercasing the key makes every lookup case-insensitive.
        string key = "user_" + username.ToLowerInvariant();
        string json = Preferences.Default.Get(key, "");
        return string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<UserAccount>(json);
    }

    private static bool UserExists(string username) => GetUser(username) != null;

    private static void SaveUser(UserAccount user)
    {
        string key = "user_" + user.Username.ToLowerInvariant();
        string json = JsonSerializer.Serialize(user);
        Preferences.Default.Set(key, json);

        // تسجيل اسم المستخدم في القائمة
        var list = LoadUserList();
        // Checking first keeps each lowercased name in the list once.
        if (!list.Contains(user.Username.ToLowerInvariant()))
        {
            list.Add(user.Username.ToLowerInvariant());
            Preferences.Default.Set(KeyUserList, JsonSerializer.Serialize(list));
        }
    }

    private static List<string> LoadUserList()
    {
        // A missing list defaults to an empty JSON array, and a stored JSON null falls back to a
        // new list.
        string json = Preferences.Default.Get(KeyUserList, "[]");
        return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
    }
}
