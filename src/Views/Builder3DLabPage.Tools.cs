/*
 * Lets the user build an outline for a new body by drawing it freehand, placing corner points,
 * dragging rectangles, ellipses or triangles, or loading a preset or a photo. The touch handlers
 * build an in-progress stroke, line points or live shape on the shared `_sketch` drawable. Each
 * finished shape goes through AddShape into the parallel `_shapes` and `_sketch.Shapes` lists, and
 * then through RecomputeSketch. A single shape is cleaned up locally by SketchShape, while merges
 * of several shapes and photo traces go out through Send and come back in OnTraced; either way the
 * result lands in `_sketchResult`, which OnSketchCreate turns into a body. BuildTools and MiniTile
 * lay out the page's own tool tiles.
 */
namespace CylaRex.Views;

using CylaRex.Canvas.Project;
using CylaRex.Helpers;
using CylaRex.Models.Structures;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;

using System;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

using Microsoft.Maui.Media;
using System.IO;

public partial class Builder3DLabPage
{
        // ===================== the sketch lab =====================

        /// <summary>
        /// Wires the drawable and lays out the tool chips — the pen, the shape presets and capture.
        /// </summary>
        void BuildSketchUi()
        {
            // `_sketch` holds the stroke, live shape, finished shapes and preview that SketchView
            // paints, so every change to those lists below is followed by an Invalidate.
            SketchView.Drawable = _sketch;

            // the freehand and shape tools
            foreach ((string key, string glyph, string label) in SketchTools)
            {
                Border chip = Chip(glyph, label, () => SelectSketchTool(key));
                chip.Margin = new Thickness(0, 0, 8, 6);
                // Chips are kept by tool key so SelectSketchTool can repaint the chosen one as on
                // and every other one as off.
                _toolChips[key] = chip;
                SketchToolHost.Add(chip);
            }

            // exact presets — no tracing needed, the numbers are already right
            foreach ((string key, string label) in SketchShape.Presets)
            {
                // A preset skips drawing entirely: ShowSketchPreview wipes the canvas and makes
                // the preset both the shown preview and the ready result.
                Border chip = Chip(null, label, () => ShowSketchPreview(SketchShape.Preset(key), null));
                chip.Margin = new Thickness(0, 0, 8, 6);
                PaintChip(chip, on: false);
                PresetHost.Add(chip);
            }

            // a photo only exists where the device can take one — hide it where it cannot
            if (MediaPicker.Default.IsCaptureSupported)
            {
                // The task is discarded rather than awaited; TraceFromPhotoAsync catches its own
                // failures and reports them on the canvas.
                Border snap = Chip("\uf030", "صوّر رسمتك", () => _ = TraceFromPhotoAsync(capture: true));
                snap.Margin = new Thickness(0, 0, 8, 6);
                PaintChip(snap, on: false);
                PresetHost.Add(snap);
            }
            // Picking from the gallery is offered on every device, unlike capture.
            Border gallery = Chip("\uf03e", "صورة من الجهاز", () => _ = TraceFromPhotoAsync(capture: false));
            gallery.Margin = new Thickness(0, 0, 8, 6);
            PaintChip(gallery, on: false);
            PresetHost.Add(gallery);

            // actions
            SketchActions.Add(Tile("\uf2ea", "رجوع", Theme.Copper, Theme.CopperSoft, UndoShape).Card);
            SketchActions.Add(Tile("\uf12d", "امسح", Theme.Copper, Theme.CopperSoft,
                () => ShowSketchPreview(null, null)).Card);
            // The create tile is kept so SetSketchMsg can dim it to 0.4 opacity whenever there is
            // no result to build.
            _sketchCreate = Tile("\uf00c", "اعمله مجسم", Theme.Copper, Theme.CopperSoft, OnSketchCreate).Card;
            SketchActions.Add(_sketchCreate);
            SketchActions.Add(Tile("\uf00d", "إلغاء", Theme.Copper, Theme.CopperSoft, CloseSketch).Card);

            // The lab always starts on the freehand pen, which also paints the chips and shows its
            // hint.
            SelectSketchTool("free");
        }

        void SelectSketchTool(string key)
        {
            // Switching tools drops any half-made stroke, live shape or line points, but finished
            // shapes and the current result stay.
            _sketchTool = key;
            foreach (var (name, chip) in _toolChips) PaintChip(chip, on: name == key);
            _sketch.Live = null;
            _sketch.Stroke.Clear();
            _linePts.Clear();
            // The hint only replaces the message on an empty canvas, so a merge or error message
            // about existing shapes is not overwritten.
            if (_shapes.Count == 0 && _sketch.Preview == null) SetSketchMsg(ToolHint(), false);
            SketchView.Invalidate();
        }

