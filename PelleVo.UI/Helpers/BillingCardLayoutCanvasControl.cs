/*
 * Edits a card layout as a list of JSON element objects whose bounds (xPct, yPct, wPct, hPct) are
 * percentages of a card whose size and style are kept in dp fields. LoadBody fills the list and
 * card fields from a body object, and BuildBody writes them back. Mouse, keyboard and drag-drop
 * handlers change elements or the card size, raise DocumentChanged and repaint. Each editing path
 * calls PushUndo before it changes anything, which stores a BuildBody JSON snapshot on a bounded
 * stack that Undo pops and restores. The shared _suppressNotify flag blocks snapshots and
 * DocumentChanged during bulk updates, and selection is held by the element's "id" string rather
 * than by reference.
 */
namespace PelleVo.UI.Helpers
{
    using System.Drawing.Drawing2D;
    using System.Text.Json.Nodes;

    /// <summary>Visual canvas: drag elements, resize card and elements.</summary>
    public sealed class BillingCardLayoutCanvasControl : Panel
    {
        /// <summary>
        /// Side length in pixels of the eight element resize handles; GetCardHandles adds 2, so
        /// card handles are 9 px squares.
        /// </summary>
        private const float HandleSize = 7f;
        // Snap to 0.5 % steps for detailed layout control
        private const float SnapPct = 0.5f;
        // Minimum element size in percent
        private const float MinPct = 2f;
        // Fixed card width → consistent preview on PC and phone
        public const float DesignCardWidthPx = 180f;
        /// <summary>
        /// After SortByZ, list order is paint order, so the last element is drawn on top and is the
        /// first one tried by mouse hit testing.
        /// </summary>
        private readonly List<JsonObject> _elements = [];
        /// <summary>
        /// Matched by ordinal comparison against each element's "id", so the selection survives
        /// Undo, which rebuilds the list from fresh clones.
        /// </summary>
        private string? _selectedId;
        /// <summary>
        /// Drag state set on mouse-down. _lastMouse is the press point in canvas coordinates and is
        /// not updated while moving, so every move applies the total offset from the press to the
        /// start bounds or start card size.
        /// </summary>
        private DragMode _mode = DragMode.None;
        private Point _lastMouse;
        private RectangleF _dragStartBoundsPct;
        private SizeF _dragStartCardDp;
        private string _background = "#FFFFFF";
        private string _borderColor = "#E0E4EA";
        private float _cardWidthDp = 180f;
        private float _cardMinHeightDp = 168f;
        private float _cardPaddingDp = 8f;
        private float _cardRadiusDp = 12f;
        /// <summary>
        /// While true, the property setters skip PushUndo and NotifyDocument, and PushUndo itself
        /// returns without taking a snapshot.
        /// </summary>
        private bool _suppressNotify;
        /// <summary>
        /// Serialized BuildBody JSON strings, newest on top, capped at MaxUndo entries.
        /// </summary>
        private readonly Stack<string> _undoStack = new();
        /// <summary>
        /// Ensures one snapshot per drag, taken on the first mouse move rather than on press, so a
        /// click that does not move pushes nothing.
        /// </summary>
        private bool _dragUndoPushed;
        private const int MaxUndo = 40;

        public event EventHandler? SelectionChanged;
        public event EventHandler? DocumentChanged;
        public event EventHandler? UndoStateChanged;

        /// <summary>
        /// Bound to the undo stack; UndoStateChanged is raised whenever it may have changed.
        /// </summary>
        public bool CanUndo => _undoStack.Count > 0;

        public BillingCardLayoutCanvasControl()
        {
            // Double buffering avoids flicker from the Invalidate calls made on every mouse move
            // during a drag.
            DoubleBuffered = true;
            BackColor = Color.FromArgb(230, 230, 230);
            // Scrolling is driven by AutoScrollMinSize, which ResizeCanvas sets from the card
            // size.
            AutoScroll = true;
            BorderStyle = BorderStyle.FixedSingle;
            TabStop = true;
            // Needed for OnDragDrop, which accepts element type names dropped as text.
            AllowDrop = true;
            ResizeCanvas();
        }

        /// <summary>
        /// A linear search by id; yields null when nothing is selected or when no element carries
        /// that id any more.
        /// </summary>
        public JsonObject? SelectedElement =>
            string.IsNullOrEmpty(_selectedId)
                ? null
                : _elements.FirstOrDefault(e =>
                    string.Equals(BillingCardLayoutUiHelper.ReadStr(e, "id", ""), _selectedId, StringComparison.Ordinal));

        /// <summary>
        /// Height is floored at 48. Changes under 0.001 are ignored, so setting the same value does
        /// not add an undo step or raise DocumentChanged.
        /// </summary>
        public float CardMinHeightDp
        {
            get => _cardMinHeightDp;
            set
            {
                float v = Math.Max(48f, value);
                if (Math.Abs(v - _cardMinHeightDp) < 0.001f) return;
                if (!_suppressNotify) PushUndo();
                _cardMinHeightDp = v; ResizeCanvas(); if (!_suppressNotify) NotifyDocument(); Invalidate();
            }
        }

        /// <summary>
        /// Clamped to 80..400 before comparing, so setting 500 stores 400, and setting 500 again is
        /// a no-op.
        /// </summary>
        public float CardWidthDp
        {
            get => _cardWidthDp;
            set
            {
                float v = Math.Clamp(value, 80f, 400f);
                if (Math.Abs(v - _cardWidthDp) < 0.001f) return;
                if (!_suppressNotify) PushUndo();
                _cardWidthDp = v; ResizeCanvas(); if (!_suppressNotify) NotifyDocument(); Invalidate();
            }
        }

        /// <summary>
        /// Clamped to 0..24. It does not change the canvas size, so no ResizeCanvas call; the value
        /// is written out by BuildBody.
        /// </summary>
        public float CardPaddingDp
        {
            get => _cardPaddingDp;
            set
            {
                float v = Math.Clamp(value, 0f, 24f);
                if (Math.Abs(v - _cardPaddingDp) < 0.001f) return;
                if (!_suppressNotify) PushUndo();
                _cardPaddingDp = v; if (!_suppressNotify) NotifyDocument(); Invalidate();
            }
        }

        /// <summary>
        /// Clamped to 0..32 and written out by BuildBody; like padding, it needs no canvas resize.
        /// </summary>
        public float CardRadiusDp
        {
            get => _cardRadiusDp;
            set
            {
                float v = Math.Clamp(value, 0f, 32f);
                if (Math.Abs(v - _cardRadiusDp) < 0.001f) return;
                if (!_suppressNotify) PushUndo();
                _cardRadiusDp = v; if (!_suppressNotify) NotifyDocument(); Invalidate();
            }
        }

