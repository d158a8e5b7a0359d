using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using static CylaRex.Helpers.Theme;

namespace CylaRex.Services;

/// <summary>
/// «نقل الحساب» — بيخلي حسابك (مشاريعك، صورك، إعداداتك، وجلسة الدخول) ينتقل
/// من جهازك لجهاز تاني بكود من 10 حروف. الجهاز القديم بيرفع نسخة مشفّرة بالكود
/// على أجزاء، والجديد بينزّلها ويفكّها ويأكّد الاستلام، وبعدها القديم بيمسح نسخته.
/// شكل العقدة على السيرفر:
///   transfers/{id}/ { uid, v, n, ready, c: [... parts], redeemedAt?, doneAt?, createdAt, expiresAt }
/// </summary>
public sealed class AccountTransferService
{
    public static AccountTransferService Instance { get; } = new();
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(15);
    public const int CodeLength = 10;

    const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789"; // من غير حروف متشابهة
    const int ChunkChars = 512 * 1024;                        // كل part Base64 (Firebase الواحد ~1MB)
    const int MaxChunks = 40;                                 // أقصى عدد أجزاء
    const long MaxFileBytes = 5L << 20;                       // ملف واحد أكبر من كده بنسيبه برا النسخة
    const string StagedBlob = "xfer_restore.bin";
    const string StagedDone = "xfer_restore.id";
    readonly HttpClient _http = new(new FirebaseAuthHandler()) { Timeout = TimeSpan.FromSeconds(60) };

    static string Root => Microsoft.Maui.Storage.FileSystem.AppDataDirectory;
    static string NodeUrl(string id, string sub = "") => $"{FirebaseService.DatabaseUrl}/transfers/{id}{sub}.json";

    // ─── Codes & keys ───

