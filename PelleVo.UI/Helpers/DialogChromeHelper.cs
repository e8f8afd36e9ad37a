/*
 * Restyles WinForms dialog forms and wraps their bodies in vertically scrolling panels so footer
 * actions stay reachable on short screens. StyleSaveCancelOnForm walks a form that looks like a
 * popup, turns its standard text action buttons into uniformly sized text buttons, enlarges bottom
 * button bars and hands each fill-docked auto-scroll panel to AttachScrollContent. Each wired
 * panel gets a ScrollSyncState held in weak tables keyed on the panel. Resizes and child changes
 * queue one deferred sync that widens the content, grows clipped containers, measures the lowest
 * visible child and sets AutoScrollMinSize. RefreshScrollExtent lets any control inside a host
 * request that same sync. Other helpers size popup windows, build a two-column footer, turn
 * buttons into icon tiles and draw small icon bitmaps at run time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace PelleVo.UI.Helpers
{
    public static class DialogChromeHelper
    {
        /// <summary>
        /// StyleSaveCancelOnForm skips buttons whose Tag matches any of the first three values,
        /// compared case-insensitively. It writes TagKeepText onto the buttons it restyles, and
        /// that tag is not in its skip list, so a second pass resizes the same buttons again with
        /// the same result.
        /// </summary>
        public const string TagIconSave = "IconSaveButton";
        public const string TagIconCancel = "IconCancelButton";
        public const string TagIconAction = "IconActionButton";
        public const string TagKeepText = "KeepTextDialogButton";

        /// <summary>
        /// Weak keys let a disposed panel drop out of the table. Presence of a panel here means its
        /// handlers are already wired, so AttachScrollContent attaches each panel only once.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, object> WiredScrollHosts = new();
        /// <summary>
        /// Single value stored for every wired panel; only the presence of the key is ever checked.
        /// </summary>
        private static readonly object WiredMarker = new();
        /// <summary>
        /// One ToolTip instance serves every icon button built here. It shows after 400 ms and
        /// hides after 4 seconds, and it also shows when the form is inactive.
        /// </summary>
        private static readonly ToolTip SharedTip = new()
        {
            ShowAlways = true,
            AutoPopDelay = 4000,
            InitialDelay = 400,
            ReshowDelay = 200
        };
        /// <summary>
        /// Maps each wired scroll panel to its sync state, so RefreshScrollExtent can find the host
        /// from any descendant by walking up the parents.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, ScrollSyncState> ScrollSyncByHost = new();

        /// <summary>
        /// Popup / Invoice Add/Edit forms: large Save, Cancel, Close style — no tiny PNG-only
        /// icons, consistent size everywhere. Grid toolbar buttons are not touched.
        /// </summary>
        public static void StyleSaveCancelOnForm(Form form)
        {
            if (form == null)
                return;

            // Forms that fail the popup heuristics are returned untouched, so main windows keep
            // their toolbar buttons as they are.
            if (!ShouldStyleAsPopup(form))
                return;

            // EnumerateButtons walks the whole control tree, so buttons inside nested footers and
            // tables are reached too.
            foreach (Button btn in EnumerateButtons(form))
            {
                // Null Text or a non-string Tag becomes an empty string, so the comparisons below
                // never see null.
                var text = (btn.Text ?? "").Trim();
                var tag = btn.Tag as string ?? "";

                // Icon tiles, pager buttons and buttons tagged by other styling code keep their
                // own look.
                if (string.Equals(tag, TagIconSave, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(tag, TagIconCancel, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(tag, TagIconAction, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(tag, "CompactActionButton", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(tag, "PlainToolButton", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(tag, "Pagination", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(tag, "PagerButton", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(tag, "DatePickerButton", StringComparison.OrdinalIgnoreCase))
                    continue; // leave designer / explicit styles alone

                // Only a trimmed text exactly equal to Save, Cancel, OK, Close or Apply (any case)
                // qualifies, so a label such as "Save & Close" is left as it is.
                if (!IsStandardDialogAction(text))
                    continue;

                EnsureTextActionButton(btn);
            }

            // Bars are resized before the scroll hosts are wired. The first sync then runs only
            // after the footer heights have changed, either through a queued BeginInvoke or on
            // HandleCreated.
            EnsureBottomBars(form);
            EnsureScrollHostsReachBottom(form);
        }

        /// <summary>
        /// Scrollable body (vertical scrollbar) for dialogs so Save and Cancel stay
        /// reachable on small laptop screens. Dock usually <see cref="DockStyle.Fill"/>.
        /// Uses manual sync (not only SizeChanged) so the vertical scrollbar works reliably.
        /// </summary>
        public static Panel CreateScrollHost(Control content, int bottomPadding = 64, int topInset = 0)
        {
            // The panel fills its parent and does the scrolling. topInset becomes top padding,
            // which pushes the content down below the inset.
            var scroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(0, topInset, 0, 0),
                Margin = new Padding(0)
            };
            AttachScrollContent(scroll, content, bottomPadding);
            return scroll;
        }

        /// <summary>
        /// Finds the nearest ancestor (or the control itself) that is a wired scroll panel and
        /// queues its sync. It does nothing if the control is null or disposed, or if no wired host
        /// is found. Only the innermost host is refreshed.
        /// </summary>
        public static void RefreshScrollExtent(Control anyInTree)
        {
            if (anyInTree == null || anyInTree.IsDisposed)
                return;

            for (var node = anyInTree; node != null; node = node.Parent)
            {
                if (node is Panel p &&
                    ScrollSyncByHost.TryGetValue(p, out var state))
                {
                    state.Sync.Invoke();
                    return;
                }
            }
        }

        public static void AttachScrollContent(Panel scroll, Control content, int bottomPadding = 64)
        {
            if (scroll == null || content == null)
                return;

            // A panel that is already wired only refreshes. The content and bottomPadding given in
            // this call are ignored, and the first attachment's values remain in effect.
            if (WiredScrollHosts.TryGetValue(scroll, out _))
            {
                RefreshScrollExtent(scroll);
                return;
            }
            WiredScrollHosts.Add(scroll, WiredMarker);

            scroll.AutoScroll = true;
            // With Dock Top and AutoSize, the content height follows its children instead of the
            // panel height. The panel's scroll range comes from that difference.
            content.Dock = DockStyle.Top;
            content.AutoSize = true;
            // The table grows and shrinks with its rows and does not scroll itself, so only the
            // outer panel shows a scrollbar.
            if (content is TableLayoutPanel tlp)
            {
                tlp.AutoSize = true;
                tlp.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                tlp.AutoScroll = false;
            }

            // Content may already be a child, for example when EnsureScrollHostsReachBottom passes
            // an existing child, so it is added only when missing.
            if (!scroll.Controls.Contains(content))
                scroll.Controls.Add(content);

            var state = new ScrollSyncState();
            // The measuring pass. It is run only through QueueSync or when no handle exists, never
            // directly from an event.
            Action sync = () =>
            {
                if (scroll.IsDisposed || content.IsDisposed)
                    return;
                // Setting Width, Height or AutoScrollMinSize below can raise layout events that
                // lead back here; Busy makes any such re-entry return at once.
                if (state.Busy)
                    return;
                state.Busy = true;
                try
                {
                    // Content takes the panel's client width minus 2, with a floor of 80. For
                    // example, a 600 px client gives 598. When the vertical bar appears, the
                    // client width shrinks, SizeChanged fires and a later pass narrows the
                    // content.
                    var w = Math.Max(80, scroll.ClientSize.Width - 2);
                    if (content.Width != w)
                        content.Width = w;

                    // Grows clipped flow panels and group boxes first, so the measurement below
                    // sees their real heights.
                    ForceAutosizeSubtree(content);
                    var extent = MeasureContentExtent(content);

                    // The content height only grows in this pass; it is never reduced here.
                    if (content.Height < extent)
                        content.Height = extent;

                    // Extra space below the content so the last row is not flush with the panel
                    // edge. Extent 700 with bottomPadding 64 gives 764; a bottomPadding of 10 is
                    // raised to the floor of 24, giving 724.
                    var total = extent + Math.Max(24, bottomPadding);
                    // Writing only on change avoids a needless relayout on every pass.
                    if (scroll.AutoScrollMinSize.Height != total)
                        scroll.AutoScrollMinSize = new Size(0, total);
                }
                catch
                {
                    // ignore transient layout failures during load
                }
                finally
                {
                    // Reset in finally, so an exception swallowed above never leaves the host
                    // stuck with Busy set and ignoring every later sync.
                    state.Busy = false;
                }
            };
            // Public entry for a sync. It only queues, so a burst of resize and child events
            // collapses into one deferred pass.
            state.Sync = () =>
            {
                if (scroll.IsDisposed || content.IsDisposed)
                    return;
                QueueSync(scroll, state, sync);
            };

            ScrollSyncByHost.Add(scroll, state);
            // Resizes of the panel and children added to or removed from the content itself
            // trigger a sync. Changes deeper in the tree need RefreshScrollExtent.
            scroll.SizeChanged += (_, _) => state.Sync();
            content.ControlAdded += (_, _) => state.Sync();
            content.ControlRemoved += (_, _) => state.Sync();

            // With a handle the first sync is queued at once; otherwise it waits for
            // HandleCreated, when the layout has real sizes.
            if (scroll.IsHandleCreated)
                state.Sync();
            else
                scroll.HandleCreated += (_, _) => state.Sync();
        }

        /// <summary>
        /// Returns the lowest bottom edge, plus bottom margin, of any visible descendant in the
        /// root's coordinates, starting from the root's own actual or preferred height. For
        /// example, a child at Top 10 with preferred height 40 and bottom margin 3, inside a group
        /// at Top 200, gives 200 + 10 + 40 + 3 = 253.
        /// </summary>
        private static int MeasureContentExtent(Control root)
        {
            var max = Math.Max(root.Height, root.PreferredSize.Height);

            void Walk(Control parent, int offsetY)
            {
                foreach (Control c in parent.Controls)
                {
                    // A hidden control and its whole subtree add nothing to the extent.
                    if (!c.Visible)
                        continue;
                    // Using the larger of actual and preferred height counts children that a fixed
                    // container height has clipped.
                    var h = Math.Max(c.Height, c.PreferredSize.Height);
                    var bottom = offsetY + c.Top;
                    var end = bottom + h + c.Margin.Bottom;
                    if (end > max)
                        max = end;

                    // Children are offset by this control's Top, which is added to the running
                    // offset.
                    if (c.HasChildren)
                        Walk(c, bottom);
                }
            }

            Walk(root, 0);
            return max;
        }

        /// <summary>
        /// Tabs and dynamic custom-field rows often have Dock=Fill and no
        /// AutoScroll. Their children may be taller than their fixed container
        /// height, which leaves Save / Cancel hidden even with a scroll host.
        /// Force those known containers to grow to the real child extent.
        /// </summary>
        private static void ForceAutosizeSubtree(Control root)
        {
            // Recursion comes first, so inner containers grow before their parents are sized from
            // them.
            foreach (Control child in root.Controls)
            {
                if (child.HasChildren)
                    ForceAutosizeSubtree(child);

                switch (child)
                {
                    // Only auto-sized flow panels are grown. PerformLayout runs first so that
                    // PreferredSize reflects the current children.
                    case FlowLayoutPanel flow when flow.AutoSize:
                    {
                        flow.PerformLayout();
                        var preferred = flow.PreferredSize;
                        var needed = preferred.Height;
                        // Height only grows; a zero preferred height is ignored.
                        if (needed > 0 && flow.Height < needed)
                            flow.Height = needed;
                        break;
                    }

                    /* Custom-field section: group height was fixed from field count,
                       but rows run off the bottom of the window. Grow + switch AutoSize. */
                    case GroupBox gb:
                    {
                        // Lowest edge of the group's visible direct children, taking each child's
                        // larger actual or preferred height plus its bottom margin.
                        var extent = 0;
                        foreach (Control desc in gb.Controls)
                        {
                            if (!desc.Visible)
                                continue;
                            extent = Math.Max(extent, desc.Bottom + desc.Margin.Bottom);
                            extent = Math.Max(extent, (desc.Top + Math.Max(desc.Height, desc.PreferredSize.Height)) + desc.Margin.Bottom);
                        }
                        // Adds 28 plus the group's own padding. A last row ending at 180 with
                        // padding 3 top and 3 bottom needs 214. The need > 40 test leaves empty
                        // groups with small padding alone.
                        var need = extent + 28 + gb.Padding.Top + gb.Padding.Bottom;
                        if (need > 40 && gb.Height < need)
                        {
                            // AutoSize is turned off so that the explicit height set next is kept.
                            gb.AutoSize = false;
                            gb.Height = need;
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A plain Panel scroll host has no layout constraints; its child must
        /// still Dock Top (or not dock) or AutoSize for the vertical bar to appear.
        /// </summary>
        private static void EnsureScrollHostsReachBottom(Control root)
        {
            // Searches the whole tree for fill-docked auto-scroll panels. Each one is passed to
            // AttachScrollContent with its first child that docks None or Top or auto-sizes, using
            // the default bottom padding of 64. Any other children are not attached.
            foreach (Control c in root.Controls)
            {
                if (c is Panel panel &&
                    panel.AutoScroll &&
                    panel.Dock == DockStyle.Fill)
                {
                    foreach (Control child in panel.Controls)
                    {
                        if (child.Dock is DockStyle.None or DockStyle.Top ||
                            child.AutoSize)
                        {
                            AttachScrollContent(panel, child);
                            break;
                        }
                    }
                }

                // Recursion also enters panels that were just wired, so scroll hosts nested inside
                // them are handled too.
                if (c.HasChildren)
                    EnsureScrollHostsReachBottom(c);
            }
        }

        /// <summary>
        /// Pending stays set from posting until the callback starts, so any number of requests in
        /// between yield one sync. It is cleared before sync runs, so changes made during that pass
        /// can queue another.
        /// </summary>
        private static void QueueSync(Panel scroll, ScrollSyncState state, Action sync)
        {
            if (state.Pending)
                return;
            state.Pending = true;

            if (scroll.IsHandleCreated)
            {
                try
                {
                    scroll.BeginInvoke(new Action(() =>
                    {
                        state.Pending = false;
                        sync();
                    }));
                }
                catch (InvalidOperationException)
                {
                    // BeginInvoke throws this when it cannot post to the handle. Clearing Pending
                    // keeps later requests from being blocked forever.
                    state.Pending = false;
                }
            }
            else
            {
                // Without a handle there is no message loop to post to, so the sync runs inline.
                state.Pending = false;
                sync();
            }
        }

        /// <summary>
        /// Per-host flags. Pending means a sync is posted but has not yet run; Busy means a sync is
        /// executing right now.
        /// </summary>
        private sealed class ScrollSyncState
        {
            public bool Busy;
            public bool Pending;
            /// <summary>
            /// Starts as a no-op and is replaced by AttachScrollContent with the queuing delegate.
            /// </summary>
            public Action Sync { get; set; } = () => { };
        }

        /// <summary>
        /// A form counts as a popup if its namespace contains ".Dialogs" (case-sensitive), its type
        /// name contains "Dialog" in any case, or it has a FixedDialog border and is hidden from
        /// the taskbar.
        /// </summary>
        private static bool ShouldStyleAsPopup(Form form)
        {
            if ((form.GetType().Namespace ?? "").Contains(".Dialogs", StringComparison.Ordinal))
                return true;
            if (form.GetType().Name.Contains("Dialog", StringComparison.OrdinalIgnoreCase))
                return true;
            if (form.FormBorderStyle == FormBorderStyle.FixedDialog && !form.ShowInTaskbar)
                return true;
            return false;
        }

        private static bool IsStandardDialogAction(string text)
        {
            return text.Equals("Save", StringComparison.OrdinalIgnoreCase) ||
                   text.Equals("Cancel", StringComparison.OrdinalIgnoreCase) ||
                   text.Equals("OK", StringComparison.OrdinalIgnoreCase) ||
                   text.Equals("Close", StringComparison.OrdinalIgnoreCase) ||
                   text.Equals("Apply", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Marks the button with TagKeepText, strips any image and enforces a text-button size. A
        /// width under 100 becomes 108 and a height under 34 becomes 36, and the minimum is raised
        /// to at least 100×34.
        /// </summary>
        private static void EnsureTextActionButton(Button btn)
        {
            btn.Tag = TagKeepText;
            if (btn.Image != null)
            {
                btn.Image = null;
                // A blank text falls back to AccessibleName, which ApplyIconButton sets to the
                // tooltip label, and otherwise to "OK".
                if (string.IsNullOrWhiteSpace(btn.Text))
                    btn.Text = btn.AccessibleName is { Length: > 0 } a ? a : "OK";
            }

            btn.AutoSize = false;
            if (btn.Width < 100)
                btn.Width = 108;
            if (btn.Height < 34)
                btn.Height = 36;
            btn.MinimumSize = new Size(Math.Max(100, btn.MinimumSize.Width), Math.Max(34, btn.MinimumSize.Height));

            // Prevent any previously-sized 120×44 icon tile from being reapplied accidentally.
            if (btn.MaximumSize.Width == 0 || btn.MaximumSize.Width > 140)
                btn.MaximumSize = new Size(140, 40);
        }

        /// <summary>
        /// Recursively enlarges bottom-docked containers that hold at least one direct Button
        /// child.
        /// </summary>
        private static void EnsureBottomBars(Control root)
        {
            foreach (Control child in root.Controls)
            {
                if (child is FlowLayoutPanel flow &&
                    flow.Dock == DockStyle.Bottom &&
                    flow.Controls.OfType<Button>().Any())
                {
                    // Flow bars stay on one row. A bar shorter than 64 is set to 74, and padding
                    // is raised to at least 10 on each side and 12 at the bottom.
                    flow.WrapContents = false;
                    if (flow.Height < 64)
                        flow.Height = 74;
                    var p = flow.Padding;
                    flow.Padding = new Padding(Math.Max(10, p.Left), Math.Max(10, p.Top), Math.Max(10, p.Right), Math.Max(12, p.Bottom));
                }
                else if (child is Panel pan &&
                         pan.Dock == DockStyle.Bottom &&
                         pan.Controls.OfType<Button>().Any() &&
                         pan.Height > 0 && pan.Height < 58)
                {
                    // A plain panel is resized only when its height is between 1 and 57, so
                    // collapsed zero-height panels stay hidden.
                    pan.Height = 68;
                }

                if (child.HasChildren)
                    EnsureBottomBars(child);
            }
        }

        /// <summary>
        /// Sizes a form to the working area of the screen under the mouse cursor. With a 1366×728
        /// area, preferred 1000×900 and default minimums, width = min(1000, max(520, 1306)) = 1000
        /// and height = min(900, 688) = 688.
        /// </summary>
        public static void ApplyPopupWindowSize(
            Form form,
            int preferredWidth,
            int preferredHeight,
            int minWidth = 520,
            int minHeight = 420,
            bool allowResize = true)
        {
            if (form == null)
                return;

            var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            // The minimum width wins over the screen: with a work area 500 px wide, max(520, 440)
            // gives 520.
            var w = Math.Min(preferredWidth, Math.Max(minWidth, wa.Width - 60));
            // Height is always capped at the working area, even below minHeight.
            var h = Math.Min(Math.Max(preferredHeight, minHeight), wa.Height - 40);

            form.Width = w;
            form.Height = h;
            // Taking the smaller of each minimum and the size just set keeps MinimumSize from
            // exceeding the form's current size.
            form.MinimumSize = new Size(Math.Min(minWidth, w), Math.Min(minHeight, h));

            // Only FixedDialog forms are made resizable; other border styles are left unchanged.
            if (allowResize && form.FormBorderStyle == FormBorderStyle.FixedDialog)
            {
                form.FormBorderStyle = FormBorderStyle.Sizable;
                form.MaximizeBox = true;
                form.MinimizeBox = false;
            }
        }

        /// <summary>
        /// Returns a 78 px bottom-docked bar holding a two-column table. The left column takes the
        /// remaining width and holds the secondary buttons; the right column is fixed at 260 px and
        /// holds Cancel and the primary button, each 108×36. Two buttons plus the 8 px gap use 224
        /// px of that column.
        /// </summary>
        public static Panel BuildStandardFooter(Button primaryBtn, Button cancelBtn, params Button[] secondaryLeft)
        {
            primaryBtn.Tag = TagKeepText;
            cancelBtn.Tag = TagKeepText;
            primaryBtn.AutoSize = cancelBtn.AutoSize = false;
            primaryBtn.Size = new Size(108, 36);
            cancelBtn.Size = new Size(108, 36);
            primaryBtn.MinimumSize = new Size(100, 34);
            cancelBtn.MinimumSize = new Size(100, 34);
            primaryBtn.MaximumSize = new Size(120, 40);
            cancelBtn.MaximumSize = new Size(120, 40);
            primaryBtn.Margin = new Padding(8, 0, 0, 0);
            cancelBtn.Margin = new Padding(0);

            var right = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = false,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            // Cancel is added first, so the left-to-right flow places the primary button on its
            // right, 8 px apart through the primary's left margin.
            right.Controls.Add(cancelBtn);
            right.Controls.Add(primaryBtn);

            var left = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = false,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };

            // Null entries are skipped. Secondary buttons are tagged PlainToolButton, which
            // StyleSaveCancelOnForm skips, so a later pass will not resize them even if their text
            // is Close.
            foreach (var extra in secondaryLeft)
            {
                if (extra == null)
                    continue;
                extra.Tag = "PlainToolButton";
                extra.AutoSize = true;
                extra.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                extra.MinimumSize = new Size(110, 34);
                extra.Margin = new Padding(0, 0, 8, 0);
                extra.Padding = new Padding(10, 4, 10, 4);
                extra.TextAlign = ContentAlignment.MiddleCenter;
                left.Controls.Add(extra);
            }

            var footer = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(12, 12, 12, 14),
                Margin = new Padding(0)
            };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 260F));
            footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            footer.Controls.Add(left, 0, 0);
            footer.Controls.Add(right, 1, 0);

            var bar = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 78,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            // Draws a 1 px separator line along the top edge of the bar on every paint.
            bar.Paint += (_, e) =>
            {
                using var pen = new Pen(Color.FromArgb(198, 210, 222), 1);
                e.Graphics.DrawLine(pen, 0, 0, bar.Width, 0);
            };
            bar.Controls.Add(footer);
            return bar;
        }

        /// <summary>
        /// Replaces a text Save button with a labeled icon button so every create/edit
        /// dialog has the same Save affordance (including popups armed before this pass ran).
        /// </summary>
        public static void StyleAsSaveButton(Button btn)
        {
            // Null is ignored. The result is tagged TagIconSave, so later StyleSaveCancelOnForm
            // passes leave the tile alone.
            if (btn == null)
                return;
            ApplyIconButton(
                btn,
                CreateSaveIcon(),
                "Save",
                TagIconSave,
                Color.FromArgb(232, 245, 233),
                Color.FromArgb(46, 125, 50));
        }

        /// <summary>Large colored button for invoice detail / standalone report footers.</summary>
        public static Button CreateInvoiceActionButton(
            string tooltip,
            Image icon,
            Color? back = null)
        {
            // Icon-only 44×42 tile tagged TagIconAction, so StyleSaveCancelOnForm skips it. The
            // given image is assigned as is, and the label is shown only as a tooltip.
            var b = new Button
            {
                Text = "",
                Tag = TagIconAction,
                Size = new Size(44, 42),
                MinimumSize = new Size(44, 42),
                AutoSize = false,
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                BackColor = back ?? Color.FromArgb(236, 239, 244),
                Margin = new Padding(0, 0, 8, 0),
                Cursor = Cursors.Hand,
                Image = icon,
                ImageAlign = ContentAlignment.MiddleCenter,
                TextImageRelation = TextImageRelation.Overlay
            };
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.BorderColor = Color.FromArgb(180, 188, 200);
            SharedTip.SetToolTip(b, tooltip);
            return b;
        }

        /// <summary>
        /// Clears the text and sets a fixed 48×42 tile that can grow to at most 56×48. The hover
        /// and pressed colours are the back colour lightened by 8% and darkened by 6%. The label is
        /// kept as the tooltip and the AccessibleName.
        /// </summary>
        private static void ApplyIconButton(
            Button btn,
            Image icon,
            string tooltip,
            string tag,
            Color back,
            Color border)
        {
            btn.Tag = tag;
            btn.Text = "";
            btn.Image = icon;
            btn.ImageAlign = ContentAlignment.MiddleCenter;
            btn.TextImageRelation = TextImageRelation.Overlay;
            // Fixed compact tile — never PreferredSize growth (avoids 2 tiny disks per dialog)
            btn.AutoSize = false;
            btn.Size = new Size(48, 42);
            btn.MinimumSize = new Size(48, 42);
            btn.MaximumSize = new Size(56, 48);
            btn.Padding = new Padding(0);
            btn.Margin = new Padding(6, 2, 6, 2);
            btn.FlatStyle = FlatStyle.Flat;
            btn.UseVisualStyleBackColor = false;
            btn.BackColor = back;
            btn.ForeColor = border;
            btn.Cursor = Cursors.Hand;
            btn.FlatAppearance.BorderSize = 1;
            btn.FlatAppearance.BorderColor = border;
            btn.FlatAppearance.MouseOverBackColor = ControlPaint.Light(back, 0.08F);
            btn.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(back, 0.06F);
            SharedTip.SetToolTip(btn, tooltip);
            btn.AccessibleName = tooltip;
        }

        /// <summary>
        /// Lazily yields every Button in pre-order. It also descends into the buttons themselves,
        /// since any control can have children.
        /// </summary>
        private static IEnumerable<Button> EnumerateButtons(Control root)
        {
            foreach (Control c in root.Controls)
            {
                if (c is Button b)
                    yield return b;
                foreach (var nested in EnumerateButtons(c))
                    yield return nested;
            }
        }

        /// <summary>
        /// Returns a new bitmap that the caller owns. At size 22 the disk body is the rectangle (2,
        /// 3, 17, 16); the light label band starts 4 px in and 3 px down and covers 38% of the body
        /// height.
        /// </summary>
        public static Image CreateSaveIcon(int size = 22)
        {
            var bmp = new Bitmap(size, size);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            var m = 2f;
            using var dark = new SolidBrush(Color.FromArgb(46, 125, 50));
            using var light = new SolidBrush(Color.FromArgb(232, 245, 233));
            using var pen = new Pen(Color.FromArgb(27, 94, 32), 1.4f);
            // floppy disk
            var r = new RectangleF(m, m + 1f, size - m * 2 - 1, size - m * 2 - 2);
            g.FillRectangle(dark, r);
            g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
            g.FillRectangle(light, r.X + 4f, r.Y + 3f, r.Width - 8f, r.Height * 0.38f);
            g.FillRectangle(Brushes.White, r.X + r.Width * 0.55f, r.Y + r.Height * 0.55f, r.Width * 0.28f, r.Height * 0.32f);
            return bmp;
        }

        /// <summary>
        /// Two red diagonals inset 5 px from each corner; at size 22 they run from (5,5) to (17,17)
        /// and from (17,5) to (5,17).
        /// </summary>
        public static Image CreateCloseIcon(int size = 22)
        {
            var bmp = new Bitmap(size, size);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using var pen = new Pen(Color.FromArgb(198, 40, 40), 2.6f)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round
            };
            var p = 5f;
            g.DrawLine(pen, p, p, size - p, size - p);
            g.DrawLine(pen, size - p, p, p, size - p);
            return bmp;
        }

        public static Image CreateUploadIcon(int size = 20)
        {
            var bmp = new Bitmap(size, size);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using var pen = new Pen(Color.FromArgb(25, 118, 210), 2f)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round
            };
            using var brush = new SolidBrush(Color.FromArgb(25, 118, 210));
            float cx = size / 2f;
            g.DrawLine(pen, cx, size - 4, cx, 7);
            g.DrawLine(pen, cx, 7, cx - 5, 12);
            g.DrawLine(pen, cx, 7, cx + 5, 12);
            g.DrawLine(pen, 4, size - 4, size - 4, size - 4);
            return bmp;
        }

        /// <summary>
        /// Eye shape: an elliptical outline 3 px in from the sides and 6 px in from the top and
        /// bottom (14×8 at size 20), with a 5 px filled pupil at the centre.
        /// </summary>
        public static Image CreateViewIcon(int size = 20)
        {
            var bmp = new Bitmap(size, size);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using var pen = new Pen(Color.FromArgb(55, 71, 79), 1.8f);
            using var fill = new SolidBrush(Color.FromArgb(55, 71, 79));
            var path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddEllipse(3, 6, size - 6, size - 12);
            g.DrawPath(pen, path);
            g.FillEllipse(fill, size / 2f - 2.5f, size / 2f - 2.5f, 5f, 5f);
            return bmp;
        }

        /// <summary>
        /// The lens is a fixed 11 px circle at (2,2) with a plus sign centred at 7.5, so only the
        /// handle, which runs to size − 3, scales with size.
        /// </summary>
        public static Image CreateZoomIcon(int size = 20)
        {
            var bmp = new Bitmap(size, size);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using var pen = new Pen(Color.FromArgb(69, 90, 100), 2f)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round
            };
            g.DrawEllipse(pen, 2, 2, 11, 11);
            g.DrawLine(pen, 12, 12, size - 3, size - 3);
            g.DrawLine(pen, 5.5f, 7.5f, 9.5f, 7.5f);
            g.DrawLine(pen, 7.5f, 5.5f, 7.5f, 9.5f);
            return bmp;
        }

        /// <summary>
        /// Downward arrow: a stem from y 3 down to size − 8, head strokes 5 px to each side and the
        /// same base line as the upload icon.
        /// </summary>
        public static Image CreateDownloadIcon(int size = 20)
        {
            var bmp = new Bitmap(size, size);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using var pen = new Pen(Color.FromArgb(2, 119, 189), 2f)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round
            };
            float cx = size / 2f;
            g.DrawLine(pen, cx, 3, cx, size - 8);
            g.DrawLine(pen, cx, size - 8, cx - 5, size - 13);
            g.DrawLine(pen, cx, size - 8, cx + 5, size - 13);
            g.DrawLine(pen, 4, size - 4, size - 4, size - 4);
            return bmp;
        }

        /// <summary>
        /// Bin outline: a lid line at y 6 with two short handles, a body of (size − 12)×(size − 9)
        /// starting at (6,6) and three vertical ribs; at size 20 the body is 8×11.
        /// </summary>
        public static Image CreateDeleteIcon(int size = 20)
        {
            var bmp = new Bitmap(size, size);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using var pen = new Pen(Color.FromArgb(183, 28, 28), 1.8f)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round
            };
            g.DrawLine(pen, 5, 6, size - 5, 6);
            g.DrawLine(pen, 7, 6, 8, 4);
            g.DrawLine(pen, size - 7, 6, size - 8, 4);
            g.DrawRectangle(pen, 6, 6, size - 12, size - 9);
            g.DrawLine(pen, 9, 9, 9, size - 5);
            g.DrawLine(pen, size / 2f, 9f, size / 2f, size - 5);
            g.DrawLine(pen, size - 9, 9, size - 9, size - 5);
            return bmp;
        }
    }
}