        /// <summary>
        /// Blank input falls back to white and values are trimmed. Comparison ignores case, so
        /// switching "#ffffff" to "#FFFFFF" is not a change. Invalid text is stored as is, and
        /// painting falls back through ParseColor.
        /// </summary>
        public string BackgroundHex
        {
            get => _background;
            set
            {
                string v = string.IsNullOrWhiteSpace(value) ? "#FFFFFF" : value.Trim();
                if (string.Equals(v, _background, StringComparison.OrdinalIgnoreCase)) return;
                if (!_suppressNotify) PushUndo();
                _background = v; if (!_suppressNotify) NotifyDocument(); Invalidate();
            }
        }

        /// <summary>
        /// Same rules as BackgroundHex, with its own default border colour.
        /// </summary>
        public string BorderColorHex
        {
            get => _borderColor;
            set
            {
                string v = string.IsNullOrWhiteSpace(value) ? "#E0E4EA" : value.Trim();
                if (string.Equals(v, _borderColor, StringComparison.OrdinalIgnoreCase)) return;
                if (!_suppressNotify) PushUndo();
                _borderColor = v; if (!_suppressNotify) NotifyDocument(); Invalidate();
            }
        }

        /// <summary>
        /// Replaces the whole document: clears elements, selection and undo history, then reads
        /// card values straight into the fields. This bypasses the setters' clamps, so stored
        /// values are kept as given. Raises SelectionChanged but not DocumentChanged.
        /// </summary>
        public void LoadBody(JsonObject? body)
        {
            // The finally block resets the flag to false, not to its earlier value, so calling
            // this from inside RunWithoutUndo ends the suppression early.
            _suppressNotify = true;
            try
            {
                _elements.Clear();
                _selectedId = null;
                _undoStack.Clear();
                UndoStateChanged?.Invoke(this, EventArgs.Empty);
                _cardMinHeightDp = (float)BillingCardLayoutUiHelper.ReadDouble(body, "cardMinHeightDp", 168);
                _cardWidthDp = (float)BillingCardLayoutUiHelper.ReadDouble(body, "cardWidthDp", 180);
                _cardPaddingDp = (float)BillingCardLayoutUiHelper.ReadDouble(body, "cardPaddingDp", 8);
                _cardRadiusDp = (float)BillingCardLayoutUiHelper.ReadDouble(body, "cardRadiusDp", 12);
                _background = BillingCardLayoutUiHelper.ReadStr(body, "background", "#FFFFFF");
                _borderColor = BillingCardLayoutUiHelper.ReadStr(body, "borderColor", "#E0E4EA");
                foreach (JsonObject el in BillingCardLayoutUiHelper.EnumerateElements(body))
                {
                    // Round-tripping through JSON text gives a deep copy, so later edits never
                    // touch the caller's body object.
                    if (JsonNode.Parse(el.ToJsonString()) is not JsonObject clone) continue;
                    clone["type"] = BillingCardLayoutUiHelper.CanonicalType(BillingCardLayoutUiHelper.ReadStr(clone, "type", ""));
                    // A qtyRow without btnSizeDp is rebuilt from NewElement's defaults. Only id,
                    // the four bounds and zIndex are copied over; every other property of the
                    // stored element is dropped.
                    if (BillingCardLayoutUiHelper.IsType(BillingCardLayoutUiHelper.ReadStr(clone, "type", ""), "qtyRow") &&
                        !clone.ContainsKey("btnSizeDp"))
                    {
                        JsonObject migrated = BillingCardLayoutUiHelper.NewElement("qtyRow");
                        foreach (var kv in clone.ToList())
                        {
                            if (kv.Key is "id" or "xPct" or "yPct" or "wPct" or "hPct" or "zIndex")
                                migrated[kv.Key] = kv.Value?.DeepClone();
                        }
                        clone = migrated;
                    }
                    _elements.Add(clone);
                }
                // Puts the list in stored zIndex order before first paint or hit test.
                SortByZ();
                ResizeCanvas();
            }
            finally { _suppressNotify = false; }
            // Raised after the flag is cleared; selection is always null at this point.
            RaiseSelection();
            Invalidate();
        }

        /// <summary>
        /// Sorts, then rewrites each live element's zIndex to its list position (stored 3, 7, 10
        /// become 0, 1, 2) and canonicalizes its type before copying it out. PushUndo calls this
        /// too, so taking a snapshot also normalizes the live list. Card numbers are rounded to 2
        /// decimals, and version and cardMarginDp are fixed values.
        /// </summary>
        public JsonObject BuildBody()
        {
            SortByZ();
            JsonArray arr = new();
            for (int i = 0; i < _elements.Count; i++)
            {
                JsonObject el = _elements[i];
                el["zIndex"] = i;
                el["type"] = BillingCardLayoutUiHelper.CanonicalType(BillingCardLayoutUiHelper.ReadStr(el, "type", ""));
                arr.Add(JsonNode.Parse(el.ToJsonString()));
            }
            return new JsonObject
            {
                ["version"] = 1,
                ["cardMinHeightDp"] = Math.Round(_cardMinHeightDp, 2),
                ["cardWidthDp"] = Math.Round(_cardWidthDp, 2),
                ["cardPaddingDp"] = Math.Round(_cardPaddingDp, 2),
                ["cardRadiusDp"] = Math.Round(_cardRadiusDp, 2),
                ["cardMarginDp"] = 4,
                ["background"] = _background,
                ["borderColor"] = _borderColor,
                ["elements"] = arr
            };
        }

        /// <summary>
        /// Leaves position at whatever NewElement sets.
        /// </summary>
        public void AddElement(string type) => AddElementAt(type, null, null);

        /// <summary>
        /// zIndex = count places the new element above the others whenever their indexes are
        /// 0..n-1, as BuildBody and the reorder methods leave them. Given coordinates are clamped
        /// to 0..100 only, not against the element size, so OnDragDrop clamps beforehand. The new
        /// element becomes the selection.
        /// </summary>
        public void AddElementAt(string type, float? xPct, float? yPct)
        {
            PushUndo();
            JsonObject el = BillingCardLayoutUiHelper.NewElement(type);
            el["zIndex"] = _elements.Count;
            if (xPct.HasValue) el["xPct"] = Math.Round(Math.Clamp(xPct.Value, 0, 100), 2);
            if (yPct.HasValue) el["yPct"] = Math.Round(Math.Clamp(yPct.Value, 0, 100), 2);
            _elements.Add(el);
            _selectedId = BillingCardLayoutUiHelper.ReadStr(el, "id", "");
            NotifyDocument();
            RaiseSelection();
            Invalidate();
        }