    public static string NewCode() => new(Enumerable.Range(0, CodeLength)
        .Select(_ => Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]).ToArray());

    /// <summary>يشيل أي مسافات/شرط والحروف الصغيرة اللي الطالب ممكن يكتبهم.</summary>
    public static string Normalize(string raw) => new((raw ?? "").ToUpperInvariant()
        .Where(c => Alphabet.Contains(c)).ToArray());

    /// <summary>شكل العرض: 5 حروف شرطة 5 حروف.</summary>
    public static string Display(string code) =>
        code.Length == CodeLength ? code[..5] + "-" + code[5..] : code;

    /// <summary>
    /// The node id is the first 24 hex characters (96 bits) of a hash with its own "id" prefix. The
    /// server path therefore never contains the code or either key.
    /// </summary>
    static string NodeId(string code) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("ardsim-xfer:id:" + code)))[..24].ToLowerInvariant();

    /// <summary>
    /// Each purpose ("enc", "mac") gets its own 32-byte key derived from the same code, so the two
    /// keys never coincide.
    /// </summary>
    static byte[] Key(string purpose, string code) =>
        SHA256.HashData(Encoding.UTF8.GetBytes("ardsim-xfer:" + purpose + ":" + code));

    static byte[] Encrypt(byte[] plain, string code)
    {
        using var aes = System.Security.Cryptography.Aes.Create();
        aes.Key = Key("enc", code);
        aes.GenerateIV();
        var body = aes.EncryptCbc(plain, aes.IV, PaddingMode.PKCS7);
        // Layout is IV(16) || ciphertext || HMAC-SHA256(32). The MAC covers the IV and ciphertext,
        // and uses a key separate from the encryption key. Decrypt relies on exactly this layout.
        var sealedpart = aes.IV.Concat(body).ToArray();
        var mac = HMACSHA256.HashData(Key("mac", code), sealedpart);
        return sealedpart.Concat(mac).ToArray();
    }

    static byte[]? Decrypt(byte[] blob, string code)
    {
        // PKCS7 always adds at least one 16-byte block. The smallest valid blob is therefore 16
        // (IV) + 16 (ciphertext) + 32 (MAC) = 64 bytes.
        if (blob.Length < 64) return null;                                    // IV(16) + نص + MAC(32) كحد أدنى
        var sealedpart = blob.AsSpan(0, blob.Length - 32);
        // The MAC is checked in fixed time before any decryption is attempted. A wrong code or
        // altered blob returns null instead of reaching the padding check.
        if (!CryptographicOperations.FixedTimeEquals(blob.AsSpan(blob.Length - 32),
                HMACSHA256.HashData(Key("mac", code), sealedpart))) return null;
        using var aes = System.Security.Cryptography.Aes.Create();
        aes.Key = Key("enc", code);
        return aes.DecryptCbc(sealedpart[16..], sealedpart[..16], PaddingMode.PKCS7);
    }

    // ─── Snapshot ───

    static readonly string[] ExcludedDirs = { "Screenshots", "StoryVoices", "Exports" };
    /// <summary>
    /// The staging files are listed so that a snapshot taken mid-restore never carries another
    /// account's staged copy.
    /// </summary>
    static readonly string[] ExcludedFiles = { "last_crash.log", "xfer_restore.bin", "xfer_restore.id" };

    public sealed class Manifest
    {
        public int V { get; set; } = 1;
        public string DeviceId { get; set; } = "";
        public string Username { get; set; } = "";
        public string SourceRoot { get; set; } = "";      // AppDataDirectory على الجهاز المصدر (للـ rewrite)
        public string Platform { get; set; } = "";
        public DateTime CreatedUtc { get; set; }
        public int FileCount { get; set; }
        public List<PreferenceSnapshot.Entry> Prefs { get; set; } = new();
    }

    static bool IsExcludedPath(string rel)
    {
        // A single dot-prefixed segment anywhere in the path excludes the whole path.
        var parts = rel.Split('/', '\\');
        if (parts.Any(p => p.StartsWith('.'))) return true;                   // dotnet/build metadata وإلخ
        // ExcludedDirs only match the first segment, and only when the path has more than one
        // segment. A root file that happens to be named "Exports" is still included.
        if (parts.Length > 1 && ExcludedDirs.Contains(parts[0], StringComparer.OrdinalIgnoreCase)) return true;
        var file = parts[^1];
        return ExcludedFiles.Contains(file, StringComparer.OrdinalIgnoreCase)
               || file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);
    }

    static byte[] BuildSnapshot()
    {
        var root = Root;
        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable after the archive is disposed. The disposal writes the zip's
        // central directory, so ToArray must come after this block.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            int files = 0;
            var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            foreach (var full in Directory.EnumerateFiles(root, "*", opts))
            {
                var rel = Path.GetRelativePath(root, full).Replace('\\', '/');
                if (IsExcludedPath(rel)) continue;
                try
                {
                    // Files over 5 MB are skipped silently and are not counted in FileCount.
                    if (new FileInfo(full).Length > MaxFileBytes) continue;
                    using var src = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var dst = zip.CreateEntry("files/" + rel, CompressionLevel.Optimal).Open();
                    src.CopyTo(dst);
                    files++;
                }
                catch { /* ملف مقفول/اختفى وقت النسخ — بنكمل */ }
            }
            // The manifest is written after the file loop so FileCount reflects only the entries
            // actually copied.
            var manifest = new Manifest
            {
                DeviceId = FirebaseService.GetOrCreateDeviceId(),
                Username = AuthService.Instance.CurrentUsername is { Length: > 0 } u
                           ? u : ClassroomService.Instance.StudentName,
                SourceRoot = root,
                Platform = Microsoft.Maui.Devices.DeviceInfo.Platform.ToString(),
                CreatedUtc = ServerClock.UtcNow, FileCount = files,
                Prefs = PreferenceSnapshot.Capture()
            };
            using var mm = zip.CreateEntry("manifest.json", CompressionLevel.Optimal).Open();
            JsonSerializer.Serialize(mm, manifest);
        }
        return ms.ToArray();
    }

    static Manifest? ReadManifest(byte[] plain)
    {
        try
        {
            using var zip = new ZipArchive(new MemoryStream(plain), ZipArchiveMode.Read);
            using var s = zip.GetEntry("manifest.json")?.Open();
            return s == null ? null : JsonSerializer.Deserialize<Manifest>(s);
        }
        catch { return null; }
    }

    // ─── المصدر (الجهاز اللي عنده الحساب) ───

    /// <summary>بيصدر كود جديد ويرفع نسخة الحساب المشفّرة، وبيرجّع الكود بعد الرفع
    /// من غير ما يستنى الجهاز التاني.</summary>
    public async Task<IssuedCode> StartAsync(IProgress<string>? status = null)
    {
        if (TournamentGuard.ActiveLock is (_, var tName, _))
            throw new TransferException(
                $"مينفعش تنقل حسابك والبطولة «{tName}» شغّالة. استنى لحد ما تخلص.");
        if (!AuthService.Instance.IsInternetAvailable)
            throw new TransferException("النقل محتاج إنترنت على الجهازين.");
        status?.Report("بنتأكد من الاتصال بالسيرفر…");
        // fb_refresh must exist because it travels inside the snapshot's preferences. The new
        // device adopts it as its session.
        if (await FirebaseAuthService.Instance.GetIdTokenAsync() == null
            || string.IsNullOrEmpty(FirebaseAuthService.Instance.Uid)
            || string.IsNullOrEmpty(Preferences.Get("fb_refresh", "")))
            throw new TransferException("تعذّر تسجيل الجهاز على السيرفر. تأكد من الإنترنت وجرّب تاني.");

        await ServerClock.SyncAsync(force: true);
        status?.Report("بنجهّز نسخة من حسابك…");
        var snapshot = await Task.Run(BuildSnapshot);
        var code = NewCode();
        var id = NodeId(code);
        var blobB64 = Convert.ToBase64String(Encrypt(snapshot, code));
        // This is ceiling division. For example, 1,300,000 Base64 characters gives (1,300,000 +
        // 524,287) / 524,288 = 3 parts. The last part holds 1,300,000 − 1,048,576 = 251,424
        // characters.
        var chunks = Enumerable.Range(0, (blobB64.Length + ChunkChars - 1) / ChunkChars)
            .Select(i => blobB64.Substring(i * ChunkChars, Math.Min(ChunkChars, blobB64.Length - i * ChunkChars)))
            .ToList();
        if (chunks.Count > MaxChunks)
            throw new TransferException("بيانات حسابك أكبر من الحد المسموح للنقل (" +
                                        Digits(blobB64.Length / 1024 / 1024) + " ميجا). امسح مشاريع قديمة كبيرة وجرّب تاني.");

        // Expiry is taken from the server-synced clock so that FetchAsync's comparison, also on
        // ServerClock, agrees across devices.
        var expires = ServerClock.UtcNow + CodeLifetime;
        // الهيدر الأول (ready=false) بيتكتب قبل الأجزاء، عشان الجهاز الجديد
        // يعرف إن الرفع لسه شغّال لو الكود اتكتب بدري.
        await PutOrThrow(NodeUrl(id), new
        {
            uid = FirebaseAuthService.Instance.Uid, v = 1, n = chunks.Count, ready = false,
            expiresAt = new DateTimeOffset(expires).ToUnixTimeMilliseconds(),
            createdAt = FirebaseService.ServerTimestamp
        }, "تعذّر بدء النقل");
        for (int i = 0; i < chunks.Count; i++)
        {
            status?.Report($"بنرفع حسابك… {Digits(i + 1)} من {Digits(chunks.Count)}");
            await PutOrThrow(NodeUrl(id, $"/c/{i}"), chunks[i], "انقطع الرفع");
        }
        // لما الأجزاء تتكتب كلها ننشر ready — من هنا الجهاز الجديد يقدر يستلم.
        await PutOrThrow(NodeUrl(id, "/ready"), true, "تعذّر إنهاء الرفع");

        // The code is recorded only after ready is published. A failed upload leaves no pending
        // entry, although its partial node stays on the server.
        AddPending(code, expires);
        return new IssuedCode(code, expires);
    }

    public async Task<HandoffState> GetStateAsync(string code)
    {
        try
        {
            var json = await _http.GetStringAsync(NodeUrl(NodeId(code)) + "?shallow=true");
            if (json == "null") return HandoffState.Gone;
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("doneAt", out _)) return HandoffState.Done;
            if (doc.RootElement.TryGetProperty("redeemedAt", out _)) return HandoffState.Receiving;
            return HandoffState.Waiting;
        }
        catch { return HandoffState.Unknown; }
    }

    public async Task CancelAsync(string code)
    {
        RemovePending(code);
        try { await _http.DeleteAsync(NodeUrl(NodeId(code))); } catch { }
    }

    /// <summary>الجهاز ده مش محتاج الحساب تاني: نمسح العقدة من السيرفر ونشيل نسخة
    /// الحساب من الجهاز.</summary>
    public async Task RetireThisDeviceAsync(string code)
    {
        // _handingOff is never reset, so only the first call in this process deletes and wipes.
        // Every later call returns at once.
        if (Interlocked.Exchange(ref _handingOff, 1) == 1) return;  // أكتر من مسار يلاقي الڤلاج
        try { await _http.DeleteAsync(NodeUrl(NodeId(code))); } catch { }
        WipeLocal(keepStaging: false);
    }

    int _handingOff;

    /// <summary>الجهاز المصدر بيناديها كل شوية: لو الجهاز الجديد أكّد الاستلام بيشيل
    /// نسخة الحساب من الجهاز ده، ولو الكود اختفى أو انتهى من غير استلام بيلغيه.</summary>
    public async Task<bool> CheckIssuedCodesAsync()
    {
        var pending = LoadPending();
        if (pending.Count == 0) return false;
        foreach (var p in pending)
        {
            var state = await GetStateAsync(p.Code);
            // This returns after the first Done code. Any remaining pending codes are left for a
            // later call, but the wipe also clears xfer_pending.
            if (state == HandoffState.Done) { await RetireThisDeviceAsync(p.Code); return true; }
            // An Unknown state (network or parse failure) is never treated as expiry.
            if (state == HandoffState.Unknown) continue;
            var now = ServerClock.UtcNow;
            // A Waiting code is dropped 2 minutes after its expiry. One stuck in Receiving gets a
            // full extra day, because the new device may still be applying it.
            bool dead = state == HandoffState.Gone
                || (state == HandoffState.Waiting
                    ? now > p.ExpiresUtc.AddMinutes(2)
                    : now > p.ExpiresUtc.AddDays(1));   // Receiving عالق
            if (dead) await CancelAsync(p.Code);
        }
        return false;
    }

    // الجهاز المصدر بيحفظ الأكواد اللي أصدرها، عشان يشيل نسخته بس لما الجهاز
    // الجديد يخلّص فعلاً، ويلغي الكود لو انتهى من غير استلام.
    sealed record Pending(string Code, DateTime ExpiresUtc);
    const string PendingKey = "xfer_pending";

    static List<Pending> LoadPending()
    {
        try { return JsonSerializer.Deserialize<List<Pending>>(Preferences.Get(PendingKey, "[]")) ?? new(); }
        catch { return new(); }
    }

    static void AddPending(string code, DateTime expires)
    {
        var list = LoadPending();
        list.Add(new Pending(code, expires));
        Preferences.Set(PendingKey, JsonSerializer.Serialize(list));
    }

    static void RemovePending(string code)
    {
        var list = LoadPending();
        if (list.RemoveAll(p => p.Code == code) > 0) Preferences.Set(PendingKey, JsonSerializer.Serialize(list));
    }

    public sealed record IssuedCode(string Code, DateTime ExpiresUtc);

    public sealed class IncomingAccount
    {
        internal string Code = "";
        internal byte[] Plain = Array.Empty<byte>();
        public Manifest Manifest { get; internal set; } = new();
    }

    public enum HandoffState { Waiting, Receiving, Done, Gone, Unknown }

    // ─── الجهاز الجديد ───

    /// <summary>بيحمّل ويفك العقدة من غير ما يكتب أي حاجة لسه — بيرجّع الـ manifest
    /// عشان الشاشة تعرض معاينة قبل التأكيد.</summary>
    public async Task<IncomingAccount> FetchAsync(string rawCode, IProgress<string>? status = null)
    {
        var code = Normalize(rawCode);
        // The length is checked after normalizing, so "abcde-fghjk" passes as 10 characters.
        if (code.Length != CodeLength) throw new TransferException("الكود لازم يكون " + Digits(CodeLength) + " حروف وأرقام.");
        if (!AuthService.Instance.IsInternetAvailable) throw new TransferException("استلام الحساب محتاج إنترنت.");
        status?.Report("بندوّر على الكود…");
        if (await FirebaseAuthService.Instance.GetIdTokenAsync() == null)
            throw new TransferException("تعذّر الاتصال بالسيرفر. تأكد من الإنترنت وجرّب تاني.");
        await ServerClock.SyncAsync(force: true);
        var id = NodeId(code);
        string uidJson, redeemed, expires, nStr;
        try
        {
            // /uid is read first as a presence check. A JSON null means the node does not exist at
            // all, which is told apart from a server refusal (a non-success status).
            var presence = await _http.GetAsync(NodeUrl(id, "/uid"));
            if (!presence.IsSuccessStatusCode)
                throw new TransferException($"السيرفر رفض قراءة الكود (رمز {Digits((int)presence.StatusCode)}).");
            if (await presence.Content.ReadAsStringAsync() == "null")
                throw new TransferException("الكود ده مش موجود. اتأكد إنك كتبته صح، أو اطلب كود جديد من جهازك القديم.");
            // The order matters because the tuple below unpacks by position. fields[0] is the
            // /ready flag, even though it lands in uidJson.
            var fields = await Task.WhenAll(new[] { "/ready", "/redeemedAt", "/expiresAt", "/n" }
                .Select(f => _http.GetStringAsync(NodeUrl(id, f))));
            (uidJson, redeemed, expires, nStr) = (fields[0], fields[1], fields[2], fields[3]);
        }
        catch (TransferException) { throw; }
        catch { throw new TransferException("تعذّر الاتصال بالسيرفر. تأكد من الإنترنت وجرّب تاني."); }

        if (redeemed != "null") throw new TransferException("الكود ده اتستخدم قبل كده. اطلب كود جديد من جهازك القديم.");
        // uidJson holds the /ready value here, so only the literal JSON true lets the download
        // proceed. A missing or false flag means the old device is still uploading parts.
        if (uidJson != "true") throw new TransferException("جهازك القديم لسه بيرفع الحساب. استنى ثواني وجرّب تاني.");
        // An unparsable expiresAt skips this check rather than rejecting the code.
        if (long.TryParse(expires, out var expMs) && DateTimeOffset.FromUnixTimeMilliseconds(expMs).UtcDateTime < ServerClock.UtcNow)
            throw new TransferException("الكود ده انتهت صلاحيته. اطلب كود جديد من جهازك القديم.");
        // A missing or non-numeric n becomes 0 and is rejected. This also bounds the download to
        // 40 parts.
        int n = int.TryParse(nStr, out var nn) ? nn : 0;
        if (n <= 0 || n > MaxChunks) throw new TransferException("بيانات الكود ناقصة. اطلب كود جديد من جهازك القديم.");

        var b64 = new StringBuilder();
        for (int i = 0; i < n; i++)
        {
            status?.Report($"بننزّل حسابك… {Digits(i + 1)} من {Digits(n)}");
            try
            {
                var partJson = await _http.GetStringAsync(NodeUrl(id, $"/c/{i}"));
                var piece = JsonSerializer.Deserialize<string>(partJson);
                // A missing part comes back as JSON null and deserializes to null, which is caught
                // here as incomplete data.
                if (string.IsNullOrEmpty(piece)) throw new TransferException("بيانات الكود ناقصة. اطلب كود جديد.");
                b64.Append(piece);
            }
            catch (TransferException) { throw; }
            catch { throw new TransferException("انقطع التنزيل. تأكد من الإنترنت وجرّب تاني."); }
        }
        byte[]? plain;
        try { plain = Decrypt(Convert.FromBase64String(b64.ToString()), code); }
        catch { plain = null; }
        var manifest = plain == null ? null : ReadManifest(plain);
        if (plain == null || manifest == null)
            throw new TransferException("تعذّر فتح بيانات الحساب. اطلب كود جديد من جهازك القديم.");
        // The same-device check compares the manifest's DeviceId with this device's own id.
        if (manifest.DeviceId == FirebaseService.GetOrCreateDeviceId())
            throw new TransferException("ده نفس الجهاز اللي الكود طالع منه. اكتب الكود على الجهاز الجديد.");
        return new IncomingAccount { Code = code, Plain = plain, Manifest = manifest };
    }

    /// <summary>بيسجّل استلام العقدة، بيطبّق النسخة، وبيأكّد على السيرفر بعد ما
    /// التطبيق يخلص — التأكيد بيخلي الجهاز المصدر يمسح نسخة الحساب.</summary>
    public async Task ApplyAsync(IncomingAccount acc, IProgress<string>? status = null)
    {
        // The order is: adopt the source session, mark redeemedAt, then stage and apply. If the
        // redeem write fails, the device's own session is put back, but only if it had one.
        var id = NodeId(acc.Code);
        // جلسة الحساب المصدر بتتحط كجلسة Firebase قبل ما نكتب أي حاجة على السيرفر
        var foreignRefresh = acc.Manifest.Prefs.FirstOrDefault(p => p.Key == "fb_refresh")?.Value;
        var ownRefresh = Preferences.Get("fb_refresh", "");
        status?.Report("بنستلم جلسة حسابك…");
        if (string.IsNullOrEmpty(foreignRefresh) || !await FirebaseAuthService.Instance.AdoptSessionAsync(foreignRefresh))
            throw new TransferException("تعذّر استلام جلسة الحساب من السيرفر. جرّب تاني أو اطلب كود جديد.");
        // هنا أول مرة السيرفر بيعرف إن الكود اتستخدم
        var resp = await SafePut(NodeUrl(id, "/redeemedAt"), FirebaseService.ServerTimestamp);
        if (resp == null || !resp.IsSuccessStatusCode)
        {
            // فشل الاستلام — نرجع جلسة الجهاز الأصلية
            if (!string.IsNullOrEmpty(ownRefresh)) await FirebaseAuthService.Instance.AdoptSessionAsync(ownRefresh);
            throw new TransferException(resp == null
                ? "انقطع الاتصال أثناء الاستلام. جرّب تاني."
                : $"السيرفر رفض استلام الكود (رمز {Digits((int)resp.StatusCode)}). ممكن تكون صلاحيته خلصت — اطلب كود جديد.");
        }
        status?.Report("بننقل بياناتك على الجهاز ده…");
        // The blob is written before the marker, and ApplyStaged deletes the blob only at its very
        // end. If the app dies midway, ResumeStagedRestore repeats the whole wipe and extract. The
        // marker survives until doneAt is settled.
        var blob = Path.Combine(Root, StagedBlob);
        await File.WriteAllBytesAsync(blob, acc.Plain);
        await File.WriteAllTextAsync(Path.Combine(Root, StagedDone), id);
        ApplyStaged();
        await TrySendDoneAsync();
    }

    public static void ResumeStagedRestore()
    {
        try { if (File.Exists(Path.Combine(Root, StagedBlob))) ApplyStaged(); } catch { }
    }

    public async Task TrySendDoneAsync()
    {
        var marker = Path.Combine(Root, StagedDone);
        if (!File.Exists(marker)) return;
        try
        {
            var id = (await File.ReadAllTextAsync(marker)).Trim();
            var resp = await SafePut(NodeUrl(id, "/doneAt"), FirebaseService.ServerTimestamp);
            // No response or a 5xx keeps the marker so the confirmation is retried later. Any
            // other status, including a 4xx, removes the marker. Parts are deleted only after a
            // success.
            if (resp == null || (int)resp.StatusCode >= 500) return;      // نسيب العلامة عشان نحاول تاني بعدين
            if (resp.IsSuccessStatusCode)
            {
                // بعد التأكيد الأجزاء ملهاش لازمة على السيرفر
                try { await _http.DeleteAsync(NodeUrl(id, "/c")); } catch { }
            }
            File.Delete(marker);
        }
        catch { }
    }

    /// <summary>بيمسح بيانات الجهاز، بيفك النسخة المتخزّنة مكانها، وبيرجّع الإعدادات.</summary>
    static void ApplyStaged()
    {
        var blob = Path.Combine(Root, StagedBlob);
        var plain = File.ReadAllBytes(blob);
        var manifest = ReadManifest(plain) ?? throw new InvalidDataException("bad staged snapshot");
        var root = Root;
        // The trailing separator is what makes the prefix check below reject a sibling folder
        // whose name merely starts with the root's name.
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The wipe keeps the staging files because the blob just read is still needed for a rerun
        // if extraction is interrupted.
        WipeLocal(keepStaging: true);

        using var zip = new ZipArchive(new MemoryStream(plain), ZipArchiveMode.Read);
        foreach (var entry in zip.Entries)
        {
            if (!entry.FullName.StartsWith("files/", StringComparison.Ordinal) || entry.FullName.EndsWith('/')) continue;
            var rel = entry.FullName["files/".Length..];
            if (IsExcludedPath(rel)) continue;
            var dest = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!dest.StartsWith(rootFull, StringComparison.Ordinal)) continue;   // تجاهل أي محاولة تطلع برا اللوكال
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            using var s = entry.Open();
            // Only .json files get the source root rewritten. Every other file is copied byte for
            // byte.
            if (dest.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                using var r = new StreamReader(s);
                File.WriteAllText(dest, RewriteRoot(r.ReadToEnd(), manifest.SourceRoot, root));
            }
            else
            {
                using var o = File.Create(dest);
                s.CopyTo(o);
            }
        }
        // Preferences were cleared by the wipe, so this restores the source device's full
        // preference set, including fb_refresh.
        PreferenceSnapshot.Restore(manifest.Prefs, (key, value) => FixPathValue(key, value, manifest.SourceRoot, root));
        FirebaseAuthService.Instance.ResetCachedToken();
        // Deleting the blob is the last step, so its absence is the only sign that a restore
        // finished.
        File.Delete(blob);   // تم — ما فيش داعي للإعادة بعد كده
    }

    /// <summary>مسارات الملفات جوّا ملفات الـ JSON مسجّلة بمسار الجهاز المصدر
    /// الأصلي — بنحولها للمسار الجديد.</summary>
    static string RewriteRoot(string text, string from, string to)
    {
        // An empty source root is returned unchanged, because replacing an empty string is not
        // meaningful.
        if (string.IsNullOrEmpty(from) || from == to) return text;
        // وكمان نفس المسار بصيغته المهرّبة جوّا الـ JSON (باك سلاش ويندوز)
        return text.Replace(from, to).Replace(JsonEscape(from), JsonEscape(to));
    }

    /// <summary>بيهرّب النص زي ما JsonSerializer كان هيكتبه جوّا قيمة نصية
    /// (باك سلاش → \\ وهكذا) عشان المسار تحت ويندوز يتطابق مع الملف المتخزّن فعلاً</summary>
    static string JsonEscape(string s)
    {
        // For example, C:\Users\a serializes to "C:\\Users\\a", and the quotes are stripped to
        // match the stored form.
        var encoded = JsonSerializer.Serialize(s);   // "..." بالعلامات
        return encoded[1..^1];
    }

    /// <summary>المسارات جوّا قيم التفضيلات (زي صور البروفايل) مسجّلة بمسار
    /// الجهاز المصدر — بنعالج حسب المفتاح عشان نفك الـ JSON الصح قبل التخزين.</summary>
    static string FixPathValue(string key, string value, string from, string to)
    {
        // user_list is excluded because its JSON is a different shape from UserAccount. Any
        // failure falls through to the plain-text rewrite.
        if (key.StartsWith("user_", StringComparison.Ordinal) && key != "user_list")
        {
            try
            {
                var acc = JsonSerializer.Deserialize<UserAccount>(value);
                if (acc != null && !string.IsNullOrEmpty(acc.ProfilePicturePath))
                {
                    // Only the file name is kept. The picture is looked for directly under the new
                    // root, and the path is cleared if it was not copied.
                    var parts = acc.ProfilePicturePath.Split('/', '\\');
                    var name = parts[^1];
                    var localized = Path.Combine(to, name);
                    // الصورة ممكن تكون اتشالت من النسخة (أكبر من الحد) — بنفضّي المسار
                    // بدل ما نسيب مسار مكسور يحاول يتحمّل كل مرة
                    acc.ProfilePicturePath = File.Exists(localized) ? localized : "";
                    return JsonSerializer.Serialize(acc);
                }
            }
            catch { /* مش مشكلة، نرجع النص كما هو */ }
        }
        return RewriteRoot(value, from, to);
    }

    /// <summary>بيمسح الإعدادات وكل ملفات التطبيق (ما عدا المجلدات اللي بتبدأ بنقطة)؛
    /// ملفات الاستعادة بتفضل لو keepStaging عشان آخر خطوة في النقل تقدر تتكرر
    /// لو الجهاز وقف عندها.</summary>
    static void WipeLocal(bool keepStaging)
    {
        // This clears all preferences, including fb_refresh and xfer_pending, so no session or
        // pending code survives on this device.
        Preferences.Clear();
        FirebaseAuthService.Instance.ResetCachedToken();
        var root = Root;
        try
        {
            foreach (var f in Directory.EnumerateFiles(root))
            {
                var name = Path.GetFileName(f);
                if (keepStaging && (name == StagedBlob || name == StagedDone)) continue;
                try { File.Delete(f); } catch { }
            }
            foreach (var d in Directory.EnumerateDirectories(root))
            {
                // Top-level folders starting with a dot are kept. Top-level files are deleted
                // whatever their name, except the staging pair when keepStaging is set.
                if (Path.GetFileName(d).StartsWith('.')) continue;
                try { Directory.Delete(d, true); } catch { }
            }
        }
        catch { }
    }

    /// <summary>بيقفل التطبيق على طول.</summary>
    public static void ExitApp() => Environment.Exit(0);

    // ─── Helpers ───

    async Task<HttpResponseMessage?> SafePut(string url, object body)
    {
        try { return await _http.PutAsync(url, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")); }
        catch { return null; }
    }

    async Task PutOrThrow(string url, object body, string what)
    {
        var r = await SafePut(url, body);
        if (r == null) throw new TransferException(what + ": انقطع الاتصال. تأكد من الإنترنت وجرّب تاني.");
        if (!r.IsSuccessStatusCode)
            throw new TransferException($"{what}: السيرفر رفض العملية (رمز {Digits((int)r.StatusCode)}).");
    }
}
