/*
 * Builds the settings form's Security tab for remembered sign-in, creates setting tabs on demand,
 * draws a coloured button strip over the tabs, and filters setting rows by a search box. Deferred
 * key/value rows in _deferredTabRows become label/editor rows in the tab's table when a tab is
 * selected, or all at once when a search query needs every row. The search walks every
 * TableLayoutPanel on each captured page and hides rows that do not match. It counts the hits and
 * may switch to a tab that has one. The remember-login flow runs from the checkbox handler through
 * a confirmation, a setup dialog, a server sign-in check and RememberedLoginStore, while
 * RefreshRememberLoginUi re-syncs the controls under _suppressRememberEvents.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using ClosedXML.Excel;

namespace PelleVo.UI.Forms;

    public sealed partial class SettingsFormErp : Form
    {
        /// <summary>
        /// Can be called more than once: if a tab titled Security already exists, it only refreshes
        /// that tab's state. Otherwise it builds a four-row table (checkbox, days, status,
        /// explanation), adds the page, stores the three live controls in fields and refreshes
        /// them.
        /// </summary>
        private void EnsureSecurityTab()
        {
            foreach (TabPage t in _tabs.TabPages)
            {
                if (TabTitle(t).Equals("Security", StringComparison.OrdinalIgnoreCase))
                {
                    RefreshRememberLoginUi();
                    return;
                }
            }

            // The Tag is set up front because the search filter reads page.Tag as the category
            // name and only falls back to parsing page.Text when the Tag is empty.
            var page = new TabPage("Security") { Tag = "Security" };
            var scroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true
            };
            var table = CreateSettingsTable();
            int rowIdx = 0;

            var lblRemember = new Label
            {
                Text = "Remember login",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 8, 8, 3)
            };
            var chkRemember = new CheckBox
            {
                Text = "Remember my login on this computer (auto sign-in)",
                AutoSize = true,
                Margin = new Padding(3, 8, 3, 8)
            };
            // The handler is wired before _chkRememberLogin is assigned. Until then it returns on
            // the null field check, and later refreshes set Checked under the suppress flag.
            chkRemember.CheckedChanged += ChkRememberLogin_CheckedChanged;
            AddStandardSettingsRow(table, ref rowIdx, lblRemember, chkRemember);

            var lblDays = new Label
            {
                Text = "Remember for",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 6, 8, 3)
            };
            var daysFlow = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0)
            };
            // The range is 1 to 365 days, with 30 as the default. This value seeds the setup
            // dialog, and stored entries are clamped into the same range when shown.
            var numDays = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 365,
                Value = 30,
                Width = 70
            };
            var lblDaysHint = new Label
            {
                Text = "days (applies when you enable it)",
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(8, 5, 0, 0)
            };
            daysFlow.Controls.Add(numDays);
            daysFlow.Controls.Add(lblDaysHint);
            AddStandardSettingsRow(table, ref rowIdx, lblDays, daysFlow);

            var lblStatus = new Label
            {
                Text = "Status",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 10, 8, 3)
            };
            var lblStatusValue = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Margin = new Padding(3, 8, 3, 4)
            };
            AddStandardSettingsRow(table, ref rowIdx, lblStatus, lblStatusValue);

            var lblSecHint = new Label
            {
                Text = "About",
                AutoSize = true,
                Anchor = AnchorStyles.Left | AnchorStyles.Top,
                Margin = new Padding(3, 6, 8, 3)
            };
            var secHint = new Label
            {
                Text = "The password is encrypted with Windows Data Protection and is valid only on this computer for your Windows login — it cannot be copied to another PC or Windows account. Anyone who can open this Windows account will be able to sign in as you. When the remember period ends, the stored password is removed automatically and you must sign in again.",
                AutoSize = true,
                MaximumSize = new Size(560, 0),
                ForeColor = Color.DimGray,
                Margin = new Padding(3, 6, 3, 10)
            };
            AddStandardSettingsRow(table, ref rowIdx, lblSecHint, secHint);

            scroll.Controls.Add(table);
            page.Controls.Add(scroll);
            _tabs.TabPages.Add(page);

            // RefreshRememberLoginUi returns early while any of these three fields is null, so
            // they must be assigned before the call below.
            _chkRememberLogin = chkRemember;
            _numRememberDays = numDays;
            _lblRememberStatus = lblStatusValue;
            RefreshRememberLoginUi();
        }

        /// <summary>
        /// Reflects RememberedLoginStore on the controls. A stored entry ticks the box, locks the
        /// days input to the stored days and shows the user, the local expiry date and the days
        /// left in green. No entry unticks the box, unlocks the days input and shows a grey notice.
        /// </summary>
        private void RefreshRememberLoginUi()
        {
            if (_chkRememberLogin == null || _numRememberDays == null || _lblRememberStatus == null) return;

            // Setting Checked here raises CheckedChanged. The flag makes that handler return, so a
            // refresh never clears or re-saves the stored login. The finally block resets the flag
            // even if TryLoad throws.
            _suppressRememberEvents = true;
            try
            {
                var entry = RememberedLoginStore.TryLoad(out _);
                if (entry != null)
                {
                    _chkRememberLogin.Checked = true;
                    _numRememberDays.Enabled = false;
                    // NumericUpDown.Value throws when given a value outside Minimum/Maximum.
                    // Clamping keeps a stored day count such as 400 at 365.
                    _numRememberDays.Value = Math.Clamp(entry.Days, _numRememberDays.Minimum, _numRememberDays.Maximum);
                    var daysLeft = entry.ExpiresUtc - DateTime.UtcNow;
                    // Ceiling counts a partial day as a full one. 36 hours remaining is 1.5 days
                    // and is shown as "2 days left"; 10 hours is 0.42 days and is shown as "1 day
                    // left".
                    int left = (int)Math.Ceiling(daysLeft.TotalDays);
                    _lblRememberStatus.Text =
                        $"Remembered for {entry.UserName} until {entry.ExpiresUtc.ToLocalTime():dd-MMM-yyyy} ({left} day{(left == 1 ? "" : "s")} left)";
                    _lblRememberStatus.ForeColor = Color.FromArgb(0, 128, 80);
                }
                else
                {
                    _chkRememberLogin.Checked = false;
                    _numRememberDays.Enabled = true;
                    _lblRememberStatus.Text = "Not enabled — you will sign in normally each time.";
                    _lblRememberStatus.ForeColor = Color.DimGray;
                }
            }
            finally
            {
                _suppressRememberEvents = false;
            }
        }

        /// <summary>
        /// Unticking removes the stored login at once. Ticking saves only after a warning, the
        /// setup dialog and a successful server sign-in. Each cancel or failure path calls
        /// RefreshRememberLoginUi, which unticks the box again because nothing is stored.
        /// </summary>
        private async void ChkRememberLogin_CheckedChanged(object? sender, EventArgs e)
        {
            // Returns during programmatic refreshes and before the Security tab fields exist.
            if (_suppressRememberEvents || _chkRememberLogin == null || _numRememberDays == null) return;

            if (!_chkRememberLogin.Checked)
            {
                RememberedLoginStore.Clear();
                RefreshRememberLoginUi();
                MessageBox.Show(this, "Remembered login removed from this computer.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // MessageBoxDefaultButton.Button2 makes Cancel the default, so pressing Enter
            // declines.
            var confirm = MessageBox.Show(this,
                "Your login password will be stored on THIS computer, encrypted with Windows Data Protection.\n\n" +
                "• Anyone who can open this Windows account will be able to sign in as you.\n" +
                "• The stored password is removed automatically when the remember period ends.\n\n" +
                "This is at your own risk. Enable Remember login?",
                "Remember login — warning",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2);

            if (confirm != DialogResult.OK)
            {
                RefreshRememberLoginUi();
                return;
            }

            // The dialog is seeded with the session user and the chosen days. What gets saved is
            // dlg.UserName, dlg.Password and dlg.Days, not the numeric box.
            using var dlg = new RememberLoginSetupDialog(SessionContext.UserName, (int)_numRememberDays.Value);
            if (dlg.ShowDialog(this) != DialogResult.OK)
            {
                RefreshRememberLoginUi();
                return;
            }

            // Input is blocked while the sign-in check runs. The finally block's ExitFormBusy
            // pairs with this on success, failure and exception paths.
            SetFormBusy("Verifying password…");
            try
            {
                var auth = new PelleVo.Services.AuthService(_api);
                // The credentials are verified by a full LoginAsync against the API, and its third
                // result is discarded. ConfigureAwait(true) resumes on the UI thread, which the
                // MessageBox and control updates below require.
                var (ok, err, _) = await auth.LoginAsync(dlg.UserName, dlg.Password, CancellationToken.None).ConfigureAwait(true);
                if (!ok)
                {
                    MessageBox.Show(this, "Password not saved — sign-in failed: " + err, Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // The refresh unticks the box, because nothing was saved.
                    RefreshRememberLoginUi();
                    return;
                }

                // Save happens only after a successful sign-in, so a rejected password is never
                // stored.
                RememberedLoginStore.Save(dlg.UserName, dlg.Password, dlg.Days);
                RefreshRememberLoginUi();
                MessageBox.Show(this,
                    $"Login will be remembered on this computer for {dlg.Days} days. " +
                    "It is removed automatically when the period ends.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Exceptions from LoginAsync or Save land here. The refresh then shows whatever
                // the store actually holds.
                MessageBox.Show(this, "Could not verify the password: " + ex.Message, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                RefreshRememberLoginUi();
            }
            finally
            {
                ExitFormBusy();
            }
        }

        /// <summary>
        /// SetFormBusy and ExitFormBusy must be used as a pair. Each one switches both the wait
        /// cursor and the FormBusy overlay.
        /// </summary>
        private void SetFormBusy(string message)
        {
            UseWaitCursor = true;
            FormBusy.Enter(this, message, blockInput: true);
        }

        private void ExitFormBusy()
        {
            UseWaitCursor = false;
            FormBusy.Exit(this);
        }

        /// <summary>
        /// Returns true only for a tab that is not built yet and whose deferred rows include the
        /// BusinessTimeZone key. This lets the time zone list be loaded before that editor is
        /// created. Built or unknown tabs return false.
        /// </summary>
        private bool TabNeedsTimeZones(string name)
        {
            if (_builtSettingTabs.Contains(name)) return false;
            if (!_deferredTabRows.TryGetValue(name, out var rows)) return false;
            foreach (var r in rows)
            {
                if (r.Key.Equals("BusinessTimeZone", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the selected tab. "Company profile" takes its own path. Other tabs may first wait
        /// for time zones and are then materialized.
        /// </summary>
        private async Task EnsureSelectedTabBuiltAsync()
        {
            if (IsDisposed || _suspendTabBuild) return;
            // Each call takes a new serial, and stale calls drop out after awaiting. For example,
            // tab A gets serial 5 and starts loading time zones, then tab B is selected and gets
            // serial 6. When A's load finishes, 5 != 6, so A is not built by that call.
            var serial = Interlocked.Increment(ref _tabBuildSerial);
            var page = _tabs.SelectedTab;
            if (page == null) return;

            var name = TabTitle(page);
            if (name.Equals("Company profile", StringComparison.OrdinalIgnoreCase))
            {
                await EnsureCompanyProfileTabAsync().ConfigureAwait(true);
                return;
            }

            if (serial != _tabBuildSerial || IsDisposed) return;

            if (TabNeedsTimeZones(name))
                await LoadTimeZonesAsync().ConfigureAwait(true);

            // This is the check that matters after the time zone await. The form may also have
            // been disposed meanwhile.
            if (serial != _tabBuildSerial || IsDisposed) return;

            MaterializeSettingTab(name);
        }

        /// <summary>
        /// Works in two phases. First it builds the company/UPI controls from _lazyMerged once,
        /// under _companyProfileBuilt. Then it loads the profile, bank accounts, signature and logo
        /// once, with _companyAuxLoading preventing overlapping loads and _companyAuxLoaded marking
        /// completion.
        /// </summary>
        private async Task EnsureCompanyProfileTabAsync()
        {
            if (_lazyMerged == null || IsDisposed) return;
            if (!_companyProfileBuilt)
            {
                EnsureUpiTab(_lazyMerged);
                _companyProfileBuilt = true;
            }

            if (_companyAuxLoaded || _companyAuxLoading) return;
            _companyAuxLoading = true;
            // This snapshot of _settingsLoadGen is compared after each await. If a settings reload
            // changed the generation meanwhile, the fetched results are not applied.
            int gen = _settingsLoadGen;
            UseWaitCursor = true;
            FormBusy.Enter(this, "Loading…", blockInput: true);
            try
            {
                // Both requests start before the await, so they run concurrently. Task.WhenAll
                // rethrows a failure from either one, and it propagates after the finally block
                // runs.
                var profileTask = _api.GetAsync("/business/profile");
                var banksTask = _api.GetAsync("/business/bank-accounts");
                await Task.WhenAll(profileTask, banksTask).ConfigureAwait(true);
                if (gen != _settingsLoadGen || IsDisposed) return;
                ApplyBusinessProfileFromResponse(profileTask.Result);
                BindBankAccountsGrid(banksTask.Result);
                await Task.WhenAll(RefreshSignaturePreviewAsync(), RefreshLogoPreviewAsync()).ConfigureAwait(true);
                if (gen != _settingsLoadGen || IsDisposed) return;
                // Business is checked with HasValue before the logo-print checkbox state is
                // updated.
                var biz = SessionContext.Bootstrap?.Business;
                if (biz.HasValue)
                    UpdateLogoPrintCheckboxState(biz);
                _companyAuxLoaded = true;
            }
            finally
            {
                // If the load did not finish (stale generation, disposal or an exception), the
                // loading flag is cleared so a later selection can retry. After a success the flag
                // stays set, but _companyAuxLoaded already short-circuits further calls.
                if (!_companyAuxLoaded)
                    _companyAuxLoading = false;
                if (!IsDisposed)
                    UseWaitCursor = false;
                // Runs even when the form is disposed, pairing with the FormBusy.Enter above.
                FormBusy.Exit(this);
            }
        }

        /// <summary>
        /// Builds every deferred tab synchronously so that search can see every row. The loop walks
        /// a copied list of keys. If the company profile tab is unbuilt, it is built here and its
        /// data load is started without awaiting it.
        /// </summary>
        private void MaterializeAllDeferredTabs()
        {
            foreach (var name in _deferredTabRows.Keys.ToList())
                MaterializeSettingTab(name);
            if (!_companyProfileBuilt && _lazyMerged != null)
            {
                EnsureUpiTab(_lazyMerged);
                _companyProfileBuilt = true;
                _ = EnsureCompanyProfileTabAsync();
            }
        }

        /// <summary>
        /// Turns the group's deferred key/value rows into label/editor rows in the table registered
        /// in _tabTables. _builtSettingTabs.Add both tests and marks the group, so a second call
        /// returns at once. A group is marked even when its rows or table are missing.
        /// </summary>
        private void MaterializeSettingTab(string group)
        {
            if (string.IsNullOrWhiteSpace(group)) return;
            if (!_builtSettingTabs.Add(group)) return;
            if (!_deferredTabRows.TryGetValue(group, out var rows)) return;
            if (!_tabTables.TryGetValue(group, out var table)) return;

            // Layout is suspended on the table and its parent while two controls per row are
            // added, so layout runs once at the end rather than after every add.
            var parent = table.Parent;
            parent?.SuspendLayout();
            table.SuspendLayout();
            try
            {
                // Row i puts the label in column 0 and the editor in column 1, each tagged with
                // the setting key. The search filter and WireDuplicateBillSettingVisibility read
                // rows by these columns.
                table.RowCount = rows.Count;
                for (var i = 0; i < rows.Count; i++)
                {
                    var kv = rows[i];
                    table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                    var lbl = new Label
                    {
                        Text = FriendlyLabel(kv.Key),
                        AutoSize = true,
                        Anchor = AnchorStyles.Left,
                        Padding = new Padding(0, 6, 8, 0),
                        Tag = kv.Key
                    };
                    // The editor is disabled when SettingPermissionHelper.CanWriteKey refuses the
                    // key. _editors is keyed by setting key, so a later editor with the same key
                    // replaces the earlier entry.
                    var ed = CreateEditor(kv.Key, kv.Value);
                    ed.Dock = DockStyle.Fill;
                    ed.Tag = kv.Key;
                    if (!SettingPermissionHelper.CanWriteKey(kv.Key))
                        ed.Enabled = false;
                    table.Controls.Add(lbl, 0, i);
                    table.Controls.Add(ed, 1, i);
                    _editors[kv.Key] = ed;
                }
            }
            finally
            {
                parent?.ResumeLayout(performLayout: true);
                table.ResumeLayout(performLayout: true);
            }

            // Runs after each tab build. It does nothing until both duplicate-bill editors exist
            // in _editors.
            WireDuplicateBillSettingVisibility();
            if (group.Equals("Billing", StringComparison.OrdinalIgnoreCase) && _lazyMerged != null)
                EnsureBillingTabFooter(_lazyMerged);

            // The invoice template load is started without awaiting while _invoiceTemplatesLoaded
            // is false.
            if (!_invoiceTemplatesLoaded)
                _ = LoadInvoiceTemplatesAsync();
        }

        /// <summary>Top header palette strip: one `Button` per TabPage.</summary>
        private void WireSettingsTabStrip()
        {
            // The strip is built by a full rebuild.
            RebuildSettingsTabStrip();
        }

        /// <summary>
        /// Clears the strip and creates one button per TabPage in the current order. Colours cycle
        /// through the palette by index: with four palette colours, the fifth tab reuses the first.
        /// Selection borders are synced at the end.
        /// </summary>
        private void RebuildSettingsTabStrip()
        {
            _tabStrip.SuspendLayout();
            _tabStrip.Controls.Clear();
            var idx = 0;
            foreach (TabPage page in _tabs.TabPages)
            {
                var face = AppSettingsTabHeaderPalette[idx % AppSettingsTabHeaderPalette.Length];
                var btn = new Button
                {
                    Text = page.Text,
                    AutoSize = true,
                    MinimumSize = new Size(160, 36),
                    Height = 36,
                    FlatStyle = FlatStyle.Flat,
                    ForeColor = Color.White,
                    BackColor = face,
                    Margin = new Padding(0, 0, 6, 6),
                    Tag = page,
                    Cursor = Cursors.Hand,
                    UseVisualStyleBackColor = false
                };
                // The border starts in the face colour so an unselected button looks borderless.
                // SyncSettingsTabStripSelection recolours the selected one.
                btn.FlatAppearance.BorderSize = 2;
                btn.FlatAppearance.BorderColor = face;
                btn.FlatAppearance.MouseOverBackColor = ControlPaint.Light(face);
                btn.AccessibleDescription = "settings-category-tab";
                // The local function captures this iteration's page, so each button selects its
                // own page. It also checks that the page is still in the tab control.
                void SelectPage(object? _, EventArgs _2)
                {
                    if (_tabs.TabPages.Contains(page))
                        _tabs.SelectedTab = page;
                }
                btn.Click += SelectPage;
                _tabStrip.Controls.Add(btn);
                idx++;
            }

            _tabStrip.ResumeLayout(performLayout: true);
            SyncSettingsTabStripSelection();
        }

        /// <summary>
        /// Compares each button's TabPage Tag with SelectedTab. The selected button gets a
        /// light-gold border and the others fall back to their own BackColor. Other controls are
        /// skipped.
        /// </summary>
        private void SyncSettingsTabStripSelection()
        {
            if (_tabStrip.IsDisposed) return;
            foreach (Control c in _tabStrip.Controls.OfType<Control>())
            {
                if (c is not Button btn || btn.Tag is not TabPage page) continue;
                bool sel = _tabs.SelectedTab == page;
                btn.FlatAppearance.BorderColor = sel
                    ? Color.FromArgb(255, 214, 120)
                    : btn.BackColor;
            }
        }

        /// <summary>
        /// After trimming, accepts "true"/"false" in any case and "1"/"0". For example, " TRUE "
        /// gives true. A missing key or any other text such as "yes" returns the fallback.
        /// </summary>
        private static bool ReadMergedBool(IReadOnlyDictionary<string, string> merged, string key, bool fallback)
        {
            if (!merged.TryGetValue(key, out var raw)) return fallback;
            raw = raw.Trim();
            if (raw.Equals("true", StringComparison.OrdinalIgnoreCase) || raw == "1") return true;
            if (raw.Equals("false", StringComparison.OrdinalIgnoreCase) || raw == "0") return false;
            return fallback;
        }

        /// <summary>
        /// While duplicate bills are allowed (box ticked), the "show billed party" editor and its
        /// label are disabled; unticking enables them. This requires the allow editor to be a
        /// CheckBox and the show editor to sit in a TableLayoutPanel. Its label is found in column
        /// 0 of the same row.
        /// </summary>
        private void WireDuplicateBillSettingVisibility()
        {
            if (!_editors.TryGetValue("AllowDuplicateBillSameDayPerParty", out var allowCtrl))
                return;
            if (allowCtrl is not CheckBox allowCheck)
                return;
            if (!_editors.TryGetValue("ShowBilledPartyWhenDuplicateNotAllowed", out var showCtrl))
                return;
            if (showCtrl.Parent is not TableLayoutPanel tlp)
                return;

            var pos = tlp.GetPositionFromControl(showCtrl);
            var showLabel = tlp.GetControlFromPosition(0, pos.Row);

            void ApplyVisibility()
            {
                var on = !allowCheck.Checked;
                showCtrl.Enabled = on;
                if (showLabel != null)
                    showLabel.Enabled = on;
            }

            allowCheck.CheckedChanged += (_, _) => ApplyVisibility();
            ApplyVisibility();
        }

        /// <summary>
        /// A non-empty query first builds all deferred tabs so unbuilt rows can match. Every row of
        /// every settings table is matched by case-insensitive substring against its search text,
        /// and non-matching rows are hidden. The hit count goes to the status label and may trigger
        /// a tab switch.
        /// </summary>
        private void ApplySettingsSearchFilter()
        {
            var q = (_txtSearch.Text ?? "").Trim();
            var hasQ = q.Length > 0;
            if (hasQ)
                MaterializeAllDeferredTabs();
            var visibleMatchTotal = 0;
            // Focus and caret are captured before rows are built and hidden, because those changes
            // can move focus. They are restored in the queued action below.
            var focusRestore = _txtSearch.Focused;
            var caret = _txtSearch.SelectionStart;
            var selLen = _txtSearch.SelectionLength;

            // The page list is captured only while it is empty. The loop then walks this captured
            // list, not _tabs.TabPages.
            if (_allSettingTabs.Count == 0)
            {
                foreach (TabPage tp in _tabs.TabPages)
                    _allSettingTabs.Add(tp);
            }

            TabPage? firstTabWithHit = null;
            var selectedTabRetains = false;
            var selBefore = _tabs.SelectedTab;

            foreach (var page in _allSettingTabs)
            {
                var matches = 0;
                // The category name comes from Tag, or else from the page text with a trailing "
                // (...)" removed, so "Billing (12)" becomes "Billing". It is written back to Tag
                // for later runs. iBracket > 0 requires some text before the bracket.
                string categoryDisplayName = page.Tag as string ?? "";
                if (string.IsNullOrEmpty(categoryDisplayName))
                {
                    categoryDisplayName = page.Text ?? "";
                    var iBracket = categoryDisplayName.LastIndexOf(" (", StringComparison.Ordinal);
                    if (iBracket > 0 && categoryDisplayName.EndsWith(')'))
                        categoryDisplayName = categoryDisplayName.Substring(0, iBracket);
                    page.Tag = categoryDisplayName;
                }

                foreach (var table in EnumerateSettingsTables(page))
                {
                    for (var r = 0; r < table.RowCount; r++)
                    {
                        var lab = table.GetControlFromPosition(0, r);
                        var ed = table.GetControlFromPosition(1, r);
                        if (lab == null && ed == null)
                            continue;

                        string haystack;
                        // Search text is cached per label control, including the category at the
                        // time it was cached. Rows with no label rebuild it on every run.
                        if (lab != null && _searchHaystackCache.TryGetValue(lab, out var cached))
                            haystack = cached;
                        else
                        {
                            haystack = BuildSettingsSearchHaystack(categoryDisplayName, lab, ed);
                            if (lab != null)
                                _searchHaystackCache[lab] = haystack;
                        }

                        var match = !hasQ || haystack.Contains(q, StringComparison.OrdinalIgnoreCase);
                        // With an empty query, the show-billed-party row stays hidden while
                        // duplicates are allowed. With a query, that row follows the text match
                        // alone.
                        if (!hasQ && ed != null
                            && string.Equals(ed.Tag as string, "ShowBilledPartyWhenDuplicateNotAllowed", StringComparison.OrdinalIgnoreCase)
                            && _editors.TryGetValue("AllowDuplicateBillSameDayPerParty", out var allowDupCtrl)
                            && allowDupCtrl is CheckBox allowDupHost
                            && allowDupHost.Checked)
                        {
                            match = false;
                        }

                        if (lab != null)
                            lab.Visible = match;
                        if (ed != null)
                            ed.Visible = match;
                        if (match)
                            matches++;
                    }
                }

                // Looks for a Panel tagged BillingSequenceFooter one level inside a top-level
                // Panel of the page. It is shown for an empty query, a query containing "reset" or
                // "sequence", or a query that is a substring of the fixed phrase, such as "pay" or
                // "invoice". Each visible footer counts as one match.
                foreach (Control rootChild in page.Controls)
                {
                    if (rootChild is not Panel panel) continue;
                    foreach (Control inner in panel.Controls)
                    {
                        if (inner is not Panel footerPanel)
                            continue;
                        if (!"BillingSequenceFooter".Equals(footerPanel.Tag as string, StringComparison.Ordinal))
                            continue;
                        var footerMatch = !hasQ
                            || q.Contains("reset", StringComparison.OrdinalIgnoreCase)
                            || q.Contains("sequence", StringComparison.OrdinalIgnoreCase)
                            || "reset invoice payment sequence billing".Contains(q, StringComparison.OrdinalIgnoreCase);
                        footerPanel.Visible = footerMatch;
                        if (footerMatch)
                            matches++;
                    }
                }

                visibleMatchTotal += matches;
                if (matches > 0)
                {
                    firstTabWithHit ??= page;
                    if (ReferenceEquals(page, selBefore))
                        selectedTabRetains = true;
                }
            }

            // Examples: 1 hit gives "1 match", 3 hits give "3 matches", 0 hits with a query give
            // "No matches", and an empty query clears the label.
            _lblSearchStatus.Text = !hasQ ? ""
                : visibleMatchTotal > 0 ? $"{visibleMatchTotal} match{(visibleMatchTotal == 1 ? "" : "es")}"
                : "No matches";

            // The current tab is kept if it has a hit. Otherwise the first tab with a hit is
            // selected, and with no hits the tab stays. BeginInvoke runs the switch and focus
            // restore after the current event finishes.
            if (focusRestore || (hasQ && !selectedTabRetains && firstTabWithHit != null))
            {
                var switchTo = hasQ && !selectedTabRetains ? firstTabWithHit : null;
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed || _txtSearch.IsDisposed) return;
                    if (switchTo != null && _tabs.TabPages.Contains(switchTo))
                        _tabs.SelectedTab = switchTo;
                    if (focusRestore)
                    {
                        _txtSearch.Focus();
                        try
                        {
                            // Caret and selection are clamped to the current text length in case
                            // the text changed before this queued action ran. Any exception moves
                            // the caret to the end instead.
                            _txtSearch.SelectionStart = Math.Clamp(caret, 0, _txtSearch.TextLength);
                            _txtSearch.SelectionLength = Math.Clamp(selLen, 0, _txtSearch.TextLength - _txtSearch.SelectionStart);
                        }
                        catch
                        {
                            _txtSearch.Select(_txtSearch.TextLength, 0);
                        }
                    }
                }));
            }
        }

        /// <summary>
        /// Depth-first: a table is yielded before the tables nested inside it, so rows of nested
        /// tables are searched too.
        /// </summary>
        private static IEnumerable<TableLayoutPanel> EnumerateSettingsTables(Control root)
        {
            if (root is TableLayoutPanel tlp)
                yield return tlp;
            foreach (Control c in root.Controls)
            {
                foreach (var inner in EnumerateSettingsTables(c))
                    yield return inner;
            }
        }

        /// <summary>
        /// Joins with spaces the category, the label text and its key, the editor key and its
        /// FriendlyLabel, and any checkbox text. It also adds fixed keyword sets chosen by editor
        /// type or tag. For example, any DataGridView gets "Bank UPI accounts IFSC" and any
        /// FlowLayoutPanel gets "Company logo upload".
        /// </summary>
        private static string BuildSettingsSearchHaystack(string category, Control? lab, Control? ed)
        {
            var parts = new List<string> { category };
            if (lab is Label l)
            {
                parts.Add(l.Text);
                if (l.Tag is string lk && lk.Length > 0)
                    parts.Add(lk);
            }

            if (ed != null)
            {
                if (ed.Tag is string ek && ek.Length > 0)
                {
                    parts.Add(ek);
                    parts.Add(FriendlyLabel(ek));
                }

                if (ed is CheckBox chk && !string.IsNullOrWhiteSpace(chk.Text))
                    parts.Add(chk.Text);
                if (ed is DataGridView || string.Equals(ed.Tag as string, "BankAccounts", StringComparison.OrdinalIgnoreCase))
                    parts.Add("Bank UPI accounts IFSC");
                if (ed is FlowLayoutPanel || string.Equals(ed.Tag as string, "CompanyLogo", StringComparison.OrdinalIgnoreCase))
                    parts.Add("Company logo upload");
                if (ed is PictureBox)
                    parts.Add("Signature");
            }

            return string.Join(' ', parts);
        }
    }