        /// <summary>
        /// No-op without a selection; otherwise one undo step, then the selection is cleared.
        /// </summary>
        public void DeleteSelected()
        {
            JsonObject? el = SelectedElement;
            if (el == null) return;
            PushUndo();
            _elements.Remove(el);
            _selectedId = null;
            NotifyDocument();
            RaiseSelection();
            Invalidate();
        }

        /// <summary>Call before Properties panel edits so Ctrl+Z reverts text/number changes.</summary>
        public void PushUndoForPropertyEdit() => PushUndo();

        /// <summary>
        /// Setters called inside the action neither snapshot nor raise DocumentChanged. The
        /// previous flag value is restored afterwards, so nested calls keep the outer suppression.
        /// </summary>
        public void RunWithoutUndo(Action action)
        {
            bool prev = _suppressNotify;
            _suppressNotify = true;
            try { action(); }
            finally { _suppressNotify = prev; }
        }

        /// <summary>
        /// For edits written directly into SelectedElement's JsonObject from outside. It takes no
        /// snapshot, so callers pair it with PushUndoForPropertyEdit before the edit.
        /// </summary>
        public void NotifyElementPropertyChanged()
        {
            NotifyDocument();
            Invalidate();
        }

        /// <summary>
        /// Cycles through elements in z order and wraps around. With 3 elements: no selection moves
        /// forward to 0 or backward to 2, forward from 2 goes to 0, and backward from 0 goes to 2.
        /// Returns false only for an empty list, and does not raise DocumentChanged.
        /// </summary>
        public bool SelectNextElement(bool reverse)
        {
            if (_elements.Count == 0) return false;
            SortByZ();
            int idx = -1;
            if (!string.IsNullOrEmpty(_selectedId))
            {
                for (int i = 0; i < _elements.Count; i++)
                {
                    if (string.Equals(BillingCardLayoutUiHelper.ReadStr(_elements[i], "id", ""), _selectedId, StringComparison.Ordinal))
                    {
                        idx = i;
                        break;
                    }
                }
            }
            // idx stays -1 when the selected id is missing, so forward starts at the bottom
            // element and reverse at the top one.
            if (reverse)
                idx = idx <= 0 ? _elements.Count - 1 : idx - 1;
            else
                idx = idx < 0 || idx >= _elements.Count - 1 ? 0 : idx + 1;
            _selectedId = BillingCardLayoutUiHelper.ReadStr(_elements[idx], "id", "");
            RaiseSelection();
            Invalidate();
            return true;
        }

        /// <summary>
        /// Moves the selection by stepPct, snapped and then clamped so the element stays inside the
        /// card. With w = 30, x can reach at most 70: at x = 69.8, Right with step 0.5 gives 70.3,
        /// snaps to 70.5 and clamps to 70. Each call adds an undo step unless the state matches the
        /// top snapshot.
        /// </summary>
        public bool NudgeSelected(Keys key, float stepPct)
        {
            JsonObject? el = SelectedElement;
            if (el == null) return false;
            PushUndo();
            float x = (float)BillingCardLayoutUiHelper.ReadDouble(el, "xPct", 0);
            float y = (float)BillingCardLayoutUiHelper.ReadDouble(el, "yPct", 0);
            float w = (float)BillingCardLayoutUiHelper.ReadDouble(el, "wPct", 100);
            float h = (float)BillingCardLayoutUiHelper.ReadDouble(el, "hPct", 10);
            if (key == Keys.Left) x -= stepPct;
            else if (key == Keys.Right) x += stepPct;
            else if (key == Keys.Up) y -= stepPct;
            else if (key == Keys.Down) y += stepPct;
            // Clamping after snapping means a result on the edge can be off the 0.5 grid when 100
            // - w is.
            x = Math.Clamp(Snap(x), 0, Math.Max(0, 100 - w));
            y = Math.Clamp(Snap(y), 0, Math.Max(0, 100 - h));
            el["xPct"] = Math.Round(x, 2);
            el["yPct"] = Math.Round(y, 2);
            NotifyDocument();
            Invalidate();
            return true;
        }

        /// <summary>
        /// Swaps the selection with the element above it; already top-most or nothing selected
        /// changes nothing.
        /// </summary>
        public void BringForward()
        {
            JsonObject? el = SelectedElement;
            if (el == null) return;
            SortByZ();
            // Reordering swaps neighbours in the sorted list and then rewrites each zIndex as its
            // list position, so later sorts keep the new order.
            int i = _elements.IndexOf(el);
            // Index -1 cannot normally occur, because SelectedElement comes from this list.
            if (i < 0 || i >= _elements.Count - 1) return;
            PushUndo();
            _elements[i] = _elements[i + 1];
            _elements[i + 1] = el;
            for (int k = 0; k < _elements.Count; k++) _elements[k]["zIndex"] = k;
            NotifyDocument();
            Invalidate();
        }

        /// <summary>
        /// Mirror of BringForward: the bottom element (index 0) stays put.
        /// </summary>
        public void SendBack()
        {
            JsonObject? el = SelectedElement;
            if (el == null) return;
            SortByZ();
            int i = _elements.IndexOf(el);
            if (i <= 0) return;
            PushUndo();
            _elements[i] = _elements[i - 1];
            _elements[i - 1] = el;
            for (int k = 0; k < _elements.Count; k++) _elements[k]["zIndex"] = k;
            NotifyDocument();
            Invalidate();
        }

        /// <summary>
        /// WinForms treats Tab and the arrow keys as focus navigation by default; returning true
        /// for them, with or without Shift, routes them to OnKeyDown.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            if (keyData == Keys.Tab || keyData == (Keys.Shift | Keys.Tab))
                return true;
            if (keyData is Keys.Left or Keys.Right or Keys.Up or Keys.Down or
                (Keys.Shift | Keys.Left) or (Keys.Shift | Keys.Right) or
                (Keys.Shift | Keys.Up) or (Keys.Shift | Keys.Down))
                return true;
            return base.IsInputKey(keyData);
        }

