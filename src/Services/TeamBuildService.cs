using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CylaRex.Models;
using CylaRex.Models.Robot;
using CylaRex.Engine;

namespace CylaRex.Services;

/// <summary>
/// شغل الأدوار التلاتة جنب الفريق: `/squads/{CODE}/parts/{role}` = {by, at, payload}.
/// payload نص JSON للجزء (RobotConfig | WiringPart | CoderPart)، ومنه بيتجمّع الروبوت.
/// </summary>
public sealed class TeamBuildService
{
    public static TeamBuildService Instance { get; } = new();

    private static readonly HttpClient Http = new(new FirebaseAuthHandler()) { Timeout = TimeSpan.FromSeconds(8) };

    private static string Url(string code, string path = "") =>
        $"{FirebaseService.DatabaseUrl}/squads/{code}/parts{(path.Length > 0 ? "/" + path : "")}.json";

    /// <summary>جزء دور واحد: مين بعته (uid)، إمتى (ms)، والمحتوى.</summary>
    public sealed class PartInfo
    {
        public string By { get; set; } = "";
        public long At { get; set; }
        public string Payload { get; set; } = "";
    }

    /// <summary>شغل التوصيلات: الدايرة وخريطة الأطراف وتقرير الفحص.</summary>
    public sealed class WiringPart
    {
        public Project Circuit { get; set; } = new();
        public CircuitPinMap? Pins { get; set; }
        public TeamWiringReport? Report { get; set; }
    }

    /// <summary>شغل الكود: البلوكات من غير بلوك البداية.</summary>
    public sealed class CoderPart
    {
        public List<CodeBlock> Blocks { get; set; } = new();
        public List<string> ElseAdded { get; set; } = new();
    }

    /// <summary>كل أجزاء الفريق بطلب واحد؛ الدور اللي ما بعتش غايب من القاموس.</summary>
    public async Task<Dictionary<string, PartInfo>> GetAllAsync(string code)
    {
        await FirebaseAuthService.Instance.EnsureSignedInAsync();
        var parts = new Dictionary<string, PartInfo>();
        if (JsonNode.Parse(await Http.GetStringAsync(Url(code))) is not JsonObject root) return parts;
        foreach (var (role, v) in root)
        {
            if (v is not JsonObject o || (string?)o["payload"] is not { } payload) continue;
            parts[role] = new PartInfo
            {
                By = (string?)o["by"] ?? "",
                At = o["at"] is JsonValue at && at.TryGetValue<long>(out var ms) ? ms : 0,
                Payload = payload
            };
        }
        return parts;
    }

    /// <summary>محتوى الجزء؛ null لو مش موجود أو مش مقروء.</summary>
    public static T? Read<T>(PartInfo? part) where T : class
    {
        if (part == null || part.Payload.Length == 0) return null;
        try { return JsonSerializer.Deserialize<T>(part.Payload); }
        catch { return null; }
    }

    /// <summary>الروبوت المتجمّع: هيكل الـbuilder على أطراف الـwiring.</summary>
    public static RobotConfig Assemble(Dictionary<string, PartInfo> parts)
    {
        var cfg = Read<RobotConfig>(parts.GetValueOrDefault("builder"))?.Clone() ?? new RobotConfig();
        cfg.CircuitPins = Read<WiringPart>(parts.GetValueOrDefault("wiring"))?.Pins?.Clone();
        return cfg;
    }

    /// <summary>يبعت شغل الدور للفريق. يرجّع رسالة الخطأ أو null.</summary>
    public async Task<string?> PushAsync(string team, string role, object payload)
    {
        try
        {
            await FirebaseAuthService.Instance.EnsureSignedInAsync();
            var part = new JsonObject
            {
                ["by"] = FirebaseAuthService.Instance.Uid,
                ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["payload"] = JsonSerializer.Serialize(payload, payload.GetType())
            };
            using var r = await Http.PutAsync(Url(team, role),
                new StringContent(part.ToJsonString(), Encoding.UTF8, "application/json"));
            return r.IsSuccessStatusCode ? null
                 : r.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.Unauthorized
                     ? "مش مسموح — الدور ده مش بتاعك، أو الفريق اتقفل."
                     : "تعذّر الإرسال. حاول تاني.";
        }
        catch { return "تعذّر الاتصال. تأكّد من الإنترنت."; }
    }

    /// <summary>من قد إيه: «دلوقتي»، «من ٥ دقيقة»، «من ٢ ساعة»، «من ٣ يوم».</summary>
    public static string Ago(long at)
    {
        var s = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - at) / 1000;
        if (s < 60) return "دلوقتي";
        if (s < 3600) return "من " + TeamWiringInspector.Ar((int)(s / 60)) + " دقيقة";
        if (s < 86400) return "من " + TeamWiringInspector.Ar((int)(s / 3600)) + " ساعة";
        return "من " + TeamWiringInspector.Ar((int)(s / 86400)) + " يوم";
    }
}