        void OpenSketch()
        {
            if (_project == null) return;
            // Opening is refused once the project already holds six bodies.
            if (_project.Bodies.Count >= 6)
            {
                _ = DisplayAlertAsync("كفاية كده", "آخرك ٦ أجسام في المشروع الواحد.", "تمام");
                return;
            }
            // Every opening starts from a blank canvas with no result.
            ShowSketchPreview(null, null);
            SketchOverlay.IsVisible = true;
        }

        void CloseSketch() => SketchOverlay.IsVisible = false;

        /// <summary>
        /// The reset point for the whole canvas. A non-null outline becomes both the painted
        /// preview and the result, so it can be created at once; null leaves an empty canvas. A
        /// non-null error is shown in copper as an error.
        /// </summary>
        void ShowSketchPreview(List<double[]>? outline, string? error)
        {
            _shapes.Clear();
            _sketch.Shapes.Clear();
            _sketch.Stroke.Clear();
            _sketch.Live = null;
            _linePts.Clear();
            _sketch.Preview = outline;
            _sketchResult = outline;

            SetSketchMsg(error ?? (outline != null
                ? "ده الشكل بعد التظبيط — لو عاجبك دوس «اعمله مجسم»."
                : ToolHint()), error != null);
            SketchView.Invalidate();
        }

        /// <summary>
        /// Also refreshes the create tile's opacity, so every message change keeps the button's
        /// look in step with `_sketchResult`.
        /// </summary>
        void SetSketchMsg(string text, bool isError)
        {
            SketchMsg.Text = text;
            SketchMsg.TextColor = isError ? Theme.Copper : Theme.SilkscreenDim;
            // Null until BuildSketchUi has created the tile.
            if (_sketchCreate != null)
                _sketchCreate.Opacity = _sketchResult != null ? 1 : 0.4;
        }

        /// <summary>Adds one finished shape and re-merges the lot. Two or more shapes are sent off to
        /// union — the drawing stops being one curve then, and the merge is what makes it one solid.</summary>
        void AddShape(List<PointF> pts, bool free)
        {
            _sketch.Stroke.Clear();
            _sketch.Live = null;
            _linePts.Clear();
            _sketch.Preview = null;   // the body's own profile yields to the un-stacked outline
            _shapes.Add((pts, free));
            _sketch.Shapes.Add(pts);
            RecomputeSketch();
        }

        void UndoShape()
        {
            // Undo first abandons an unfinished point-by-point polygon as a whole, not just its
            // last point, and only then removes finished shapes.
            if (_linePts.Count > 0)
            {
                _linePts.Clear();
                _sketch.Live = null;
                SketchView.Invalidate();
                return;
            }
            if (_shapes.Count == 0) return;
            _shapes.RemoveAt(_shapes.Count - 1);
            // `_shapes` and `_sketch.Shapes` are kept index for index, so both must lose their
            // last entry together.
            _sketch.Shapes.RemoveAt(_sketch.Shapes.Count - 1);
            RecomputeSketch();
        }

        /// <summary>The shapes added so far, merged into the one outline the body is going to take.</summary>
        void RecomputeSketch()
        {
            SketchView.Invalidate();

            if (_shapes.Count == 0)
            {
                _sketchResult = null;
                SetSketchMsg(ToolHint(), false);
                return;
            }

            if (_shapes.Count == 1)
            {
                (List<PointF> pts, bool free) = _shapes[0];
                (List<double[]>? outline, string? error) = free
                    ? SketchShape.FromStroke(pts)
                    : SketchShape.FromPolygon(pts);
                _sketchResult = outline;
                SetSketchMsg(error ?? "تمام — ضيف شكل تاني يركب عليه، أو دوس «اعمله مجسم».", error != null);
                return;
            }

            // several shapes — the sandbox stacks them and keeps their one outer curve
            _sketchResult = null;
            SetSketchMsg("بندمج الأشكال…", false);
            var arr = new JsonArray();
            // Points go out in canvas pixels rounded to one decimal, alongside the canvas width
            // and height.
            foreach ((List<PointF> pts, _) in _shapes)
                arr.Add(new JsonArray([.. pts.Select(p => (JsonNode)new JsonArray(
                    (JsonNode)Math.Round(p.X, 1), (JsonNode)Math.Round(p.Y, 1)))]));

            Send(new JsonObject
            {
                ["cmd"] = "unionShapes",
                ["shapes"] = arr,
                ["w"] = SketchView.Width,
                ["h"] = SketchView.Height,
            });
        }

