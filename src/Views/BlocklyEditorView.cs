/*
 * Hosts the block editor page in a hybrid web view and talks to it in JSON strings: load, options
 * and highlight commands go out through Send, and the page's replies come back through OnMessage
 * on the main thread. Until the page reports ready, outgoing commands wait in _pending, one per
 * command name, and are then sent in a fixed order. The last load is kept so that a reloaded page
 * gets its blocks again. When the handler attaches, a hash of the packaged editor files decides
 * whether the disk cache is cleared and the page reloaded, and the reload sets _ready false so
 * commands queue again.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using CylaRex.Engine;
using CylaRex.Services;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CylaRex.Views;

public sealed class BlocklyEditorView : ContentView
{
    private readonly HybridWebView _web;
    private bool _ready;
    /// <summary>
    /// Keyed by the cmd value, so a newer queued command replaces an older one of the same kind;
    /// two Highlight calls before ready leave only the second.
    /// </summary>
    private readonly Dictionary<string, JsonObject> _pending = [];
    /// <summary>
    /// Holds the most recent load message even after it was sent, so it can be delivered again when
    /// the page next reports ready.
    /// </summary>
    private JsonObject? _lastLoad;
    /// <summary>
    /// Highlight skips an id equal to this one, null included, so repeated calls with the same id
    /// send only once.
    /// </summary>
    private string? _lit;

    public BlocklyEditorView()
    {
        _web = new HybridWebView
        {
            HybridRoot = "blockly",
            DefaultFile = "index.html",
        };
        _web.FlowDirection = FlowDirection.LeftToRight;
        // Handling is marshaled to the main thread, so _ready, _pending and the events are touched
        // only there.
        _web.RawMessageReceived += (_, e) =>
            MainThread.BeginInvokeOnMainThread(() => OnMessage(e.Message));
        _web.HandlerChanged += async (_, _) =>
        {
            // Any failure is swallowed; if it happens before the stamp is stored, the check runs
            // again on the next handler change.
            try { await DropStaleCacheAsync(); }
            catch (Exception) { }
        };
        Content = _web;
    }

    public event Action<List<CodeBlock>, List<string>>? BlocksChanged;
    public event Action? Ready;
    public event Action? BackPressed;
    public event Action? PhoneDetected;
    public bool IsReady => _ready;
    public bool HasFocus { get; private set; }

    /// <summary>
    /// The editor-files stamp is cached in preferences. When an update ships
    /// different editor files, WebView2 could keep serving the old ones from its
    /// disk cache, so once per file set the disk cache is cleared and the page
    /// reloaded.
    /// </summary>
    private async Task DropStaleCacheAsync()
    {
#if WINDOWS
        if (_web.Handler?.PlatformView is not Microsoft.UI.Xaml.Controls.WebView2 wv2) return;
        var stamp = await EditorFilesStampAsync();
        if (Preferences.Default.Get("blockly_files", "") == stamp) return;
        await wv2.EnsureCoreWebView2Async();
        var core = wv2.CoreWebView2;
        // Wait for the first navigation so the cache is cleared for a loaded
        // document before reloading it.
        if (string.IsNullOrEmpty(core.Source) || core.Source == "about:blank")
        {
            var navigated = new TaskCompletionSource();
            // A named local function, so the same delegate can be unsubscribed after the first
            // navigation completes.
            void Done(Microsoft.Web.WebView2.Core.CoreWebView2 s, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs a)
                => navigated.TrySetResult();
            core.NavigationCompleted += Done;
            await navigated.Task;
            core.NavigationCompleted -= Done;
        }
        await core.Profile.ClearBrowsingDataAsync(
            Microsoft.Web.WebView2.Core.CoreWebView2BrowsingDataKinds.DiskCache);
        // The stamp is stored only after the clear has finished, so an interrupted clear is
        // retried.
        Preferences.Default.Set("blockly_files", stamp);
        // Commands sent while the page reloads now queue instead of reaching the old document, and
        // the next ready flushes them together with the saved load.
        _ready = false;
        core.Reload();
#endif
    }

    private static async Task<string> EditorFilesStampAsync()
    {
        // Content hash of the editor files, so any change to them is detected.
        using var sha = System.Security.Cryptography.SHA256.Create();
        foreach (var p in new[] { "blockly/index.html", "blockly/ardsim.js" })
        {
            await using var s = await FileSystem.OpenAppPackageFileAsync(p);
            using var ms = new MemoryStream();
            await s.CopyToAsync(ms);
            var b = ms.ToArray();
            // Both files feed a single digest in list order, so editing either file, or reordering
            // the list, changes the stamp.
            sha.TransformBlock(b, 0, b.Length, null, 0);
        }
        sha.TransformFinalBlock([], 0, 0);
        return Convert.ToHexString(sha.Hash!);
    }

    public void Load(IEnumerable<CodeBlock> blocks,
        IEnumerable<string> elseAdded, JsonObject options)
    {
        Send(new JsonObject { ["cmd"] = "load",
            ["blocks"] = JsonSerializer.SerializeToNode(blocks.ToList()),
            ["elseAdded"] = new JsonArray(elseAdded.Select(i =>
                (JsonNode)i).ToArray()),
            ["options"] = options });
    }

    // Separate from Load: repeating definitions (hoisted vars, board data) must
    // not reset the user's board view and positions on every simulation run.
    public void SetOptions(JsonObject options) =>
        Send(new JsonObject { ["cmd"] = "options", ["options"] = options });

    public void Highlight(string? blockId, bool scroll = true)
    {
        if (blockId == _lit) return;
        _lit = blockId;
        Send(new JsonObject { ["cmd"] = "highlight", ["id"] = blockId,
            ["scroll"] = scroll });
    }

    /// <summary>
    /// The system text scale factor, or 1 when it cannot be read.
    /// </summary>
    private static double FontScale()
    {
        try
        {
#if WINDOWS
            return new Windows.UI.ViewManagement.UISettings().TextScaleFactor;
#else
            return 1;
#endif
        }
        catch { return 1; }
    }

    private void SendFontScale()
    {
        // For example, 1.25 is sent as 1.25 and 3.0 is clamped to 2.0, while 1.005 is within 0.01
        // of 1 and sends nothing.
        var scale = Math.Clamp(FontScale(), 0.85, 2.0);
        if (Math.Abs(scale - 1) > 0.01)
            _web.SendRawMessage(new JsonObject
                { ["cmd"] = "fontScale", ["value"] = scale }.ToJsonString());
    }

    private void Send(JsonObject msg)
    {
        // The load is recorded before the ready check, so it is kept whether it goes out now or is
        // queued.
        if ((string)msg["cmd"]! == "load") _lastLoad = msg;
        if (!_ready) { _pending[(string)msg["cmd"]!] = msg; return; }
        _web.SendRawMessage(msg.ToJsonString());
    }

    private void OnMessage(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return;
        JsonNode? msg;
        try { msg = JsonNode.Parse(raw); } catch { return; }
        // Unknown types and jsError are ignored, as are payloads that fail to parse.
        switch ((string?)msg?["type"])
        {
            case "ready":
                _ready = true;
                // Redeliver the last load: a reloaded page starts empty.
                if (!_pending.ContainsKey("load") && _lastLoad is not null)
                    _pending["load"] = _lastLoad;
                // Queued commands go out in a fixed order, blocks first, then options, then
                // highlight.
                foreach (var key in new[] { "load", "options", "highlight" })
                    if (_pending.Remove(key, out var m)) _web.SendRawMessage(m.ToJsonString());
                SendFontScale();
                Ready?.Invoke();
                // A missing phone field casts to null, so only an explicit true raises
                // PhoneDetected.
                if ((bool?)msg["phone"] == true) PhoneDetected?.Invoke();
                break;
            case "blocks":
                List<CodeBlock>? blocks;
                try { blocks = msg["blocks"].Deserialize<List<CodeBlock>>(); }
                catch (Exception ex)
                {
                    // A malformed workspace payload would otherwise be silently
                    // dropped by the UI handler's catch; leave a crash log entry.
                    CrashLogger.Write("Blockly blocks", ex);
                    break;
                }
                if (blocks is null) break;
                var added = msg["elseAdded"]?.AsArray()
                    .Select(n => (string)n!).OfType<string>().ToList() ?? [];
                BlocksChanged?.Invoke(blocks, added);
                break;
            case "focus":
                // A missing or false on field clears the focus flag.
                HasFocus = (bool?)msg["on"] == true;
                break;
            case "back":
                BackPressed?.Invoke();
                break;
            case "jsError":
                break;
        }
    }
}