        /// <summary>
        /// Tab cycles selection, and Shift+Tab cycles backwards. Arrows nudge by 0.5 %, or by 2 %
        /// with Shift. Arrows are marked handled only when something moved, so with no selection
        /// they pass on unchanged.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Tab)
            {
                SelectNextElement(e.Shift);
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode is Keys.Left or Keys.Right or Keys.Up or Keys.Down)
            {
                float step = e.Shift ? 2f : 0.5f;
                if (NudgeSelected(e.KeyCode, step))
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            }
        }

        /// <summary>
        /// The snapshot is popped before parsing, so a snapshot that fails to parse or restore is
        /// gone and the call returns false. Snapshots come from BuildBody, so no qtyRow migration
        /// or type canonicalization is needed here. Unlike LoadBody, this keeps the rest of the
        /// stack and raises DocumentChanged.
        /// </summary>
        public bool Undo()
        {
            if (_undoStack.Count == 0) return false;
            string snapshot = _undoStack.Pop();
            UndoStateChanged?.Invoke(this, EventArgs.Empty);
            try
            {
                if (JsonNode.Parse(snapshot) is not JsonObject body) return false;
                // The previous selection is kept only if an element with that id exists in the
                // restored list; otherwise it is cleared.
                string? keep = _selectedId;
                _suppressNotify = true;
                try
                {
                    _elements.Clear();
                    _cardMinHeightDp = (float)BillingCardLayoutUiHelper.ReadDouble(body, "cardMinHeightDp", 168);
                    _cardWidthDp = (float)BillingCardLayoutUiHelper.ReadDouble(body, "cardWidthDp", 180);
                    _cardPaddingDp = (float)BillingCardLayoutUiHelper.ReadDouble(body, "cardPaddingDp", 8);
                    _cardRadiusDp = (float)BillingCardLayoutUiHelper.ReadDouble(body, "cardRadiusDp", 12);
                    _background = BillingCardLayoutUiHelper.ReadStr(body, "background", "#FFFFFF");
                    _borderColor = BillingCardLayoutUiHelper.ReadStr(body, "borderColor", "#E0E4EA");
                    foreach (JsonObject el in BillingCardLayoutUiHelper.EnumerateElements(body))
                    {
                        if (JsonNode.Parse(el.ToJsonString()) is JsonObject clone)
                            _elements.Add(clone);
                    }
                    SortByZ();
                    if (!string.IsNullOrEmpty(keep) && _elements.Any(e =>
                            string.Equals(BillingCardLayoutUiHelper.ReadStr(e, "id", ""), keep, StringComparison.Ordinal)))
                        _selectedId = keep;
                    else
                        _selectedId = null;
                    ResizeCanvas();
                }
                finally { _suppressNotify = false; }
                RaiseSelection();
                NotifyDocument();
                Invalidate();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns at once while suppressed. Exceptions while building the snapshot are swallowed,
        /// so the edit that follows still runs, just without an undo step.
        /// </summary>
        private void PushUndo()
        {
            if (_suppressNotify) return;
            try
            {
                string snapshot = BuildBody().ToJsonString();
                // Skipping a snapshot equal to the top keeps repeated no-op actions, such as
                // clicks or nudges against an edge, from filling the stack.
                if (_undoStack.Count > 0 && string.Equals(_undoStack.Peek(), snapshot, StringComparison.Ordinal))
                    return;
                _undoStack.Push(snapshot);
                while (_undoStack.Count > MaxUndo)
                {
                    // Trims the stack to the newest MaxUndo snapshots. Take enumerates from the
                    // top (newest), so Take(40) keeps the 40 newest; reversing once restores push
                    // order so the newest ends up on top again. Only one pass ever runs, because
                    // the count is MaxUndo + 1 at most after a single push.
                    string[] arr = [.. _undoStack.Take(MaxUndo).Reverse()];
                    _undoStack.Clear();
                    foreach (string item in arr)
                        _undoStack.Push(item);
                }
                UndoStateChanged?.Invoke(this, EventArgs.Empty);
            }
            catch { }
        }

        /// <summary>
        /// Width keeps an 80 px floor. Height uses dp directly as pixels with a 48 px floor,
        /// matching the setters' lower bounds.
        /// </summary>
        private float CardWidthPx() => Math.Max(80f, _cardWidthDp * (DesignCardWidthPx / 180f));
        private float CardHeightPx() => Math.Max(48f, _cardMinHeightDp);

        /// <summary>
        /// The card sits at a fixed 24 px offset in canvas coordinates; ResizeCanvas adds 48 to
        /// leave that margin on both sides.
        /// </summary>
        private RectangleF CardRectPx() => new(24, 24, CardWidthPx(), CardHeightPx());

        /// <summary>
        /// Finds the bounding box of all elements in percent, scales the card to that box, and
        /// remaps every element so the box fills the card. On a 180 x 168 card with content
        /// spanning x 10..60 and y 0..50, each extent is 50, so an element at x 10, w 50 becomes x
        /// 0, w 100, and the card becomes 90 x 84.
        /// </summary>
        public void FitCardToElements()
        {
            if (_elements.Count == 0) return;
            float minX = 100, minY = 100, maxX = 0, maxY = 0;
            foreach (JsonObject el in _elements)
            {
                float x = (float)BillingCardLayoutUiHelper.ReadDouble(el, "xPct", 0);
                float y = (float)BillingCardLayoutUiHelper.ReadDouble(el, "yPct", 0);
                float w = (float)BillingCardLayoutUiHelper.ReadDouble(el, "wPct", 100);
                float h = (float)BillingCardLayoutUiHelper.ReadDouble(el, "hPct", 10);
                minX = Math.Min(minX, x); minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x + w); maxY = Math.Max(maxY, y + h);
            }
            // The 2 % floor keeps the divisions below from dividing by zero when all elements have
            // zero extent.
            float contentW = Math.Max(2f, maxX - minX);
            float contentH = Math.Max(2f, maxY - minY);
            // Nothing to do when content already covers the card within half a percent.
            if (contentW >= 99.5f && contentH >= 99.5f && minX <= 0.5f && minY <= 0.5f) return;
            PushUndo();
            float oldW = _cardWidthDp;
            float oldH = _cardMinHeightDp;
            foreach (JsonObject el in _elements)
            {
                float x = (float)BillingCardLayoutUiHelper.ReadDouble(el, "xPct", 0);
                float y = (float)BillingCardLayoutUiHelper.ReadDouble(el, "yPct", 0);
                float w = (float)BillingCardLayoutUiHelper.ReadDouble(el, "wPct", 100);
                float h = (float)BillingCardLayoutUiHelper.ReadDouble(el, "hPct", 10);
                el["xPct"] = Math.Round(Math.Clamp((x - minX) / contentW * 100f, 0, 100), 2);
                el["yPct"] = Math.Round(Math.Clamp((y - minY) / contentH * 100f, 0, 100), 2);
                el["wPct"] = Math.Round(Math.Clamp(w / contentW * 100f, MinPct, 100), 2);
                el["hPct"] = Math.Round(Math.Clamp(h / contentH * 100f, MinPct, 100), 2);
            }
            _suppressNotify = true;
            try
            {
                // Width is still held to 80..400 and height to at least 48, so a very small
                // content box can leave a card larger than the scaled content.
                _cardWidthDp = Math.Clamp(oldW * (contentW / 100f), 80f, 400f);
                _cardMinHeightDp = Math.Max(48f, oldH * (contentH / 100f));
                ResizeCanvas();
            }
            finally { _suppressNotify = false; }
            NotifyDocument();
            Invalidate();
        }

        /// <summary>
        /// Maps percent bounds to canvas pixels. On the default 180 x 168 card at (24, 24), xPct 10
        /// and wPct 50 give x = 24 + 18 = 42 and width 90. Width and height are floored at 4 px so
        /// tiny elements stay visible and clickable. The defaults match every other bounds read in
        /// this class.
        /// </summary>
        private RectangleF ElementRectPx(JsonObject el)
        {
            RectangleF c = CardRectPx();
            float x = c.X + c.Width * (float)(BillingCardLayoutUiHelper.ReadDouble(el, "xPct", 0) / 100.0);
            float y = c.Y + c.Height * (float)(BillingCardLayoutUiHelper.ReadDouble(el, "yPct", 0) / 100.0);
            float w = c.Width * (float)(BillingCardLayoutUiHelper.ReadDouble(el, "wPct", 100) / 100.0);
            float h = c.Height * (float)(BillingCardLayoutUiHelper.ReadDouble(el, "hPct", 10) / 100.0);
            return new RectangleF(x, y, Math.Max(4, w), Math.Max(4, h));
        }

        private RectangleF ElementBoundsPct(JsonObject el) => new(
            (float)BillingCardLayoutUiHelper.ReadDouble(el, "xPct", 0),
            (float)BillingCardLayoutUiHelper.ReadDouble(el, "yPct", 0),
            (float)BillingCardLayoutUiHelper.ReadDouble(el, "wPct", 100),
            (float)BillingCardLayoutUiHelper.ReadDouble(el, "hPct", 10));

        /// <summary>
        /// Each value is clamped on its own: position 0..100, size MinPct..100. x + w is not
        /// limited here, so a dragged element can extend past the right or bottom edge of the card.
        /// </summary>
        private void SetElementBoundsPct(JsonObject el, RectangleF pct)
        {
            el["xPct"] = Math.Round(Math.Clamp(pct.X, 0, 100), 2);
            el["yPct"] = Math.Round(Math.Clamp(pct.Y, 0, 100), 2);
            el["wPct"] = Math.Round(Math.Clamp(pct.Width, MinPct, 100), 2);
            el["hPct"] = Math.Round(Math.Clamp(pct.Height, MinPct, 100), 2);
        }

        /// <summary>
        /// Uses Math.Round's default banker's rounding, so a value exactly between steps goes to
        /// the even multiple: 0.25 becomes 0.5 / 0.5 = 0.5, which rounds to 0, so the result is 0.
        /// </summary>
        private static float Snap(float v) => (float)Math.Round(v / SnapPct) * SnapPct;

        /// <summary>
        /// The width is truncated while the height is rounded up; the +48 covers the 24 px margins
        /// on both sides.
        /// </summary>
        private void ResizeCanvas() =>
            AutoScrollMinSize = new Size((int)(CardWidthPx() + 48), (int)Math.Ceiling(CardHeightPx() + 48));

        /// <summary>
        /// A missing zIndex sorts as 0. List.Sort is not stable, so elements with equal zIndex may
        /// swap order between sorts.
        /// </summary>
        private void SortByZ() => _elements.Sort((a, b) =>
            BillingCardLayoutUiHelper.ReadDouble(a, "zIndex", 0).CompareTo(
            BillingCardLayoutUiHelper.ReadDouble(b, "zIndex", 0)));

        private void NotifyDocument() => DocumentChanged?.Invoke(this, EventArgs.Empty);

        private void RaiseSelection() => SelectionChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// AutoScrollPosition is negative when scrolled. Scrolled 30 px to the right, it is X =
        /// -30, so client x 50 maps to canvas x 80.
        /// </summary>
        private Point ClientToCanvas(Point p) =>
            new(p.X - AutoScrollPosition.X, p.Y - AutoScrollPosition.Y);

        /// <summary>
        /// Translating by the scroll position lets all drawing use canvas coordinates. Paint order
        /// is card, caption, elements in z order, card handles, then the selection outline and its
        /// handles, so handles always stay above the elements.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);

            RectangleF card = CardRectPx();
            using (var bg = new SolidBrush(ParseColor(_background, Color.White)))
                g.FillRectangle(bg, card);
            using (var border = new Pen(ParseColor(_borderColor, Color.LightGray), 1.2f))
                g.DrawRectangle(border, card.X, card.Y, card.Width, card.Height);

            // Placed 18 px above the card, inside the 24 px margin.
            g.DrawString("Mobile card preview (drag orange handles to resize card)",
                SystemFonts.DefaultFont, Brushes.Gray, card.X, card.Y - 18);

            // Sorting here reorders the live list, which later hit tests and reorders rely on.
            SortByZ();
            foreach (JsonObject el in _elements)
                PaintElement(g, el);

            foreach ((Rectangle h, DragMode m) in GetCardHandles(card))
            {
                g.FillRectangle(Brushes.Orange, h);
                g.DrawRectangle(Pens.DarkOrange, h);
            }

            JsonObject? sel = SelectedElement;
            if (sel != null)
            {
                RectangleF r = ElementRectPx(sel);
                using var sp = new Pen(Color.DodgerBlue, 1.5f) { DashStyle = DashStyle.Dash };
                g.DrawRectangle(sp, r.X, r.Y, r.Width, r.Height);
                foreach ((Rectangle h, DragMode m) in GetHandles(r))
                {
                    g.FillRectangle(Brushes.White, h);
                    g.DrawRectangle(Pens.DodgerBlue, h);
                }
            }
        }

        /// <summary>
        /// Dispatches on the canonical type: image, lineH or lineV, and qtyRow each have their own
        /// drawing, and every other type is drawn as a text or field label. Fields show a bracketed
        /// placeholder rather than data.
        /// </summary>
        private void PaintElement(Graphics g, JsonObject el)
        {
            string type = BillingCardLayoutUiHelper.CanonicalType(BillingCardLayoutUiHelper.ReadStr(el, "type", "field"));
            RectangleF r = ElementRectPx(el);

            if (type == "image")
            {
                using var fill = new SolidBrush(ParseColor(BillingCardLayoutUiHelper.ReadStr(el, "imageBackground", "#FFFFFF"), Color.White));
                g.FillRectangle(fill, r);
                // A negative padding is treated as 0. If the inset leaves 2 px or less, only the
                // outer outline is drawn.
                float imgPad = Math.Max(0, (float)BillingCardLayoutUiHelper.ReadDouble(el, "imagePaddingDp", 0));
                RectangleF inner = RectangleF.Inflate(r, -imgPad, -imgPad);
                if (inner.Width > 2 && inner.Height > 2)
                {
                    using var ph = new SolidBrush(Color.FromArgb(230, 240, 255));
                    g.FillRectangle(ph, inner);
                    g.DrawRectangle(Pens.LightGray, inner.X, inner.Y, inner.Width, inner.Height);
                }
                else
                    g.DrawRectangle(Pens.LightGray, r.X, r.Y, r.Width, r.Height);
                string fit = BillingCardLayoutUiHelper.NormalizeImageFit(BillingCardLayoutUiHelper.ReadStr(el, "imageFit", "cover"));
                DrawCentered(g, r, "Image · " + fit, Color.Gray, 7.5f);
                return;
            }

            if (type is "lineH" or "lineV")
            {
                Color col = ParseColor(BillingCardLayoutUiHelper.ReadStr(el, "color", "#9AA3AD"), Color.Gray);
                // Thickness is at least 1 px; the line runs through the middle of the element
                // rectangle.
                float thick = Math.Max(1, (float)BillingCardLayoutUiHelper.ReadDouble(el, "thicknessDp", 2));
                using var pen = new Pen(col, thick);
                if (type == "lineH")
                {
                    float y = r.Y + r.Height / 2f;
                    g.DrawLine(pen, r.X, y, r.Right, y);
                }
                else
                {
                    float x = r.X + r.Width / 2f;
                    g.DrawLine(pen, x, r.Y, x, r.Bottom);
                }
                return;
            }

            // Draws a white panel with round minus and plus buttons at the ends and a sample
            // quantity between them.
            if (type == "qtyRow")
            {
                using var box = new SolidBrush(Color.White);
                g.FillRectangle(box, r);
                Color border = ParseColor(BillingCardLayoutUiHelper.ReadStr(el, "borderColor", "#E0E4EA"), Color.LightGray);
                float bw = Math.Max(1, (float)BillingCardLayoutUiHelper.ReadDouble(el, "borderWidthDp", 1));
                using (var panelPen = new Pen(border, bw))
                    g.DrawRectangle(panelPen, r.X, r.Y, r.Width, r.Height);

                string btnDef = BillingCardLayoutUiHelper.ReadStr(el, "btnColor", "#1565C0");
                Color minusBg = ParseColor(BillingCardLayoutUiHelper.ReadStr(el, "minusBtnColor", btnDef), Color.SteelBlue);
                Color plusBg = ParseColor(BillingCardLayoutUiHelper.ReadStr(el, "plusBtnColor", btnDef), Color.SteelBlue);
                Color qty = ParseColor(BillingCardLayoutUiHelper.ReadStr(el, "color", "#1A1A1A"), Color.Black);
                float fs = (float)BillingCardLayoutUiHelper.ReadDouble(el, "fontSizeDp", 15);
                // A button's size uses its own minusBtnSizeDp or plusBtnSizeDp, else btnSizeDp,
                // else 28, times 0.85, with a floor of 14 and a cap of height - 4. With defaults,
                // 28 x 0.85 = 23.8, but a 20 px tall row caps it at 16.
                float minusS = Math.Min(r.Height - 4, Math.Max(14,
                    (float)BillingCardLayoutUiHelper.ReadDouble(el, "minusBtnSizeDp",
                        BillingCardLayoutUiHelper.ReadDouble(el, "btnSizeDp", 28)) * 0.85f));
                float plusS = Math.Min(r.Height - 4, Math.Max(14,
                    (float)BillingCardLayoutUiHelper.ReadDouble(el, "plusBtnSizeDp",
                        BillingCardLayoutUiHelper.ReadDouble(el, "btnSizeDp", 28)) * 0.85f));
                // The icon is 18 x 0.85 = 15.3 by default, floored at 10, but always at least 4 px
                // smaller than the smaller button.
                float iconSize = Math.Min(Math.Min(minusS, plusS) - 4,
                    Math.Max(10, (float)BillingCardLayoutUiHelper.ReadDouble(el, "iconSizeDp", 18) * 0.85f));

                RectangleF minus = new(r.X + 3, r.Y + (r.Height - minusS) / 2, minusS, minusS);
                RectangleF plus = new(r.Right - plusS - 3, r.Y + (r.Height - plusS) / 2, plusS, plusS);
                using (var bmin = new SolidBrush(minusBg)) g.FillEllipse(bmin, minus);
                using (var bpl = new SolidBrush(plusBg)) g.FillEllipse(bpl, plus);
                using (var iconFont = new Font("Arial", Math.Max(8, iconSize * 0.7f), FontStyle.Bold))
                using (var white = new SolidBrush(Color.White))
                {
                    StringFormat ctr = new() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    g.DrawString("−", iconFont, white, minus, ctr);
                    g.DrawString("+", iconFont, white, plus, ctr);
                }

                // The zone between the buttons leaves a 4 px gap on each side for the centred "1".
                RectangleF qtyZone = new(minus.Right + 4, r.Y, plus.Left - minus.Right - 8, r.Height);
                using var qtyFont = MakeFont(el, fs);
                using var qtyBrush = new SolidBrush(qty);
                StringFormat qtyFmt = new() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString("1", qtyFont, qtyBrush, qtyZone, qtyFmt);
                return;
            }

            // Text elements show their own text. Other elements show fixedPrefix plus the helper's
            // label for fieldKey in brackets, or "[field]" when no key is set.
            string key = BillingCardLayoutUiHelper.ReadStr(el, "fieldKey", "");
            string prefix = BillingCardLayoutUiHelper.ReadStr(el, "fixedPrefix", "");
            string label = type == "text"
                ? BillingCardLayoutUiHelper.ReadStr(el, "text", "Text")
                : prefix + (string.IsNullOrEmpty(key) ? "[field]" : "[" + BillingCardLayoutUiHelper.ProductFieldLabel(key) + "]");
            float sizePt = (float)BillingCardLayoutUiHelper.ReadDouble(el, "fontSizeDp", 12);
            using Font font = MakeFont(el, sizePt);
            Color textColor = ParseColor(BillingCardLayoutUiHelper.ReadStr(el, "color", "#1A1A1A"), Color.Black);
            string align = BillingCardLayoutUiHelper.ReadStr(el, "align", "left");
            StringFormat fmt = new() { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
            // Only "center" and "right" are recognized; any other value aligns left.
            fmt.Alignment = align switch { "center" => StringAlignment.Center, "right" => StringAlignment.Far, _ => StringAlignment.Near };
            g.DrawString(label, font, new SolidBrush(textColor), r, fmt);
        }

        /// <summary>
        /// Bold, italic and underline flags combine into one style. The dp size is scaled by 0.85
        /// with a 6 pt floor, the same factor used for qtyRow buttons and DrawCentered. If creating
        /// the named font throws, Arial is used with the same size and style.
        /// </summary>
        private static Font MakeFont(JsonObject el, float sizePt)
        {
            var style = FontStyle.Regular;
            if (BillingCardLayoutUiHelper.ReadBool(el, "bold", false)) style |= FontStyle.Bold;
            if (BillingCardLayoutUiHelper.ReadBool(el, "italic", false)) style |= FontStyle.Italic;
            if (BillingCardLayoutUiHelper.ReadBool(el, "underline", false)) style |= FontStyle.Underline;
            string fam = BillingCardLayoutUiHelper.ReadStr(el, "fontName", "Arial");
            try { return new Font(fam, Math.Max(6, sizePt * 0.85f), style); }
            catch { return new Font("Arial", Math.Max(6, sizePt * 0.85f), style); }
        }

        /// <summary>
        /// Used for the image placeholder caption, with the same 0.85 scaling and 6 pt floor as
        /// MakeFont.
        /// </summary>
        private static void DrawCentered(Graphics g, RectangleF r, string text, Color color, float size)
        {
            using Font font = new("Arial", Math.Max(6, size * 0.85f));
            StringFormat fmt = new() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString(text, font, new SolidBrush(color), r, fmt);
        }

        /// <summary>
        /// A missing '#' is added, so "1565C0" is read as "#1565C0". Blank input or any exception
        /// from ColorTranslator.FromHtml returns the fallback.
        /// </summary>
        private static Color ParseColor(string hex, Color fallback)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(hex)) return fallback;
                string x = hex.Trim(); if (!x.StartsWith('#')) x = "#" + x;
                return ColorTranslator.FromHtml(x);
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Only text payloads get the Copy effect; anything else keeps the default effect and
        /// cannot be dropped.
        /// </summary>
        protected override void OnDragEnter(DragEventArgs drgevent)
        {
            base.OnDragEnter(drgevent);
            if (drgevent.Data?.GetDataPresent(DataFormats.Text) == true)
                drgevent.Effect = DragDropEffects.Copy;
        }

        protected override void OnDragOver(DragEventArgs drgevent)
        {
            base.OnDragOver(drgevent);
            if (drgevent.Data?.GetDataPresent(DataFormats.Text) == true)
                drgevent.Effect = DragDropEffects.Copy;
        }

        /// <summary>
        /// The text payload is an element type name. It is canonicalized and ignored unless it
        /// appears in ElementTypes. The drop point becomes the element's centre, using the default
        /// size of a probe element. On a 180 x 168 card at (24, 24), a drop at canvas (114, 108)
        /// with wPct 100 and hPct 10 gives xPct 50 - 50 = 0 and yPct 50 - 5 = 45.
        /// </summary>
        protected override void OnDragDrop(DragEventArgs drgevent)
        {
            base.OnDragDrop(drgevent);
            if (drgevent.Data?.GetDataPresent(DataFormats.Text) != true) return;
            string type = (drgevent.Data.GetData(DataFormats.Text) as string ?? "").Trim();
            type = BillingCardLayoutUiHelper.CanonicalType(type);
            if (!BillingCardLayoutUiHelper.ElementTypes.Contains(type, StringComparer.Ordinal)) return;

            // Drag coordinates arrive in screen space, so they pass through PointToClient before
            // the scroll offset is applied.
            Point client = PointToClient(new Point(drgevent.X, drgevent.Y));
            Point canvas = ClientToCanvas(client);
            RectangleF card = CardRectPx();
            JsonObject probe = BillingCardLayoutUiHelper.NewElement(type);
            float wPct = (float)BillingCardLayoutUiHelper.ReadDouble(probe, "wPct", 100);
            float hPct = (float)BillingCardLayoutUiHelper.ReadDouble(probe, "hPct", 10);
            float xPct = card.Width > 0 ? (canvas.X - card.X) / card.Width * 100f - wPct / 2f : 0;
            float yPct = card.Height > 0 ? (canvas.Y - card.Y) / card.Height * 100f - hPct / 2f : 0;
            // Clamping against 100 - size keeps the whole new element on the card.
            AddElementAt(type, Math.Clamp(xPct, 0, Math.Max(0, 100 - wPct)), Math.Clamp(yPct, 0, Math.Max(0, 100 - hPct)));
            Focus();
        }

        /// <summary>
        /// Hit priority is the selected element's handles first, then the card handles, then the
        /// top-most element under the cursor. Capture keeps mouse events coming when the pointer
        /// leaves the control mid-drag. A click on empty space clears the selection. A click on any
        /// element selects it and starts a Move straight away.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            Focus();
            Point m = ClientToCanvas(e.Location);
            JsonObject? sel = SelectedElement;
            if (sel != null)
            {
                foreach ((Rectangle h, DragMode mode) in GetHandles(ElementRectPx(sel)))
                {
                    if (!h.Contains(m)) continue;
                    _dragUndoPushed = false;
                    _mode = mode; _lastMouse = m; _dragStartBoundsPct = ElementBoundsPct(sel); Capture = true; return;
                }
            }
            foreach ((Rectangle h, DragMode mode) in GetCardHandles(CardRectPx()))
            {
                if (!h.Contains(m)) continue;
                _dragUndoPushed = false;
                _mode = mode; _lastMouse = m; _dragStartCardDp = new SizeF(_cardWidthDp, _cardMinHeightDp); Capture = true; return;
            }
            SortByZ();
            JsonObject? hit = null;
            // Walks from the top of the z order down, so the element drawn on top wins where
            // elements overlap.
            for (int i = _elements.Count - 1; i >= 0; i--)
            {
                if (ElementRectPx(_elements[i]).Contains(m)) { hit = _elements[i]; break; }
            }
            string? newId = hit == null ? null : BillingCardLayoutUiHelper.ReadStr(hit, "id", "");
            if (!string.Equals(_selectedId, newId, StringComparison.Ordinal))
            {
                _selectedId = newId;
                RaiseSelection();
                Invalidate();
            }
            if (hit != null)
            {
                _dragUndoPushed = false;
                _mode = DragMode.Move; _lastMouse = m; _dragStartBoundsPct = ElementBoundsPct(hit); Capture = true;
            }
            else _mode = DragMode.None;
        }

        /// <summary>
        /// Card resizing adds the pixel offset straight to the dp size, which matches the current
        /// 1:1 scale, and raises DocumentChanged on each move. Element drags convert the pixel
        /// offset to percent of the card: moving 9 px on a 180 px card is 5 %.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Point m = ClientToCanvas(e.Location);
            if (_mode is DragMode.CardResizeE or DragMode.CardResizeS or DragMode.CardResizeSE)
            {
                if (!_dragUndoPushed) { PushUndo(); _dragUndoPushed = true; }
                int dx = m.X - _lastMouse.X;
                int dy = m.Y - _lastMouse.Y;
                _suppressNotify = true;
                try
                {
                    if (_mode is DragMode.CardResizeE or DragMode.CardResizeSE)
                        _cardWidthDp = Math.Clamp(_dragStartCardDp.Width + dx, 80, 400);
                    if (_mode is DragMode.CardResizeS or DragMode.CardResizeSE)
                        _cardMinHeightDp = Math.Max(48, _dragStartCardDp.Height + dy);
                    ResizeCanvas();
                }
                finally { _suppressNotify = false; }
                NotifyDocument();
                Invalidate();
                return;
            }
            JsonObject? sel = SelectedElement;
            // Returns before any snapshot when no drag is active, so plain hovering never adds an
            // undo step.
            if (_mode == DragMode.None || sel == null) return;
            if (!_dragUndoPushed) { PushUndo(); _dragUndoPushed = true; }
            RectangleF card = CardRectPx();
            float dxPct = (m.X - _lastMouse.X) / card.Width * 100f;
            float dyPct = (m.Y - _lastMouse.Y) / card.Height * 100f;
            RectangleF b = _dragStartBoundsPct;
            float x = b.X, y = b.Y, w = b.Width, h = b.Height;
            switch (_mode)
            {
                case DragMode.Move: x = Snap(b.X + dxPct); y = Snap(b.Y + dyPct); break;
                case DragMode.ResizeE: w = Math.Max(MinPct, Snap(b.Width + dxPct)); break;
                // West and north edits recompute x or y from the fixed opposite edge. With x 20
                // and w 30 (right edge 50), dragging 3 % left gives w 33 and x 17. At MinPct, x
                // stops at right - 2.
                case DragMode.ResizeW: w = Math.Max(MinPct, Snap(b.Width - dxPct)); x = Snap(b.Right - w); break;
                case DragMode.ResizeS: h = Math.Max(MinPct, Snap(b.Height + dyPct)); break;
                case DragMode.ResizeN: h = Math.Max(MinPct, Snap(b.Height - dyPct)); y = Snap(b.Bottom - h); break;
                case DragMode.ResizeSE: w = Math.Max(MinPct, Snap(b.Width + dxPct)); h = Math.Max(MinPct, Snap(b.Height + dyPct)); break;
                case DragMode.ResizeSW: w = Math.Max(MinPct, Snap(b.Width - dxPct)); x = Snap(b.Right - w); h = Math.Max(MinPct, Snap(b.Height + dyPct)); break;
                case DragMode.ResizeNE: w = Math.Max(MinPct, Snap(b.Width + dxPct)); h = Math.Max(MinPct, Snap(b.Height - dyPct)); y = Snap(b.Bottom - h); break;
                case DragMode.ResizeNW: w = Math.Max(MinPct, Snap(b.Width - dxPct)); x = Snap(b.Right - w); h = Math.Max(MinPct, Snap(b.Height - dyPct)); y = Snap(b.Bottom - h); break;
            }
            SetElementBoundsPct(sel, new RectangleF(x, y, w, h));
            NotifyDocument();
            Invalidate();
        }

        /// <summary>
        /// Ends any drag regardless of which button was released; the next drag's first move takes
        /// a new snapshot.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _mode = DragMode.None;
            _dragUndoPushed = false;
            Capture = false;
        }

        /// <summary>
        /// Only east, south and south-east handles exist, so the card always grows or shrinks from
        /// its fixed top-left corner.
        /// </summary>
        private IEnumerable<(Rectangle Handle, DragMode Mode)> GetCardHandles(RectangleF r)
        {
            int hs = (int)HandleSize + 2;
            int rx = (int)r.Right, by = (int)r.Bottom;
            int cy = (int)(r.Y + r.Height / 2f);
            int cx = (int)(r.X + r.Width / 2f);
            yield return (new Rectangle(rx - hs / 2, cy - hs / 2, hs, hs), DragMode.CardResizeE);
            yield return (new Rectangle(cx - hs / 2, by - hs / 2, hs, hs), DragMode.CardResizeS);
            yield return (new Rectangle(rx - hs / 2, by - hs / 2, hs, hs), DragMode.CardResizeSE);
        }

        /// <summary>
        /// Eight 7 px squares centred on the corners and edge midpoints; hs / 2 is 3 in integer
        /// math.
        /// </summary>
        private IEnumerable<(Rectangle Handle, DragMode Mode)> GetHandles(RectangleF r)
        {
            int hs = (int)HandleSize;
            int cx = (int)(r.X + r.Width / 2), cy = (int)(r.Y + r.Height / 2);
            int rx = (int)r.Right, by = (int)r.Bottom, lx = (int)r.X, ty = (int)r.Y;
            yield return (new Rectangle(lx - hs / 2, ty - hs / 2, hs, hs), DragMode.ResizeNW);
            yield return (new Rectangle(cx - hs / 2, ty - hs / 2, hs, hs), DragMode.ResizeN);
            yield return (new Rectangle(rx - hs / 2, ty - hs / 2, hs, hs), DragMode.ResizeNE);
            yield return (new Rectangle(lx - hs / 2, cy - hs / 2, hs, hs), DragMode.ResizeW);
            yield return (new Rectangle(rx - hs / 2, cy - hs / 2, hs, hs), DragMode.ResizeE);
            yield return (new Rectangle(lx - hs / 2, by - hs / 2, hs, hs), DragMode.ResizeSW);
            yield return (new Rectangle(cx - hs / 2, by - hs / 2, hs, hs), DragMode.ResizeS);
            yield return (new Rectangle(rx - hs / 2, by - hs / 2, hs, hs), DragMode.ResizeSE);
        }

        private enum DragMode { None, Move, ResizeN, ResizeS, ResizeE, ResizeW, ResizeNE, ResizeNW, ResizeSE, ResizeSW, CardResizeE, CardResizeS, CardResizeSE }
    }
}