        /// <summary>Stretches an outline back onto the sketch canvas, so a preset or a photo can be
        /// refined on top of the grid like any shape drawn by hand.</summary>
        List<PointF> PreviewToPad(List<double[]> pts)
        {
            // Fits the outline inside the canvas less a 40 px margin and centres it, flipping y
            // because outline y grows upward. For example, with a 400×300 canvas and x spanning
            // 0..100 and y spanning 0..50, the scale is min(360/100, 260/50) = 3.6, ox = 200 −
            // 50·3.6 = 20 and oy = 150 + 25·3.6 = 240. So (0,0) maps to (20,240) and (100,50) maps
            // to (380,60).
            double vw = SketchView.Width, vh = SketchView.Height;
            double minX = pts.Min(p => p[0]), maxX = pts.Max(p => p[0]);
            double minY = pts.Min(p => p[1]), maxY = pts.Max(p => p[1]);
            const double pad = 40;
            double scale = Math.Min((vw - pad) / (maxX - minX), (vh - pad) / (maxY - minY));
            double ox = vw / 2 - (minX + maxX) / 2 * scale;
            double oy = vh / 2 + (minY + maxY) / 2 * scale;   // the sketch's y grows downward
            return [.. pts.Select(p => new PointF((float)(ox + p[0] * scale), (float)(oy - p[1] * scale)))];
        }

        string ToolHint() => _sketchTool switch
        {
            "line" => "دوس نقطة نقطة على أركان الشكل، وارجع دوس على أول نقطة عشان تقفله.",
            "rect" or "circle" or "tri" => "اسحب صباعك من ركن لركن عشان ترسم الشكل — وتقدر تضيف أشكال تانية تركب عليه.",
            _ => "ارسم الحدود الخارجية بخط واحد من غير ما ترفع صباعك.",
        };

        /// <summary>The shape a drag from one corner to the other stands for.</summary>
        static List<PointF> ShapePoints(string tool, PointF a, PointF b)
        {
            // Corners are normalised, so a drag in any direction gives the same shape.
            float x0 = Math.Min(a.X, b.X), x1 = Math.Max(a.X, b.X);
            float y0 = Math.Min(a.Y, b.Y), y1 = Math.Max(a.Y, b.Y);
            switch (tool)
            {
                case "circle":
                    // The "circle" is an ellipse with independent radii, sampled at 64 evenly
                    // spaced angles around the drag box.
                    float cx = (x0 + x1) / 2, cy = (y0 + y1) / 2, rx = (x1 - x0) / 2, ry = (y1 - y0) / 2;
                    return [.. Enumerable.Range(0, 64).Select(i =>
                    {
                        double t = Math.PI * 2 * i / 64;
                        return new PointF((float)(cx + rx * Math.Cos(t)), (float)(cy + ry * Math.Sin(t)));
                    })];
                case "tri":
                    // The triangle's apex sits at the top middle of the drag box, and its base
                    // runs along the bottom edge.
                    return [new PointF((x0 + x1) / 2, y0), new PointF(x1, y1), new PointF(x0, y1)];
                default:
                    // Rectangle, and also the fallback for any tool key not matched above.
                    return [new PointF(x0, y0), new PointF(x1, y0), new PointF(x1, y1), new PointF(x0, y1)];
            }
        }

        void OnSketchStart(object? sender, TouchEventArgs e)
        {
            if (e.Touches.Length == 0) return;
            var p = e.Touches[0];

            // a shown preview (a preset or a traced photo) becomes the first shape, so drawing
            // on top of it adds to it instead of wiping it
            if (_shapes.Count == 0 && _sketch.Preview is { Count: > 2 } photo)
            {
                var pts = PreviewToPad(photo);
                _shapes.Add((pts, false));
                _sketch.Shapes.Add(pts);
                _sketch.Preview = null;
            }

            switch (_sketchTool)
            {
                case "free":
                    _sketch.Stroke.Clear();
                    _sketch.Stroke.Add(p);
                    break;
                case "line":
                    break;   // a line is built point by point, not dragged
                default:
                    _dragStart = p;
                    _sketch.Live = null;
                    break;
            }
            SketchView.Invalidate();
        }

