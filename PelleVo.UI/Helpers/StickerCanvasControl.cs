/*
 * Edits a sticker template as a WinForms panel: elements are JSON objects with millimetre
 * geometry, drawn at PxPerMm pixels per millimetre on an auto-scrolled surface. Mouse, keyboard
 * and text drag-drop input move, resize, nudge, restack and retext elements in place, and handles
 * on the sticker's own edges change its size. Mutating paths serialize the document through
 * BuildBody onto a capped undo stack before changing it, then raise DocumentChanged; outside
 * property edits join this by calling PushUndoForPropertyEdit before and
 * NotifyElementPropertyChanged after. LoadBody and Undo rebuild all state from JSON while
 * _suppressNotify silences both events and undo pushes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using ZXing;
using ZXing.Common;

namespace PelleVo.UI.Helpers;

public sealed class StickerCanvasControl : Panel
{
    /// <summary>
    /// Scale between the millimetre model and screen pixels; every geometry read multiplies by it,
    /// so a 50 mm wide sticker paints 400 px wide and a 16 px mouse drag moves 2 mm.
    /// </summary>
    public const float PxPerMm = 8f;
    /// <summary>
    /// Side length in pixels of the square resize handles on the selected element, centred on its
    /// corners and edge midpoints.
    /// </summary>
    private const float HandleSize = 7f;
    /// <summary>
    /// Grid step for dragging, resizing and nudging: Snap rounds positions and sizes to the nearest
    /// multiple of this value.
    /// </summary>
    private const float SnapMm = 0.5f;
    /// <summary>
    /// Smallest width or height, in millimetres, that an element drag-resize can produce; it also
    /// limits how far right or down a dragged element's origin may go.
    /// </summary>
    private const float MinSizeMm = 1f;

    /// <summary>
    /// Live element objects; edits write straight into these JsonObjects. SortByZ reorders the list
    /// to follow zIndex before painting, hit-testing and restacking, so the last entry is drawn on
    /// top.
    /// </summary>
    private readonly List<JsonObject> _elements = new();
    /// <summary>
    /// Selection is held by the element's id rather than by reference, so it can be found again
    /// after Undo replaces every element object with a fresh clone.
    /// </summary>
    private string? _selectedId;
    private string _background = "#FFFFFF";
    private float _widthMm = 50f;
    private float _heightMm = 80f;

    /// <summary>
    /// Current pointer gesture, set on mouse down and cleared on mouse up; OnMouseMove reads it to
    /// choose between element move or resize, sticker resize and plain hover.
    /// </summary>
    private DragMode _mode = DragMode.None;
    /// <summary>
    /// Pointer position at mouse down, in canvas pixels. It is not updated while dragging, so each
    /// move computes the total offset from the start of the gesture.
    /// </summary>
    private Point _lastMouse;
    /// <summary>
    /// Element bounds in millimetres captured at mouse down; every drag step recomputes geometry
    /// from these, so snapping does not accumulate error.
    /// </summary>
    private RectangleF _dragStartBounds;

    public event EventHandler? SelectionChanged;
    public event EventHandler? DocumentChanged;
    public event EventHandler? UndoStateChanged;
    /// <summary>
    /// Each entry is a full document snapshot serialized from BuildBody; the top is the state just
    /// before the latest recorded change.
    /// </summary>
    private readonly Stack<string> _undoStack = new();
    /// <summary>
    /// Upper bound on stored snapshots; PushUndo drops the oldest once this is exceeded.
    /// </summary>
    private const int MaxUndo = 40;
    /// <summary>
    /// Sticker size captured when a sticker resize handle is pressed; ApplyStickerResize offsets
    /// these by the total drag distance.
    /// </summary>
    private float _dragStartStickerW;
    private float _dragStartStickerH;
    public bool CanUndo => _undoStack.Count > 0;
    public event EventHandler? ImageBrowseRequested;

    /// <summary>
    /// Decoded images keyed by their full imageData string with ordinal comparison; the cache owns
    /// each Image and ClearImageCache disposes them.
    /// </summary>
    private readonly Dictionary<string, System.Drawing.Image> _imageCache = new(StringComparer.Ordinal);
    /// <summary>
    /// True while LoadBody or Undo rebuild state; it silences DocumentChanged, turns PushUndo into
    /// a no-op and stops the size setters from recording undo.
    /// </summary>
    private bool _suppressNotify;
    /// <summary>
    /// Records whether the current drag has already pushed its undo snapshot, so a whole drag
    /// becomes one undo step and a click without movement adds none.
    /// </summary>
    private bool _dragUndoPushed;

    public StickerCanvasControl()
    {
        // Double buffering keeps the full repaint triggered on every mouse move from flickering.
        DoubleBuffered = true;
        BackColor = Color.FromArgb(230, 230, 230);
        // AutoScroll lets a sticker larger than the panel scroll; ResizeCanvas sets the scroll
        // extent, and painting and hit-testing both shift by AutoScrollPosition.
        AutoScroll = true;
        BorderStyle = BorderStyle.FixedSingle;
        Cursor = Cursors.Default;
        // TabStop lets the panel take focus, which OnMouseDown requests so arrow and Tab keys
        // reach OnKeyDown.
        TabStop = true;
        // Dropping is enabled for the text payloads naming an element type that OnDragDrop
        // accepts.
        AllowDrop = true;
        // Sets the initial scroll extent for the default 50 x 80 mm sticker.
        ResizeCanvas();
    }

    /// <summary>
    /// Linear search by id; with duplicate ids the first match in list order wins, and an empty or
    /// unknown id yields null.
    /// </summary>
    public JsonObject? SelectedElement =>
        string.IsNullOrEmpty(_selectedId)
            ? null
            : _elements.FirstOrDefault(e =>
                string.Equals(StickerTemplateUiHelper.ReadStr(e, "id"), _selectedId, StringComparison.Ordinal));

    public float WidthMm
    {
        get => _widthMm;
        set
        {
            // Values below 10 mm are raised to 10; this setter has no upper bound, while drag
            // resizing caps width at 200 mm.
            var nv = Math.Max(10, value);
            // Changes under 0.001 mm are ignored, so reassigning the same value neither records
            // undo nor raises DocumentChanged.
            if (Math.Abs(nv - _widthMm) < 0.001f) return;
            // The snapshot is taken before the field changes so Undo restores the old size.
            // Elements are not pulled back inside when the sticker shrinks through this setter.
            if (!_suppressNotify) PushUndo();
            _widthMm = nv;
            ResizeCanvas();
            if (!_suppressNotify) NotifyDocument();
            Invalidate();
        }
    }

    public float HeightMm
    {
        get => _heightMm;
        set
        {
            // Same rules as WidthMm: at least 10 mm, ignored within 0.001 mm, and undo recorded
            // first unless a rebuild is in progress.
            var nv = Math.Max(10, value);
            if (Math.Abs(nv - _heightMm) < 0.001f) return;
            if (!_suppressNotify) PushUndo();
            _heightMm = nv;
            ResizeCanvas();
            if (!_suppressNotify) NotifyDocument();
            Invalidate();
        }
    }

    public string BackgroundHex => _background;

    public void LoadBody(JsonObject body)
    {
        // Suppression keeps the half-built size fields and element list from raising
        // DocumentChanged or recording undo; the finally clears it even if reading the body
        // throws.
        _suppressNotify = true;
        try
        {
            // Cached images belong to the previous template's data, so they are disposed before
            // the elements are replaced.
            ClearImageCache();
            _elements.Clear();
            _selectedId = null;
            // History is cleared so Undo cannot restore a state from a previously loaded template,
            // and observers learn that CanUndo is now false.
            _undoStack.Clear();
            UndoStateChanged?.Invoke(this, EventArgs.Empty);
            // Fields are written directly rather than through WidthMm and HeightMm, so loaded
            // sizes skip the 10 mm minimum and any undo recording.
            _widthMm = (float)StickerTemplateUiHelper.ReadDouble(body, "widthMm", 50);
            _heightMm = (float)StickerTemplateUiHelper.ReadDouble(body, "heightMm", 80);
            _background = StickerTemplateUiHelper.ReadStr(body, "background", "#FFFFFF");
            // A blank background falls back to white, the same value SetBackground stores for
            // blank input.
            if (string.IsNullOrWhiteSpace(_background)) _background = "#FFFFFF";

            foreach (var el in StickerTemplateUiHelper.EnumerateElements(body))
            {
                // Each element is cloned by a JSON round trip so later in-place edits do not reach
                // the caller's body; entries that are not objects are skipped.
                if (JsonNode.Parse(el.ToJsonString()) is JsonObject clone)
                    _elements.Add(clone);
            }
            SortByZ();
            ResizeCanvas();
        }
        finally
        {
            _suppressNotify = false;
        }
        // Selection was reset to none, so listeners are told once loading is complete; no
        // DocumentChanged is raised for a load.
        RaiseSelection();
        Invalidate();
    }

    public JsonObject BuildBody()
    {
        // Sorting and then writing each list position into zIndex compacts stacking values on the
        // live elements too, e.g. zIndex 3, 7, 12 become 0, 1, 2.
        SortByZ();
        var arr = new JsonArray();
        for (var i = 0; i < _elements.Count; i++)
        {
            var el = _elements[i];
            el["zIndex"] = i;
            // Each element is cloned into the array so the returned body shares no nodes with the
            // canvas state.
            arr.Add(JsonNode.Parse(el.ToJsonString()));
        }

        // Sizes are rounded to two decimals; this method also produces every undo snapshot, so
        // snapshots carry the compacted zIndex values.
        return new JsonObject
        {
            ["version"] = 2,
            ["widthMm"] = Math.Round(_widthMm, 2),
            ["heightMm"] = Math.Round(_heightMm, 2),
            ["background"] = _background,
            ["elements"] = arr
        };
    }

    /// <summary>
    /// Turns the layout a quarter turn: the sticker swaps width and height, each element box is
    /// mapped into the turned frame with its width and height swapped, and its rotate value
    /// advances by 90 or 270 degrees.
    /// </summary>
    public void RotateLayout90(bool clockwise)
    {
        PushUndo();
        var oldW = _widthMm;
        var oldH = _heightMm;
        foreach (var el in _elements)
        {
            var x = (float)StickerTemplateUiHelper.ReadDouble(el, "xMm", 0);
            var y = (float)StickerTemplateUiHelper.ReadDouble(el, "yMm", 0);
            var w = (float)StickerTemplateUiHelper.ReadDouble(el, "wMm", 10);
            var h = (float)StickerTemplateUiHelper.ReadDouble(el, "hMm", 8);
            var rotate = (int)StickerTemplateUiHelper.ReadDouble(el, "rotate", 0);

            float nx;
            float ny;
            // Clockwise example on a 50 x 80 mm sticker: an element at x 5, y 10, size 20 x 8 mm
            // lands at x = 80 - (10 + 8) = 62, y = 5, size 8 x 20 mm, on an 80 x 50 mm sticker.
            if (clockwise)
            {
                nx = oldH - (y + h);
                ny = x;
                rotate = (rotate + 90) % 360;
            }
            else
            {
                // Counter-clockwise with the same element: x = 10 and y = 50 - (5 + 20) = 25.
                nx = y;
                ny = oldW - (x + w);
                rotate = (rotate + 270) % 360;
            }

            // Positions are floored at 0 and sizes at 0.5 mm, then rounded to two decimals like
            // every other geometry write.
            el["xMm"] = Math.Round(Math.Max(0, nx), 2);
            el["yMm"] = Math.Round(Math.Max(0, ny), 2);
            el["wMm"] = Math.Round(Math.Max(0.5, h), 2);
            el["hMm"] = Math.Round(Math.Max(0.5, w), 2);
            el["rotate"] = rotate;
        }

        // The sticker swap comes after the loop because the element mapping needs the pre-rotation
        // sizes held in oldW and oldH.
        _widthMm = oldH;
        _heightMm = oldW;
        ResizeCanvas();
        NotifyDocument();
        Invalidate();
    }

    public void SetBackground(string? hex)
    {
        // Blank input means white; the comparison ignores case, so changing only the letter case
        // of the hex string records no undo and raises no event.
        var next = string.IsNullOrWhiteSpace(hex) ? "#FFFFFF" : hex.Trim();
        if (string.Equals(next, _background, StringComparison.OrdinalIgnoreCase))
            return;
        PushUndo();
        _background = next;
        NotifyDocument();
        Invalidate();
    }

    public JsonObject AddElement(string type)
    {
        // New elements are staggered diagonally by 2 mm per existing element, wrapping every five:
        // with 7 elements the next one starts at 6, 6 mm.
        var x = 2f + (_elements.Count % 5) * 2f;
        var y = 2f + (_elements.Count % 5) * 2f;
        return AddElementAt(type, x, y);
    }

    public JsonObject AddElementAt(string type, float xMm, float yMm)
    {
        // The snapshot precedes creation so one Undo removes the new element.
        PushUndo();
        var el = StickerTemplateUiHelper.NewElement(type);
        // The new element goes above all others: its zIndex is the current maximum plus one, or 0
        // on an empty canvas.
        var nextZ = _elements.Count == 0 ? 0 : _elements.Max(e => (int)StickerTemplateUiHelper.ReadDouble(e, "zIndex", 0)) + 1;
        el["zIndex"] = nextZ;
        var w = (float)StickerTemplateUiHelper.ReadDouble(el, "wMm", 20);
        var h = (float)StickerTemplateUiHelper.ReadDouble(el, "hMm", 8);
        // The requested position is clamped so the element's default box stays inside the sticker;
        // when the element is wider than the sticker the range collapses to 0.
        el["xMm"] = Math.Round(Math.Clamp(xMm, 0, Math.Max(0, _widthMm - w)), 2);
        el["yMm"] = Math.Round(Math.Clamp(yMm, 0, Math.Max(0, _heightMm - h)), 2);
        _elements.Add(el);
        // The new element becomes the selection, so selection listeners fire along with
        // DocumentChanged.
        _selectedId = StickerTemplateUiHelper.ReadStr(el, "id");
        NotifyDocument();
        RaiseSelection();
        Invalidate();
        return el;
    }

    /// <summary>
    /// Moves the selection through elements in stacking order, bottom to top, wrapping at both
    /// ends; returns false only when there are no elements.
    /// </summary>
    public bool SelectNextElement(bool reverse)
    {
        if (_elements.Count == 0)
            return false;
        SortByZ();
        var idx = -1;
        if (!string.IsNullOrEmpty(_selectedId))
        {
            for (var i = 0; i < _elements.Count; i++)
            {
                if (string.Equals(StickerTemplateUiHelper.ReadStr(_elements[i], "id"), _selectedId, StringComparison.Ordinal))
                {
                    idx = i;
                    break;
                }
            }
        }

        // With three elements: forward from index 2 wraps to 0, reverse from index 0 wraps to 2,
        // and with nothing selected forward picks 0 and reverse picks 2.
        if (reverse)
            idx = idx <= 0 ? _elements.Count - 1 : idx - 1;
        else
            idx = idx < 0 || idx >= _elements.Count - 1 ? 0 : idx + 1;

        _selectedId = StickerTemplateUiHelper.ReadStr(_elements[idx], "id");
        RaiseSelection();
        Invalidate();
        return true;
    }

    public void DeleteSelected()
    {
        if (SelectedElement == null)
            return;
        PushUndo();
        // Removal is by reference; the remaining zIndex values keep their gaps until BuildBody or
        // ReindexZ compacts them.
        _elements.Remove(SelectedElement);
        _selectedId = null;
        NotifyDocument();
        RaiseSelection();
        Invalidate();
    }

    public void BringForward()
    {
        var el = SelectedElement;
        if (el == null)
            return;
        SortByZ();
        // After sorting, the list index is the stacking position; the topmost element (last index)
        // cannot move further forward and records no undo.
        var idx = _elements.IndexOf(el);
        if (idx < 0 || idx >= _elements.Count - 1)
            return;
        PushUndo();
        _elements.RemoveAt(idx);
        // Swapping with the neighbour above and renumbering zIndex to 0..n-1 makes the new order
        // stick even when neighbours shared a zIndex value.
        _elements.Insert(idx + 1, el);
        ReindexZ();
        NotifyDocument();
        Invalidate();
    }

    public void SendBack()
    {
        var el = SelectedElement;
        if (el == null)
            return;
        SortByZ();
        var idx = _elements.IndexOf(el);
        // The bottom element, at index 0, cannot move further back.
        if (idx <= 0)
            return;
        PushUndo();
        _elements.RemoveAt(idx);
        _elements.Insert(idx - 1, el);
        ReindexZ();
        NotifyDocument();
        Invalidate();
    }

    /// <summary>
    /// Lets an outside editor announce that it changed the selected element's JSON directly; it
    /// records no undo, so PushUndoForPropertyEdit must run before the edit for it to be undoable.
    /// </summary>
    public void NotifyElementPropertyChanged()
    {
        NotifyDocument();
        Invalidate();
    }

    public void PushUndoForPropertyEdit()
    {
        PushUndo();
    }

    /// <summary>
    /// Restores the newest snapshot; returns false when the stack is empty, the snapshot is not a
    /// JSON object, or rebuilding throws.
    /// </summary>
    public bool Undo()
    {
        if (_undoStack.Count == 0)
            return false;
        // The snapshot is popped before parsing, and observers learn the new CanUndo value
        // immediately.
        var json = _undoStack.Pop();
        UndoStateChanged?.Invoke(this, EventArgs.Empty);
        try
        {
            if (JsonNode.Parse(json) is not JsonObject body)
                return false;
            // Selection is remembered by id and kept only if an element with that id exists in the
            // restored state.
            var keepSelection = _selectedId;
            _suppressNotify = true;
            try
            {
                ClearImageCache();
                _elements.Clear();
                // Missing keys fall back to the current values, so a snapshot lacking a size
                // leaves that size unchanged.
                _widthMm = (float)StickerTemplateUiHelper.ReadDouble(body, "widthMm", _widthMm);
                _heightMm = (float)StickerTemplateUiHelper.ReadDouble(body, "heightMm", _heightMm);
                _background = StickerTemplateUiHelper.ReadStr(body, "background", _background);
                foreach (var el in StickerTemplateUiHelper.EnumerateElements(body))
                {
                    if (JsonNode.Parse(el.ToJsonString()) is JsonObject clone)
                        _elements.Add(clone);
                }
                SortByZ();
                if (!string.IsNullOrEmpty(keepSelection) && _elements.Any(e =>
                        string.Equals(StickerTemplateUiHelper.ReadStr(e, "id"), keepSelection, StringComparison.Ordinal)))
                    _selectedId = keepSelection;
                else
                    _selectedId = null;
                ResizeCanvas();
            }
            finally
            {
                _suppressNotify = false;
            }
            RaiseSelection();
            // Unlike LoadBody, Undo raises DocumentChanged, since the restored state differs from
            // what listeners last saw.
            NotifyDocument();
            Invalidate();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void PushUndo()
    {
        // During LoadBody or Undo no snapshot is taken, so rebuilding state never records history.
        if (_suppressNotify) return;
        try
        {
            // BuildBody also renumbers zIndex on the live elements, so taking a snapshot compacts
            // stacking values as a side effect.
            var json = BuildBody().ToJsonString();
            // A snapshot equal to the top one is dropped, e.g. repeated arrow nudges against a
            // sticker edge that leave the element in place add no extra steps.
            if (_undoStack.Count > 0 && string.Equals(_undoStack.Peek(), json, StringComparison.Ordinal))
                return;
            _undoStack.Push(json);
            // Stack enumeration runs newest first: Take keeps the newest MaxUndo entries, Reverse
            // puts them oldest first, and pushing them back restores the original order minus the
            // oldest entry, so one pass brings the count to MaxUndo.
            while (_undoStack.Count > MaxUndo)
            {
                var tmp = _undoStack.Take(MaxUndo).Reverse().ToArray();
                _undoStack.Clear();
                foreach (var it in tmp)
                    _undoStack.Push(it);
            }

            UndoStateChanged?.Invoke(this, EventArgs.Empty);
        }
        catch { }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        g.TextContrast = 12;

        // The scroll offset is applied once as a transform so everything below draws in canvas
        // pixels with the sticker at the origin; ClientToCanvas does the inverse for mouse input.
        g.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
        var sticker = StickerRectPx();

        using (var bg = new SolidBrush(ParseColor(_background, Color.White)))
            g.FillRectangle(bg, sticker);
        using (var border = new Pen(Color.Gray, 1f))
            g.DrawRectangle(border, sticker.X, sticker.Y, sticker.Width, sticker.Height);

        // Dotted guide lines every 10 mm (80 px); the 0.1 mm tolerance skips a line that would
        // fall on the far edge, e.g. no line at 50 on a 50 mm sticker.
        using (var grid = new Pen(Color.FromArgb(36, 120, 120, 120), 1f) { DashStyle = DashStyle.Dot })
        {
            for (var mm = 10f; mm < _widthMm - 0.1f; mm += 10)
                g.DrawLine(grid, mm * PxPerMm, 0, mm * PxPerMm, sticker.Height);
            for (var mm = 10f; mm < _heightMm - 0.1f; mm += 10)
                g.DrawLine(grid, 0, mm * PxPerMm, sticker.Width, mm * PxPerMm);
        }

        using (var lab = new Font("Segoe UI", 8f))
        {
            // The size label below the sticker is shown in centimetres with one decimal, e.g. 50 x
            // 80 mm reads 5.0 × 8.0 cm.
            var wCm = _widthMm / 10f;
            var hCm = _heightMm / 10f;
            var dim = $"{wCm:0.0} × {hCm:0.0} cm";
            g.DrawString(dim, lab, Brushes.DimGray, 0, sticker.Bottom + 4);
        }

        // Sticker resize handles are drawn before the elements, so an element covering a corner or
        // edge midpoint paints over the handle there.
        foreach (var (r, _, cur) in GetStickerHandles(sticker))
        {
            g.FillRectangle(Brushes.White, r);
            using var pen = new Pen(Color.ForestGreen, 1.2f);
            g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
        }

        // Sorting here makes later entries paint over earlier ones, so a higher zIndex ends up on
        // top.
        SortByZ();
        foreach (var el in _elements)
            PaintElement(g, el);

        // The selection outline and its handles are drawn last so they stay visible above every
        // element.
        var sel = SelectedElement;
        if (sel != null)
        {
            var r = ElementRectPx(sel);
            using var selPen = new Pen(Color.DodgerBlue, 1.5f) { DashStyle = DashStyle.Dash };
            g.DrawRectangle(selPen, r.X, r.Y, r.Width, r.Height);
            foreach (var (h, _, hc) in GetHandles(r))
            {
                g.FillRectangle(Brushes.White, h);
                g.DrawRectangle(Pens.DodgerBlue, h.X, h.Y, h.Width, h.Height);
            }
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Only the left button starts a gesture; focus is taken so keyboard handling follows.
        if (e.Button != MouseButtons.Left)
            return;
        Focus();
        var pt = ClientToCanvas(e.Location);
        var sel = SelectedElement;

        // Hit priority: handles of the selected element first, then sticker handles, then the
        // topmost element under the pointer; the first match ends the search.
        if (sel != null)
        {
            foreach (var (handle, mode, cur) in GetHandles(ElementRectPx(sel)))
            {
                if (!handle.Contains(pt))
                    continue;
                // Undo is deferred to the first mouse move of the gesture; capture keeps move and
                // up events arriving when the pointer leaves the panel.
                _dragUndoPushed = false;
                _mode = mode;
                _lastMouse = pt;
                _dragStartBounds = ElementBoundsMm(sel);
                Capture = true;
                return;
            }
        }

        foreach (var (handle, mode, cur) in GetStickerHandles(StickerRectPx()))
        {
            if (!handle.Contains(pt))
                continue;
            _dragUndoPushed = false;
            _mode = mode;
            _lastMouse = pt;
            // Sticker size at press is stored because ApplyStickerResize works from the starting
            // size plus the total drag offset.
            _dragStartStickerW = _widthMm;
            _dragStartStickerH = _heightMm;
            Capture = true;
            return;
        }

        SortByZ();
        JsonObject? hit = null;
        // Walking backwards over the sorted list tests the topmost element first, matching what is
        // visible where boxes overlap.
        for (var i = _elements.Count - 1; i >= 0; i--)
        {
            var r = ElementRectPx(_elements[i]);
            if (r.Contains(pt))
            {
                hit = _elements[i];
                break;
            }
        }

        var newId = hit == null ? null : StickerTemplateUiHelper.ReadStr(hit, "id");
        // Selection events fire only when the selected id actually changes; clicking empty sticker
        // area clears the selection.
        if (!string.Equals(_selectedId, newId, StringComparison.Ordinal))
        {
            _selectedId = newId;
            RaiseSelection();
            Invalidate();
        }

        // Pressing on any element, selected or newly hit, starts a move gesture at once.
        if (hit != null)
        {
            _dragUndoPushed = false;
            _mode = DragMode.Move;
            _lastMouse = pt;
            _dragStartBounds = ElementBoundsMm(hit);
            Capture = true;
        }
        else
        {
            _mode = DragMode.None;
            _dragUndoPushed = false;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var pt = ClientToCanvas(e.Location);
        var sel = SelectedElement;

        // Sticker resizing is checked first because it does not need a selected element.
        if (IsStickerResizeMode(_mode))
        {
            if (!_dragUndoPushed)
            {
                PushUndo();
                _dragUndoPushed = true;
            }
            // Offsets are measured from the press position, not the previous move, so the total
            // drag is applied to the starting size each time.
            var dx = (pt.X - _lastMouse.X) / PxPerMm;
            var dy = (pt.Y - _lastMouse.Y) / PxPerMm;
            ApplyStickerResize(_mode, dx, dy);
            // DocumentChanged fires on every mouse move during a drag, not only at release.
            NotifyDocument();
            ResizeCanvas();
            Invalidate();
            return;
        }

        // With no gesture in progress, mouse movement only updates the cursor to show what a press
        // would grab.
        if (_mode == DragMode.None || sel == null)
        {
            UpdateHoverCursor(pt);
            return;
        }

        if (!_dragUndoPushed)
        {
            PushUndo();
            _dragUndoPushed = true;
        }

        // Total pointer offset in millimetres since the press; e.g. a 16 px drag right gives dmx =
        // 2.
        var dmx = (pt.X - _lastMouse.X) / PxPerMm;
        var dmy = (pt.Y - _lastMouse.Y) / PxPerMm;
        var x = _dragStartBounds.X;
        var y = _dragStartBounds.Y;
        var w = _dragStartBounds.Width;
        var h = _dragStartBounds.Height;

        switch (_mode)
        {
            case DragMode.Move:
                x = Snap(_dragStartBounds.X + dmx);
                y = Snap(_dragStartBounds.Y + dmy);
                break;
            case DragMode.ResizeE:
                w = Math.Max(MinSizeMm, Snap(_dragStartBounds.Width + dmx));
                break;
            // West-side resizes keep the right edge fixed: with start x 10 and width 20, dragging
            // 16 px left gives w = 22 and x = 30 - 22 = 8.
            case DragMode.ResizeW:
                w = Math.Max(MinSizeMm, Snap(_dragStartBounds.Width - dmx));
                x = Snap(_dragStartBounds.Right - w);
                break;
            case DragMode.ResizeS:
                h = Math.Max(MinSizeMm, Snap(_dragStartBounds.Height + dmy));
                break;
            // North-side resizes likewise keep the bottom edge fixed by deriving y from the
            // original Bottom.
            case DragMode.ResizeN:
                h = Math.Max(MinSizeMm, Snap(_dragStartBounds.Height - dmy));
                y = Snap(_dragStartBounds.Bottom - h);
                break;
            case DragMode.ResizeSE:
                w = Math.Max(MinSizeMm, Snap(_dragStartBounds.Width + dmx));
                h = Math.Max(MinSizeMm, Snap(_dragStartBounds.Height + dmy));
                break;
            case DragMode.ResizeSW:
                w = Math.Max(MinSizeMm, Snap(_dragStartBounds.Width - dmx));
                x = Snap(_dragStartBounds.Right - w);
                h = Math.Max(MinSizeMm, Snap(_dragStartBounds.Height + dmy));
                break;
            case DragMode.ResizeNE:
                w = Math.Max(MinSizeMm, Snap(_dragStartBounds.Width + dmx));
                h = Math.Max(MinSizeMm, Snap(_dragStartBounds.Height - dmy));
                y = Snap(_dragStartBounds.Bottom - h);
                break;
            case DragMode.ResizeNW:
                w = Math.Max(MinSizeMm, Snap(_dragStartBounds.Width - dmx));
                x = Snap(_dragStartBounds.Right - w);
                h = Math.Max(MinSizeMm, Snap(_dragStartBounds.Height - dmy));
                y = Snap(_dragStartBounds.Bottom - h);
                break;
        }

        // The clamps keep the origin inside the sticker with room for a MinSizeMm box, then cap
        // the size so the element ends at or before the right and bottom edges.
        x = Math.Clamp(x, 0, Math.Max(0, _widthMm - MinSizeMm));
        y = Math.Clamp(y, 0, Math.Max(0, _heightMm - MinSizeMm));
        w = Math.Clamp(w, MinSizeMm, Math.Max(MinSizeMm, _widthMm - x));
        h = Math.Clamp(h, MinSizeMm, Math.Max(MinSizeMm, _heightMm - y));

        // Values are written straight into the selected element's JSON, rounded to two decimals.
        sel["xMm"] = Math.Round(x, 2);
        sel["yMm"] = Math.Round(y, 2);
        sel["wMm"] = Math.Round(w, 2);
        sel["hMm"] = Math.Round(h, 2);
        NotifyDocument();
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Any button release ends the gesture and releases capture; the next drag records its own
        // undo step.
        _mode = DragMode.None;
        _dragUndoPushed = false;
        Capture = false;
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        var el = SelectedElement;
        if (el == null)
            return;
        // Type names are compared in lower case; a missing type counts as text, as in
        // PaintElement.
        var type = StickerTemplateUiHelper.ReadStr(el, "type", "text").ToLowerInvariant();
        if (type == "text")
        {
            var cur = StickerTemplateUiHelper.ReadStr(el, "text");
            // Cancel returns null and leaves the element and undo history untouched; undo is
            // recorded only once a value is accepted.
            var next = PromptText("Edit text", "Text:", cur);
            if (next == null) return;
            PushUndo();
            el["text"] = next;
        }
        else if (type == "field")
        {
            var cur = StickerTemplateUiHelper.ReadStr(el, "fixedPrefix");
            var next = PromptText("Edit field prefix", "Fixed prefix (optional):", cur);
            if (next == null) return;
            PushUndo();
            el["fixedPrefix"] = next;
        }
        else if (type == "image")
        {
            // Image elements hand off to a listener instead of editing here, and this method
            // raises no document change for them.
            ImageBrowseRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        else
            return;
        NotifyDocument();
        RaiseSelection();
        Invalidate();
    }

    protected override void OnDragEnter(DragEventArgs drgevent)
    {
        base.OnDragEnter(drgevent);
        // Only text payloads are accepted here; the type name inside is checked on drop.
        if (drgevent.Data?.GetDataPresent(DataFormats.Text) == true)
            drgevent.Effect = DragDropEffects.Copy;
    }

    protected override void OnDragOver(DragEventArgs drgevent)
    {
        base.OnDragOver(drgevent);
        if (drgevent.Data?.GetDataPresent(DataFormats.Text) == true)
            drgevent.Effect = DragDropEffects.Copy;
    }

    protected override void OnDragDrop(DragEventArgs drgevent)
    {
        base.OnDragDrop(drgevent);
        if (drgevent.Data?.GetDataPresent(DataFormats.Text) != true)
            return;
        // The dropped text names the element type; it is trimmed and lower-cased, and anything
        // outside the listed types is ignored.
        var type = (drgevent.Data.GetData(DataFormats.Text) as string ?? "").Trim().ToLowerInvariant();
        var allowed = type is "text" or "line" or "field" or "vline" or "image" or "box" or "barcode" or "qr";
        if (!allowed)
            return;
        // Drop coordinates arrive in screen space, so they pass through client and then canvas
        // coordinates before division by PxPerMm; AddElementAt clamps the result inside the
        // sticker.
        var clientPt = PointToClient(new Point(drgevent.X, drgevent.Y));
        var canvas = ClientToCanvas(clientPt);
        var sticker = StickerRectPx();
        var mmX = (canvas.X - sticker.X) / PxPerMm;
        var mmY = (canvas.Y - sticker.Y) / PxPerMm;
        AddElementAt(type, mmX, mmY);
        Focus();
        // A dropped image element immediately asks a listener to choose its picture.
        if (type == "image")
            ImageBrowseRequested?.Invoke(this, EventArgs.Empty);
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Tab and the arrow keys, alone or with Shift, are claimed as input keys so they reach
        // OnKeyDown instead of moving focus between controls.
        if (keyData is Keys.Tab or (Keys.Tab | Keys.Shift))
            return true;
        if (keyData is Keys.Left or Keys.Right or Keys.Up or Keys.Down
            or (Keys.Left | Keys.Shift) or (Keys.Right | Keys.Shift)
            or (Keys.Up | Keys.Shift) or (Keys.Down | Keys.Shift))
            return true;
        return base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Tab selects the next element and Shift+Tab the previous one; suppressing the key press
        // stops further handling.
        if (e.KeyCode == Keys.Tab)
        {
            SelectNextElement(e.Shift);
            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }

        if (e.KeyCode is Keys.Left or Keys.Right or Keys.Up or Keys.Down)
        {
            // Arrow keys nudge by 0.5 mm, or 2 mm with Shift; the key is marked handled only when
            // an element was selected.
            var step = e.Shift ? 2f : 0.5f;
            if (NudgeSelected(e.KeyCode, step))
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }
    }

    /// <summary>
    /// Moves the selected element by stepMm in the arrow's direction, snapped to the grid and kept
    /// fully inside the sticker; returns false when nothing is selected.
    /// </summary>
    public bool NudgeSelected(Keys key, float stepMm)
    {
        var el = SelectedElement;
        if (el == null)
            return false;
        PushUndo();
        var x = (float)StickerTemplateUiHelper.ReadDouble(el, "xMm", 0);
        var y = (float)StickerTemplateUiHelper.ReadDouble(el, "yMm", 0);
        var w = (float)StickerTemplateUiHelper.ReadDouble(el, "wMm", 10);
        var h = (float)StickerTemplateUiHelper.ReadDouble(el, "hMm", 8);
        switch (key)
        {
            case Keys.Left: x -= stepMm; break;
            case Keys.Right: x += stepMm; break;
            case Keys.Up: y -= stepMm; break;
            case Keys.Down: y += stepMm; break;
        }

        // Clamping uses the element's own size, so a 20 mm wide element on a 50 mm sticker stops
        // at x = 30.
        x = Math.Clamp(Snap(x), 0, Math.Max(0, _widthMm - w));
        y = Math.Clamp(Snap(y), 0, Math.Max(0, _heightMm - h));
        el["xMm"] = Math.Round(x, 2);
        el["yMm"] = Math.Round(y, 2);
        NotifyDocument();
        Invalidate();
        return true;
    }

    protected override void Dispose(bool disposing)
    {
        // Disposing the control releases every cached image.
        if (disposing)
            ClearImageCache();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Paints the sticker's background and elements at canvas scale (<see cref="PxPerMm"/>), without
    /// the grid, handles or selection, for printing a template row.
    /// </summary>
    internal void PaintSticker(Graphics g)
    {
        // Unlike OnPaint, no scroll translation is applied, so the sticker is drawn at the origin
        // of whatever transform the caller set on g.
        using (var bg = new SolidBrush(ParseColor(_background, Color.White)))
            g.FillRectangle(bg, StickerRectPx());
        // Sorting gives the same stacking as the on-screen view.
        SortByZ();
        foreach (var el in _elements)
            PaintElement(g, el);
    }

    private void PaintElement(Graphics g, JsonObject el)
    {
        var type = StickerTemplateUiHelper.ReadStr(el, "type", "text").ToLowerInvariant();
        var r = ElementRectPx(el);
        if (r.Width < 1 || r.Height < 1)
            return;

        // Rotation is normalised to 0..359, so -90 becomes 270; the cast to int drops any fraction
        // first.
        var rotDeg = (int)StickerTemplateUiHelper.ReadDouble(el, "rotate", 0) % 360;
        if (rotDeg < 0) rotDeg += 360;
        // The graphics state is saved so the rotation, and settings changed by the painters, are
        // undone by Restore even if painting throws.
        var gs = g.Save();
        // Rotating about the box centre keeps the element centred where it was; the box used for
        // hit-testing and handles stays unrotated.
        if (rotDeg != 0)
        {
            var pivotX = r.X + r.Width / 2f;
            var pivotY = r.Y + r.Height / 2f;
            g.TranslateTransform(pivotX, pivotY);
            g.RotateTransform(rotDeg);
            g.TranslateTransform(-pivotX, -pivotY);
        }

        try
        {
            switch (type)
            {
                case "box":
                    PaintBox(g, el, r);
                    break;
                case "line":
                    PaintLine(g, el, r, false);
                    break;
                case "vline":
                    PaintLine(g, el, r, true);
                    break;
                case "image":
                    PaintImage(g, el, r);
                    break;
                case "barcode":
                    PaintBarcodePlaceholder(g, el, r);
                    break;
                case "qr":
                    PaintQrPlaceholder(g, el, r);
                    break;
                // Anything not matched, including text, field and unknown types, is painted as
                // text; only field shows a bracketed label.
                default:
                    PaintTextLike(g, el, r, type == "field");
                    break;
            }
        }
        finally
        {
            g.Restore(gs);
        }
    }

    private static void PaintBox(Graphics g, JsonObject el, RectangleF r)
    {
        var fill = StickerTemplateUiHelper.ReadStr(el, "fillColor");
        var border = ParseColor(StickerTemplateUiHelper.ReadStr(el, "borderColor", "#000000"), Color.Black);
        // Border width defaults to 1 and becomes width × PxPerMm × 0.35 pixels with a 1 px floor,
        // so 1 gives 2.8 px; 0 or less draws no border.
        var bw = (float)StickerTemplateUiHelper.ReadDouble(el, "borderWidth", 1);
        if (!string.IsNullOrWhiteSpace(fill))
        {
            // An unparseable fill colour becomes transparent, so nothing visible is drawn.
            using var b = new SolidBrush(ParseColor(fill, Color.Transparent));
            g.FillRectangle(b, r);
        }
        if (bw > 0)
        {
            using var p = new Pen(border, Math.Max(1, bw * PxPerMm * 0.35f));
            g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
        }
    }

    private static void PaintLine(Graphics g, JsonObject el, RectangleF r, bool vertical)
    {
        // Stroke colour prefers borderColor, then color, then black.
        var stroke = ParseColor(
            StickerTemplateUiHelper.ReadStr(el, "borderColor", StickerTemplateUiHelper.ReadStr(el, "color", "#000000")),
            Color.Black);
        var bw = (float)StickerTemplateUiHelper.ReadDouble(el, "borderWidth", 1);
        // Line thickness is width × PxPerMm × 0.4 with a 1 px floor, so a width of 1 draws 3.2 px.
        using var p = new Pen(stroke, Math.Max(1, bw * PxPerMm * 0.4f));
        if (vertical)
        {
            // The line runs through the middle of the element box, vertically for vline and
            // horizontally otherwise.
            var cx = r.X + r.Width / 2;
            g.DrawLine(p, cx, r.Y, cx, r.Bottom);
        }
        else
        {
            var cy = r.Y + r.Height / 2;
            g.DrawLine(p, r.X, cy, r.Right, cy);
        }
    }

    private void PaintImage(Graphics g, JsonObject el, RectangleF r)
    {
        // The decoded image is stretched to fill the box without keeping its aspect ratio.
        var uri = StickerTemplateUiHelper.ReadStr(el, "imageData");
        var bmp = GetCachedImage(uri);
        if (bmp != null)
        {
            g.DrawImage(bmp, r);
            return;
        }

        // When there is no image data or it does not decode, a grey labelled placeholder is drawn
        // instead.
        using var fill = new SolidBrush(Color.FromArgb(240, 240, 240));
        g.FillRectangle(fill, r);
        g.DrawRectangle(Pens.Gray, r.X, r.Y, r.Width, r.Height);
        DrawCenteredLabel(g, r, "Image", Color.Gray, 8);
    }

    /// <summary>
    /// Draws a pixel bitmap with nearest-neighbor filtering so barcode/QR
    /// modules remain crisp when stretched to the element size.
    /// </summary>
    private static void DrawBitmapCrisp(Graphics g, Image bmp, RectangleF r)
    {
        // Saving and restoring the state keeps these settings from affecting later drawing through
        // the same Graphics.
        var gs = g.Save();
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.SmoothingMode = SmoothingMode.None;
        g.DrawImage(bmp, r);
        g.Restore(gs);
    }

    private static void PaintBarcodePlaceholder(Graphics g, JsonObject el, RectangleF r)
    {
        // The preview encodes the element's own text when there is some, else a sample number.
        var sample = ResolveSymbolText(el, "1234567890123");
        try
        {
            // The bitmap is built at the box's pixel size, at least 8 px per side, so modules map
            // roughly one to one onto the screen.
            var pxW = Math.Max(8, (int)Math.Ceiling(r.Width));
            var pxH = Math.Max(8, (int)Math.Ceiling(r.Height));
            using var bmp = BuildCode128Bitmap(sample, pxW, pxH);
            DrawBitmapCrisp(g, bmp, r);
            return;
        }
        catch
        {
            // fall back to decorative bars if render fails
        }

        // Fallback when encoding throws, e.g. for text Code 128 cannot represent: a white box with
        // pseudo-random bars.
        using var white = new SolidBrush(Color.White);
        g.FillRectangle(white, r);
        g.DrawRectangle(Pens.DimGray, r.X, r.Y, r.Width, r.Height);
        var barCount = Math.Max(8, (int)(r.Width / 4));
        var x = r.X + 2;
        // Seeding from the id hash keeps the bar pattern the same across repaints of one element
        // within a process; string hash codes are not stable across runs on .NET.
        var rnd = new Random(StickerTemplateUiHelper.ReadStr(el, "id").GetHashCode());
        for (var i = 0; i < barCount && x < r.Right - 2; i++)
        {
            // Bars are 1 to 3 px wide with 1 or 2 px gaps, drawn until barCount is reached or the
            // right margin is hit.
            var bw = 1 + rnd.Next(0, 3);
            g.FillRectangle(Brushes.Black, x, r.Y + 3, bw, r.Height - 6);
            x += bw + 1 + rnd.Next(0, 2);
        }
    }

    private static void PaintQrPlaceholder(Graphics g, JsonObject el, RectangleF r)
    {
        var sample = ResolveSymbolText(el, "SAMPLE");
        try
        {
            // QR codes are square, so the size is the shorter side of the box, at least 16 px, and
            // DrawBitmapCrisp then stretches the result to the full box.
            var size = Math.Max(16, (int)Math.Ceiling(Math.Min(r.Width, r.Height)));
            using var bmp = BuildQrBitmap(sample, size);
            DrawBitmapCrisp(g, bmp, r);
            return;
        }
        catch
        {
            // fall back to a labelled box if render fails
        }

        using var white = new SolidBrush(Color.White);
        g.FillRectangle(white, r);
        g.DrawRectangle(Pens.DimGray, r.X, r.Y, r.Width, r.Height);
        DrawCenteredLabel(g, r, "QR", Color.Gray, 8);
    }

    /// <summary>
    /// Resolves the symbol text used for the barcode/QR preview; falls back to a
    /// sample when the text is empty or is a bracketed field placeholder.
    /// </summary>
    private static string ResolveSymbolText(JsonObject el, string fallback)
    {
        // Examples: no prefix with text [Price] resolves to the fallback; prefix SKU- with text 12
        // yields SKU-12; blank prefix and text give the fallback whether or not a field key is
        // set.
        var fieldKey = StickerTemplateUiHelper.ReadStr(el, "fieldKey");
        var text = StickerTemplateUiHelper.ReadStr(el, "text");
        var prefix = StickerTemplateUiHelper.ReadStr(el, "fixedPrefix");
        var resolved = prefix + text;
        if (string.IsNullOrWhiteSpace(resolved) && !string.IsNullOrWhiteSpace(fieldKey))
            resolved = fallback;
        if (string.IsNullOrWhiteSpace(resolved))
            resolved = fallback;
        if (resolved.StartsWith('[') && resolved.EndsWith(']'))
            resolved = fallback;
        // Trimming happens after the checks, so text with surrounding spaces is encoded without
        // them.
        return resolved.Trim();
    }

    /// <summary>
    /// Encodes with ZXing at a generous size and then scales to the requested pixels with
    /// nearest-neighbour sampling so bar edges stay sharp; the caller owns and must dispose the
    /// returned bitmap.
    /// </summary>
    internal static Bitmap BuildCode128Bitmap(string data, int widthPx, int heightPx)
    {
        // Width is at least 120 px and twice the target, e.g. a 40 mm element (320 px) is encoded
        // 640 px wide; PureBarcode omits the human-readable text and Margin sets the quiet zone.
        var writer = new BarcodeWriterPixelData
        {
            Format = BarcodeFormat.CODE_128,
            Options = new ZXing.Common.EncodingOptions
            {
                Width = Math.Max(120, widthPx * 2),
                Height = Math.Max(40, heightPx),
                Margin = 2,
                PureBarcode = true
            }
        };

        // Blank data is replaced with 0 so the writer always has something to encode.
        var px = writer.Write(string.IsNullOrWhiteSpace(data) ? "0" : data);
        using var raw = PixelDataToBitmap(px);
        // The output is cleared to white first so any area the scaled code does not cover stays
        // white.
        var output = new Bitmap(widthPx, heightPx, PixelFormat.Format32bppRgb);
        using var graphics = Graphics.FromImage(output);
        graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
        graphics.PixelOffsetMode = PixelOffsetMode.Half;
        graphics.Clear(Color.White);
        graphics.DrawImage(raw, 0, 0, widthPx, heightPx);
        return output;
    }

    /// <summary>
    /// Same pipeline as BuildCode128Bitmap, but square, encoded directly at the requested size with
    /// a one-module quiet zone; blank data encodes SAMPLE.
    /// </summary>
    internal static Bitmap BuildQrBitmap(string data, int sizePx)
    {
        var writer = new BarcodeWriterPixelData
        {
            Format = BarcodeFormat.QR_CODE,
            Options = new ZXing.Common.EncodingOptions
            {
                Width = sizePx,
                Height = sizePx,
                Margin = 1,
                PureBarcode = true
            }
        };

        var px = writer.Write(string.IsNullOrWhiteSpace(data) ? "SAMPLE" : data);
        using var raw = PixelDataToBitmap(px);
        var output = new Bitmap(sizePx, sizePx, PixelFormat.Format32bppRgb);
        using var graphics = Graphics.FromImage(output);
        graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
        graphics.PixelOffsetMode = PixelOffsetMode.Half;
        graphics.Clear(Color.White);
        graphics.DrawImage(raw, 0, 0, sizePx, sizePx);
        return output;
    }

    private static Bitmap PixelDataToBitmap(ZXing.Rendering.PixelData pixelData)
    {
        // Copies the writer's raw 32-bit pixel buffer into a bitmap of the same size; one block
        // copy works because 32-bit rows need no padding, so the buffer length is width × height ×
        // 4 and matches the locked stride.
        var bmp = new Bitmap(pixelData.Width, pixelData.Height, PixelFormat.Format32bppRgb);
        var data = bmp.LockBits(
            new Rectangle(0, 0, pixelData.Width, pixelData.Height),
            ImageLockMode.WriteOnly,
            PixelFormat.Format32bppRgb);
        try
        {
            Marshal.Copy(pixelData.Pixels, 0, data.Scan0, pixelData.Pixels.Length);
        }
        finally
        {
            // UnlockBits sits in finally so the bitmap is unlocked even if the copy throws.
            bmp.UnlockBits(data);
        }

        return bmp;
    }

    private static void PaintTextLike(Graphics g, JsonObject el, RectangleF r, bool isField)
    {
        var fill = StickerTemplateUiHelper.ReadStr(el, "fillColor");
        if (!string.IsNullOrWhiteSpace(fill))
        {
            using var b = new SolidBrush(ParseColor(fill, Color.Transparent));
            g.FillRectangle(b, r);
        }

        // Text borders default to 0, meaning none, unlike boxes, and use the same 0.35 pixel
        // factor.
        var borderW = (float)StickerTemplateUiHelper.ReadDouble(el, "borderWidth", 0);
        if (borderW > 0)
        {
            using var p = new Pen(
                ParseColor(StickerTemplateUiHelper.ReadStr(el, "borderColor", "#000000"), Color.Black),
                Math.Max(1, borderW * PxPerMm * 0.35f));
            g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
        }

        var prefix = StickerTemplateUiHelper.ReadStr(el, "fixedPrefix");
        string display;
        // A field shows its key's label in brackets after the prefix rather than a value; plain
        // text shows prefix plus text, or (text) when both are blank.
        if (isField)
        {
            var key = StickerTemplateUiHelper.ReadStr(el, "fieldKey");
            var label = StickerTemplateUiHelper.ProductFieldLabel(key);
            display = prefix + "[" + label + "]";
        }
        else
        {
            display = prefix + StickerTemplateUiHelper.ReadStr(el, "text");
            if (string.IsNullOrWhiteSpace(display))
                display = "(text)";
        }

        var family = StickerTemplateUiHelper.ReadStr(el, "fontName", "Arial");
        // Size is in points with a 5 pt floor; because the font uses GraphicsUnit.Point, its pixel
        // height depends on the target Graphics resolution.
        var size = (float)StickerTemplateUiHelper.ReadDouble(el, "fontSizePt", 9);
        var style = FontStyle.Regular;
        if (StickerTemplateUiHelper.ReadBool(el, "bold")) style |= FontStyle.Bold;
        if (StickerTemplateUiHelper.ReadBool(el, "italic")) style |= FontStyle.Italic;
        if (StickerTemplateUiHelper.ReadBool(el, "underline")) style |= FontStyle.Underline;
        if (StickerTemplateUiHelper.ReadBool(el, "strikethrough")) style |= FontStyle.Strikeout;

        var color = ParseColor(StickerTemplateUiHelper.ReadStr(el, "color", "#000000"), Color.Black);
        // Alignment defaults to center and unrecognised values also centre; text is vertically
        // centred, kept on one line, and cut with an ellipsis when too long.
        var align = StickerTemplateUiHelper.ReadStr(el, "align", "center").ToLowerInvariant();

        using var sf = new StringFormat
        {
            Alignment = align switch
            {
                "left" => StringAlignment.Near,
                "right" => StringAlignment.Far,
                _ => StringAlignment.Center
            },
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap
        };

        // If creating the requested font or drawing with it throws, for instance when the family
        // lacks the chosen style, the text is drawn again in Arial.
        try
        {
            using var font = new Font(family, Math.Max(5, size), style, GraphicsUnit.Point);
            using var brush = new SolidBrush(color);
            g.DrawString(display, font, brush, r, sf);
        }
        catch
        {
            using var fallback = new Font("Arial", Math.Max(5, size), style, GraphicsUnit.Point);
            using var brush = new SolidBrush(color);
            g.DrawString(display, fallback, brush, r, sf);
        }
    }

    /// <summary>
    /// Draws a short grey label centred in r for the image and QR placeholders.
    /// </summary>
    private static void DrawCenteredLabel(Graphics g, RectangleF r, string text, Color color, float pt)
    {
        using var font = new Font("Segoe UI", pt, FontStyle.Regular, GraphicsUnit.Point);
        using var brush = new SolidBrush(color);
        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(text, font, brush, r, sf);
    }

    /// <summary>
    /// The sticker always sits at the canvas origin; its pixel size is the millimetre size times
    /// PxPerMm.
    /// </summary>
    private RectangleF StickerRectPx() => new(0, 0, _widthMm * PxPerMm, _heightMm * PxPerMm);

    private RectangleF ElementRectPx(JsonObject el)
    {
        var x = (float)StickerTemplateUiHelper.ReadDouble(el, "xMm", 0) * PxPerMm;
        var y = (float)StickerTemplateUiHelper.ReadDouble(el, "yMm", 0) * PxPerMm;
        var w = (float)StickerTemplateUiHelper.ReadDouble(el, "wMm", 10) * PxPerMm;
        var h = (float)StickerTemplateUiHelper.ReadDouble(el, "hMm", 8) * PxPerMm;
        // Missing geometry defaults to 10 x 8 mm at the origin, and the box is at least 2 px each
        // way so even tiny elements can be seen and hit.
        return new RectangleF(x, y, Math.Max(2, w), Math.Max(2, h));
    }

    /// <summary>
    /// Same defaults as ElementRectPx but in millimetres and without the 2 px minimum; drag
    /// gestures start from these values.
    /// </summary>
    private static RectangleF ElementBoundsMm(JsonObject el) => new(
        (float)StickerTemplateUiHelper.ReadDouble(el, "xMm", 0),
        (float)StickerTemplateUiHelper.ReadDouble(el, "yMm", 0),
        (float)StickerTemplateUiHelper.ReadDouble(el, "wMm", 10),
        (float)StickerTemplateUiHelper.ReadDouble(el, "hMm", 8));

    /// <summary>
    /// Inverts the scroll transform of OnPaint; AutoScrollPosition is negative when scrolled, so a
    /// click at client x 10 with the view scrolled 100 px maps to canvas x 110.
    /// </summary>
    private Point ClientToCanvas(Point client) => new(
        client.X - AutoScrollPosition.X,
        client.Y - AutoScrollPosition.Y);

    private void ResizeCanvas()
    {
        // The scroll extent adds 24 px across and 48 px down around the sticker, leaving room for
        // handles overhanging the edges and the size label painted below; a 50 x 80 mm sticker
        // needs 424 x 688 px.
        var w = (int)Math.Ceiling(_widthMm * PxPerMm) + 24;
        var h = (int)Math.Ceiling(_heightMm * PxPerMm) + 48;
        AutoScrollMinSize = new Size(w, h);
    }

    /// <summary>
    /// List.Sort is not stable, so elements sharing a zIndex may swap order between sorts; ReindexZ
    /// and BuildBody give every element a distinct value.
    /// </summary>
    private void SortByZ() =>
        _elements.Sort((a, b) => ((int)StickerTemplateUiHelper.ReadDouble(a, "zIndex"))
            .CompareTo((int)StickerTemplateUiHelper.ReadDouble(b, "zIndex")));

    private void ReindexZ()
    {
        // Renumbers zIndex to match list position, 0 for the bottom element.
        for (var i = 0; i < _elements.Count; i++)
            _elements[i]["zIndex"] = i;
    }

    /// <summary>
    /// Mirrors the hit priority of OnMouseDown so the cursor shows what a press at pt would grab.
    /// </summary>
    private void UpdateHoverCursor(Point pt)
    {
        var sel = SelectedElement;
        if (sel != null)
        {
            foreach (var (h, mode, cur) in GetHandles(ElementRectPx(sel)))
            {
                if (h.Contains(pt))
                {
                    Cursor = cur;
                    return;
                }
            }

            if (ElementRectPx(sel).Contains(pt))
            {
                Cursor = Cursors.SizeAll;
                return;
            }
        }

        foreach (var (h, mode, cur) in GetStickerHandles(StickerRectPx()))
        {
            if (h.Contains(pt))
            {
                Cursor = cur;
                return;
            }
        }

        SortByZ();
        for (var i = _elements.Count - 1; i >= 0; i--)
        {
            if (ElementRectPx(_elements[i]).Contains(pt))
            {
                Cursor = Cursors.SizeAll;
                return;
            }
        }

        Cursor = Cursors.Default;
    }

    private static IEnumerable<(RectangleF handle, DragMode mode, Cursor cursor)> GetStickerHandles(RectangleF r)
    {
        // Sticker handles are 9 px squares, slightly larger than element handles, centred on the
        // four corners and four edge midpoints; callers take the first handle containing the
        // point.
        var s = 9f;
        var hs = s / 2f;
        yield return (new RectangleF(r.Left - hs, r.Top - hs, s, s), DragMode.StickerResizeNW, Cursors.SizeNWSE);
        yield return (new RectangleF(r.Right - hs, r.Top - hs, s, s), DragMode.StickerResizeNE, Cursors.SizeNESW);
        yield return (new RectangleF(r.Left - hs, r.Bottom - hs, s, s), DragMode.StickerResizeSW, Cursors.SizeNESW);
        yield return (new RectangleF(r.Right - hs, r.Bottom - hs, s, s), DragMode.StickerResizeSE, Cursors.SizeNWSE);
        yield return (new RectangleF(r.Left + r.Width / 2 - hs, r.Top - hs, s, s), DragMode.StickerResizeN, Cursors.SizeNS);
        yield return (new RectangleF(r.Left + r.Width / 2 - hs, r.Bottom - hs, s, s), DragMode.StickerResizeS, Cursors.SizeNS);
        yield return (new RectangleF(r.Left - hs, r.Top + r.Height / 2 - hs, s, s), DragMode.StickerResizeW, Cursors.SizeWE);
        yield return (new RectangleF(r.Right - hs, r.Top + r.Height / 2 - hs, s, s), DragMode.StickerResizeE, Cursors.SizeWE);
    }

    private static bool IsStickerResizeMode(DragMode mode) =>
        mode is DragMode.StickerResizeN or DragMode.StickerResizeS or DragMode.StickerResizeE or DragMode.StickerResizeW
            or DragMode.StickerResizeNE or DragMode.StickerResizeNW or DragMode.StickerResizeSE or DragMode.StickerResizeSW;

    /// <summary>
    /// Every sticker handle resizes from the fixed top-left origin: east, south and their corners
    /// grow with the drag, while west and north grow as the pointer moves left or up, e.g. dragging
    /// the W handle 80 px left adds 10 mm of width.
    /// </summary>
    private void ApplyStickerResize(DragMode mode, float dxMm, float dyMm)
    {
        var w = _dragStartStickerW;
        var h = _dragStartStickerH;
        switch (mode)
        {
            case DragMode.StickerResizeE:
                w = Snap(_dragStartStickerW + dxMm);
                break;
            case DragMode.StickerResizeW:
                w = Snap(_dragStartStickerW - dxMm);
                break;
            case DragMode.StickerResizeS:
                h = Snap(_dragStartStickerH + dyMm);
                break;
            case DragMode.StickerResizeN:
                h = Snap(_dragStartStickerH - dyMm);
                break;
            case DragMode.StickerResizeSE:
                w = Snap(_dragStartStickerW + dxMm);
                h = Snap(_dragStartStickerH + dyMm);
                break;
            case DragMode.StickerResizeSW:
                w = Snap(_dragStartStickerW - dxMm);
                h = Snap(_dragStartStickerH + dyMm);
                break;
            case DragMode.StickerResizeNE:
                w = Snap(_dragStartStickerW + dxMm);
                h = Snap(_dragStartStickerH - dyMm);
                break;
            case DragMode.StickerResizeNW:
                w = Snap(_dragStartStickerW - dxMm);
                h = Snap(_dragStartStickerH - dyMm);
                break;
        }

        // Drag resizing is bounded to 10 to 200 mm wide and 10 to 300 mm high, after which
        // elements are pulled back inside.
        _widthMm = Math.Clamp(w, 10f, 200f);
        _heightMm = Math.Clamp(h, 10f, 300f);
        ClampElementsInsideSticker();
    }

    /// <summary>
    /// Shrinks any element larger than the sticker down to the sticker size, then moves it to lie
    /// fully inside; e.g. a 30 mm wide element at x 25 on a sticker shrunk to 40 mm moves to x 10.
    /// </summary>
    private void ClampElementsInsideSticker()
    {
        foreach (var el in _elements)
        {
            var x = (float)StickerTemplateUiHelper.ReadDouble(el, "xMm", 0);
            var y = (float)StickerTemplateUiHelper.ReadDouble(el, "yMm", 0);
            var w = (float)StickerTemplateUiHelper.ReadDouble(el, "wMm", 10);
            var h = (float)StickerTemplateUiHelper.ReadDouble(el, "hMm", 8);
            w = Math.Min(w, _widthMm);
            h = Math.Min(h, _heightMm);
            x = Math.Clamp(x, 0, Math.Max(0, _widthMm - w));
            y = Math.Clamp(y, 0, Math.Max(0, _heightMm - h));
            el["xMm"] = Math.Round(x, 2);
            el["yMm"] = Math.Round(y, 2);
            el["wMm"] = Math.Round(w, 2);
            el["hMm"] = Math.Round(h, 2);
        }
    }

    /// <summary>
    /// Handles for the selected element, HandleSize px squares in the same order as the sticker
    /// handles: corners first, then edge midpoints.
    /// </summary>
    private static IEnumerable<(RectangleF handle, DragMode mode, Cursor cursor)> GetHandles(RectangleF r)
    {
        var hs = HandleSize;
        yield return (new RectangleF(r.Left - hs / 2, r.Top - hs / 2, hs, hs), DragMode.ResizeNW, Cursors.SizeNWSE);
        yield return (new RectangleF(r.Right - hs / 2, r.Top - hs / 2, hs, hs), DragMode.ResizeNE, Cursors.SizeNESW);
        yield return (new RectangleF(r.Left - hs / 2, r.Bottom - hs / 2, hs, hs), DragMode.ResizeSW, Cursors.SizeNESW);
        yield return (new RectangleF(r.Right - hs / 2, r.Bottom - hs / 2, hs, hs), DragMode.ResizeSE, Cursors.SizeNWSE);
        yield return (new RectangleF(r.Left + r.Width / 2 - hs / 2, r.Top - hs / 2, hs, hs), DragMode.ResizeN, Cursors.SizeNS);
        yield return (new RectangleF(r.Left + r.Width / 2 - hs / 2, r.Bottom - hs / 2, hs, hs), DragMode.ResizeS, Cursors.SizeNS);
        yield return (new RectangleF(r.Left - hs / 2, r.Top + r.Height / 2 - hs / 2, hs, hs), DragMode.ResizeW, Cursors.SizeWE);
        yield return (new RectangleF(r.Right - hs / 2, r.Top + r.Height / 2 - hs / 2, hs, hs), DragMode.ResizeE, Cursors.SizeWE);
    }

    /// <summary>
    /// Rounds to the nearest SnapMm step, so 3.26 becomes 3.5; Math.Round rounds halves to even, so
    /// 3.25 (6.5 steps) becomes 3.0.
    /// </summary>
    private static float Snap(float mm) => (float)(Math.Round(mm / SnapMm) * SnapMm);

    private static Color ParseColor(string? hex, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(hex))
            return fallback;
        hex = hex.Trim();
        // The common #RRGGBB form is parsed directly, e.g. #FF8000 gives 255, 128, 0; other forms
        // such as colour names go to ColorTranslator, and blank input or anything it rejects
        // yields the fallback.
        if (hex.StartsWith('#') && hex.Length == 7 &&
            int.TryParse(hex.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var r) &&
            int.TryParse(hex.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var g) &&
            int.TryParse(hex.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
            return Color.FromArgb(r, g, b);
        try { return ColorTranslator.FromHtml(hex); } catch { return fallback; }
    }

    private Image? GetCachedImage(string? dataUrl)
    {
        if (string.IsNullOrWhiteSpace(dataUrl))
            return null;
        // A cache hit returns the shared instance, which the cache still owns.
        if (_imageCache.TryGetValue(dataUrl, out var cached))
            return cached;
        try
        {
            var base64 = dataUrl;
            // Anything up to the first comma, such as a data URL header, is dropped; a string
            // without a comma is treated as bare base64.
            var comma = dataUrl.IndexOf(',');
            if (comma >= 0)
                base64 = dataUrl[(comma + 1)..];
            var bytes = Convert.FromBase64String(base64);
            var ms = new MemoryStream(bytes);
            // The stream is left open for the life of the image, because GDI+ needs the stream
            // to stay open for the life of an Image made from it.
            var img = Image.FromStream(ms);
            _imageCache[dataUrl] = img;
            return img;
        }
        catch
        {
            // Decode failures are not cached, so the same data is tried again on the next paint.
            return null;
        }
    }

    private void ClearImageCache()
    {
        // Runs when the element set is replaced and on dispose; images are decoded again on demand
        // at the next paint.
        foreach (var img in _imageCache.Values)
            img.Dispose();
        _imageCache.Clear();
    }

    private void NotifyDocument()
    {
        // DocumentChanged is withheld while a rebuild has _suppressNotify set.
        if (_suppressNotify) return;
        DocumentChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseSelection() => SelectionChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Shows a small modal dialog holding the current value; returns the edited text on OK or
    /// Enter, and null on Cancel, Escape or closing the window.
    /// </summary>
    private static string? PromptText(string title, string prompt, string value)
    {
        using var form = new Form
        {
            Text = title,
            Width = 420,
            Height = 160,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var lbl = new Label { Text = prompt, Left = 12, Top = 12, AutoSize = true };
        var tb = new TextBox { Left = 12, Top = 36, Width = 380, Text = value ?? "" };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 220, Top = 78, Width = 80 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 310, Top = 78, Width = 80 };
        form.Controls.AddRange(new Control[] { lbl, tb, ok, cancel });
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        // The text is read after the dialog closes but before the using statement disposes the
        // form.
        return form.ShowDialog() == DialogResult.OK ? tb.Text : null;
    }

    /// <summary>
    /// Gesture kinds: element move, element resize by handle, and sticker resize by handle;
    /// OnMouseMove dispatches on this value.
    /// </summary>
    private enum DragMode
    {
        None,
        Move,
        ResizeN,
        ResizeS,
        ResizeE,
        ResizeW,
        ResizeNE,
        ResizeNW,
        ResizeSE,
        ResizeSW,
        // Sticker (page) resize
        StickerResizeN,
        StickerResizeS,
        StickerResizeE,
        StickerResizeW,
        StickerResizeNE,
        StickerResizeNW,
        StickerResizeSE,
        StickerResizeSW
    }
}