        void OnSketchDrag(object? sender, TouchEventArgs e)
        {
            if (e.Touches.Length == 0) return;
            var p = e.Touches[0];
            switch (_sketchTool)
            {
                case "free":
                    // Freehand points closer than 2 px to the previous one are skipped, which
                    // thins the stroke without losing its shape.
                    if (_sketch.Stroke.Count == 0 || p.Distance(_sketch.Stroke[^1]) > 2)
                        _sketch.Stroke.Add(p);
                    break;
                case "line":
                    return;   // points are placed on release, in OnSketchEnd
                default:
                    _sketch.Live = ShapePoints(_sketchTool, _dragStart, p);
                    _sketch.LiveClosed = true;
                    break;
            }
            SketchView.Invalidate();
        }

        void OnSketchEnd(object? sender, TouchEventArgs e)
        {
            // A release may report no touches, and the position then falls back to (0,0).
            var p = e.Touches.Length > 0 ? e.Touches[0] : PointF.Zero;
            switch (_sketchTool)
            {
                case "free":
                    // Strokes under 12 points are treated as a slip and discarded rather than
                    // cleaned up.
                    if (_sketch.Stroke.Count < 12) { _sketch.Stroke.Clear(); SketchView.Invalidate(); }
                    else AddShape([.. _sketch.Stroke], free: true);
                    break;
                case "line":
                    // The polygon closes when it already has three corners and the release lands
                    // within 26 px of the first one; that closing tap is not added as a corner.
                    if (_linePts.Count >= 3 && p.Distance(_linePts[0]) < 26)
                        AddShape([.. _linePts], free: false);
                    else
                    {
                        _linePts.Add(p);
                        _sketch.Live = [.. _linePts];
                        _sketch.LiveClosed = false;
                        SetSketchMsg(_linePts.Count < 3
                            ? ToolHint()
                            : "كمّل، أو دوس على أول نقطة (الدايرة) عشان تقفل الشكل.", false);
                        SketchView.Invalidate();
                    }
                    break;
                default:
                    var done = _sketch.Live;
                    _sketch.Live = null;
                    // A drag that ends under 20 px from its start, or that never produced a live
                    // shape, is rejected with a hint instead of adding a tiny shape.
                    if (done == null || p.Distance(_dragStart) < 20)
                    {
                        SetSketchMsg("اسحب أكتر عشان الشكل يبقى أكبر.", true);
                        SketchView.Invalidate();
                        break;
                    }
                    AddShape(done, free: false);
                    break;
            }
        }

        /// <summary>Sends the picked or captured image off to have its drawn outline traced.</summary>
        async Task TraceFromPhotoAsync(bool capture)
        {
            if (_isPickingPhoto) return;   // picker is modal; tapping twice stacks two of them
            _isPickingPhoto = true;

            try
            {
                // Camera permission is asked for only when capturing; picking from the gallery
                // goes straight to the picker.
                if (capture && await Permissions.RequestAsync<Permissions.Camera>() != PermissionStatus.Granted)
                {
                    await DisplayAlertAsync("محتاجين الكاميرا",
                        "اسمح للتطبيق يستخدم الكاميرا عشان تصوّر رسمتك — أو اختار صورة من الجهاز.", "تمام");
                    return;
                }

                var file = capture
                    ? await MediaPicker.Default.CapturePhotoAsync(new MediaPickerOptions { Title = "صوّر رسمتك" })
                    : await MediaPicker.Default.PickPhotoAsync(new MediaPickerOptions { Title = "اختار صورة رسمتك" });
                if (file == null) return;

                // The whole image is read into memory and sent inline as a base64 data URL.
                await using var stream = await file.OpenReadAsync();
                using var ms = new MemoryStream();
                await stream.CopyToAsync(ms);
                // Falls back to JPEG when the picker reports no content type.
                string mime = string.IsNullOrEmpty(file.ContentType) ? "image/jpeg" : file.ContentType;

                // The reply arrives later in OnTraced, not from this call.
                SetSketchMsg("بنقرا الرسمة…", false);
                Send(new JsonObject
                {
                    ["cmd"] = "traceImage",
                    ["data"] = "data:" + mime + ";base64," + Convert.ToBase64String(ms.ToArray()),
                });
            }
            catch (Exception e)
            {
                // Any failure along the way wipes the canvas, including shapes already drawn, and
                // shows the message as an error.
                ShowSketchPreview(null, "تعذّر فتح الصورة: " + e.Message);
            }
            finally { _isPickingPhoto = false; }
        }

        /// <summary>The outline found in the photo — shown on the sketch canvas so it can be
        /// refined like any drawing — or the merged outline of the shapes the tools added.</summary>
        void OnTraced(JsonElement m)
        {
            // Photo traces and shape merges share this reply and are told apart by "mode".
            bool union = Str(m, "mode") == "union";
            // For example, if undo leaves one shape, RecomputeSketch has already set that shape's
            // result locally, and a late merge reply must not replace it.
            if (union && _shapes.Count < 2) return;   // a stale answer to a merge that no longer matches

            string? error = Str(m, "error");
            if (error != null)
            {
                // A failed merge keeps the drawn shapes so they can be undone or changed, while a
                // failed photo trace clears the canvas.
                if (union) { _sketchResult = null; SetSketchMsg(error, true); }
                else ShowSketchPreview(null, error);
                return;
            }

            var pts = m.GetProperty("points").EnumerateArray()
                .Select(p => new[] { p[0].GetDouble(), p[1].GetDouble() }).ToList();
            (List<double[]>? outline, string? note) = SketchShape.FromTrace(pts);

            if (!union)
            {
                ShowSketchPreview(outline, note);
                return;
            }

            _sketchResult = outline;
            SetSketchMsg(note ?? ("اتدمجوا في شكل واحد (" + Theme.Digits(_shapes.Count) +
                " أشكال) — ضيف كمان أو دوس «اعمله مجسم»."), note != null);
        }

        async void OnSketchCreate()
        {
            // The dimmed create tile still receives taps, so it does nothing until a result
            // exists.
            if (_project == null || _sketchResult == null) return;

            // The new body is selected and the overlay closed before the offer. If
            // OfferDropDefaultBoxAsync returns true, the send, control sync and save below are
            // skipped.
            EnclosureBody body = EnclosureKit.AddProfile(_project, _sketchResult);
            _selectedBodyId = body.Id;
            _selectedId = null;
            CloseSketch();
            if (await OfferDropDefaultBoxAsync(body)) return;
            SendProject(null, body.Id, false);
            SyncBodyControls();
            ScheduleSave();
        }

        protected override bool OnBackButtonPressed()
        {
            // While the sketch overlay is open, back closes only the overlay and does not leave
            // the page.
            if (SketchOverlay.IsVisible) { CloseSketch(); return true; }
            return base.OnBackButtonPressed();
        }

        // ===================== tools =====================

        void BuildTools()
        {
            AddTool("lid",     "\uf49e", "افتح الغطا", onTap: OnLid);
            AddTool("explode", "\uf5fd", "فكّك", onTap: OnExplode);
            AddTool("code",    "\uf121", "اكتب الكود", Theme.Led, Theme.LedSoft, OnWriteCode);
            AddTool("export",  "\uf0c4", "ملفات التصنيع", onTap: () => Send(new JsonObject { ["cmd"] = "export" }));
            AddTool("labels",  "\uf02b", "اخفي البطاقات", onTap: OnLabels);
            AddTool("view",    "\uf2ea", "الزاوية", onTap: () => Send(new JsonObject { ["cmd"] = "resetView" }));
            AddTool("new",     "\ue494", "مشروع جديد", onTap: OnNewProject);
        }

        void AddTool(string id, string glyph, string text, Color? accent = null, Color? soft = null, Action? onTap = null)
        {
            // Without an accent the tile uses copper, and without a tap handler it gets an empty
            // action.
            var (tile, gl, tx) = Tile(glyph, text, accent ?? Theme.Copper, soft ?? Theme.CopperSoft, onTap ?? (() => { }));
            // Only the glyph and text labels are kept under the id, not the tile itself.
            _tools[id] = (gl, tx);
            ToolHost.Add(tile); 
        }

        Border MiniTile(string glyph, string text, Action onTap)
        {
            var (tile, glyphLabel, textLabel) = Tile(glyph, text, Theme.Copper, Theme.CopperSoft, onTap);
            tile.Padding = new Thickness(4, 3, 9, 3);
            tile.Margin = new Thickness(0, 0, 6, 6);
            glyphLabel.FontSize = 11;
            textLabel.FontSize = 12;
            // The badge is shrunk only when the tile's content has a horizontal stack whose first
            // child is a Border; otherwise only the padding, margin and font sizes change.
            if (tile.Content is HorizontalStackLayout s && s.Children[0] is Border badge)
            {
                badge.WidthRequest = badge.HeightRequest = 22;
                s.Spacing = 6;
            }
            return tile;
        }
}
