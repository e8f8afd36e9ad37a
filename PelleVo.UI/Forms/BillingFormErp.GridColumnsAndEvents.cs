/*
 * Builds the billing grid's column layout and connects the form's control events and keyboard
 * shortcuts, plus the small helpers those shortcuts call. EnsureBillingGridColumns either tops up
 * an existing grid with its hidden combo and pricing columns or builds the whole layout from
 * scratch. WireEvents then routes party selection, item search input, grid edits and summary
 * controls into reload and recalculation methods. Most async handlers await with
 * ConfigureAwait(true), so they resume on the UI thread before touching controls again.
 * AddNewBillTab stores the current tab's state before it creates a tab with default settings and
 * loads that state into the form.
 */
using System.IO.Ports;
using PelleVo.ApiClient;
using PelleVo.Models;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI;
using ZXing;
using ZXing.Common;

namespace PelleVo.UI.Forms;

public sealed partial class BillingFormErp : Form, IAppBarShortcutsProvider
{
    /// <summary>
    /// Can be called on a grid that is already built: it then adds only the missing hidden columns
    /// and never duplicates or rebuilds the visible ones.
    /// </summary>
    private void EnsureBillingGridColumns()
    {
        // A grid that already has columns only gets the six hidden combo, measure-mode and
        // sell-UOM columns checked. Any that are missing are appended at the end. The product id
        // columns are not rechecked on this path.
        if (_grid.Columns.Count > 0)
        {
            if (!_grid.Columns.Contains(ColComboPackId))
            {
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = ColComboPackId, Visible = false });
            }

            if (!_grid.Columns.Contains(ColComboName))
            {
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = ColComboName, Visible = false });
            }

            if (!_grid.Columns.Contains(ColComboBaseQty))
            {
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = ColComboBaseQty, Visible = false });
            }

            if (!_grid.Columns.Contains(ColStockMeasureMode))
            {
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = ColStockMeasureMode, Visible = false });
            }

            if (!_grid.Columns.Contains(ColSellPriceUom))
            {
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = ColSellPriceUom, Visible = false });
            }

            if (!_grid.Columns.Contains(ColPricePerSellUom))
            {
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = ColPricePerSellUom, Visible = false });
            }

            // Returning here keeps the full build below from adding a second copy of every column.
            return;
        }

        // Fresh build: eight hidden id and metadata columns come first, then the visible columns.
        // The visible columns display left to right in the order they are added.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = ColFinishedProductId, Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = ColProductId, Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = ColComboPackId, Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = ColComboName, Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = ColComboBaseQty, Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = ColStockMeasureMode, Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = ColSellPriceUom, Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = ColPricePerSellUom, Visible = false });
        _grid.Columns.Add(
            new DataGridViewTextBoxColumn
            {
                Name = ColItemCode,
                HeaderText = "Item code",
                ReadOnly = true,
                Width = 90,
                MinimumWidth = 60,
            });
        _grid.Columns.Add(
            new DataGridViewTextBoxColumn
            {
                Name = ColProductName,
                HeaderText = "Product name",
                ReadOnly = true,
                Width = 150,
                MinimumWidth = 80,
            });
        _grid.Columns.Add(
            new DataGridViewTextBoxColumn
            {
                Name = ColHsn,
                HeaderText = "HSN",
                ReadOnly = true,
                Width = 58,
                MinimumWidth = 48,
            });
        // Special price is a combo column. Because DisplayStyleForCurrentCellOnly is false, every
        // row shows its drop-down button, not just the current cell. Its minimum width reuses the
        // MasterPageSize constant.
        _grid.Columns.Add(
            new DataGridViewComboBoxColumn
            {
                Name = ColSp,
                HeaderText = "Special price",
                DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton,
                DisplayStyleForCurrentCellOnly = false,
                FlatStyle = FlatStyle.Flat,
                Width = 132,
                MinimumWidth = MasterPageSize,
            });
        _grid.Columns.Add(
            new DataGridViewTextBoxColumn
            {
                Name = ColSgst,
                HeaderText = "SGST %",
                ReadOnly = true,
                Width = 42,
                MinimumWidth = 38,
            });
        _grid.Columns.Add(
            new DataGridViewTextBoxColumn
            {
                Name = ColCgst,
                HeaderText = "CGST %",
                ReadOnly = true,
                Width = 42,
                MinimumWidth = 38,
            });
        // IGST starts hidden. The IGST checkbox handler in WireEvents calls ApplyIgstVisibility
        // before it recalculates the summary.
        _grid.Columns.Add(
            new DataGridViewTextBoxColumn
            {
                Name = ColIgst,
                HeaderText = "IGST %",
                ReadOnly = true,
                Width = 42,
                MinimumWidth = 38,
                Visible = false,
            });
        // The measure value and unit columns start hidden, and their header text is the
        // column-name constant itself.
        _grid.Columns.Add(
            new DataGridViewTextBoxColumn
            {
                Name = ColMeasure,
                HeaderText = ColMeasure,
                Width = 70,
                MinimumWidth = 54,
                Visible = false,
            });
        _grid.Columns.Add(
            new DataGridViewComboBoxColumn
            {
                Name = ColMeasureUnit,
                HeaderText = "Measure unit",
                FlatStyle = FlatStyle.Flat,
                Width = 76,
                MinimumWidth = 58,
                Visible = false,
            });
        // Qty is one of the few columns left editable, alongside special price and the hidden
        // measure and rate columns.
        _grid.Columns.Add(
            new DataGridViewTextBoxColumn
            {
                Name = ColQty,
                HeaderText = ColQty,
                Width = 48,
                MinimumWidth = 40,
            });
        // The line total is right-aligned so amounts of different lengths line up on the decimal
        // side.
        _grid.Columns.Add(
            new DataGridViewTextBoxColumn
            {
                Name = ColLineTotal,
                HeaderText = ColLineTotal,
                ReadOnly = true,
                Width = 90,
                MinimumWidth = 64,
                Visible = true,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight },
            });
        _grid.Columns.Add(
            new DataGridViewTextBoxColumn
            {
                Name = ColRate,
                HeaderText = "Rate",
                Visible = false,
                Width = 80,
                MinimumWidth = 56,
            });
    }
    /// <summary>
    /// Expects one call per form instance. Each call adds the sale-type items again and subscribes
    /// every handler again, so a repeat call would run each handler twice.
    /// </summary>
    private void WireEvents()
    {
        _cmbSaleType.Items.AddRange(new object[] { "Customer", "Dealer" });
        // The index is set before SelectedIndexChanged is subscribed, so this initial selection
        // does not trigger party sync or the balance refresh.
        _cmbSaleType.SelectedIndex = 0;
        _cmbSaleType.SelectedIndexChanged += (_, _) =>
        {
            SyncPartyVisibility();
            UpdateReferralCouponVisibility();
            // Switching sale type resets the credit checkbox to that mode's default, which
            // overwrites any manual choice.
            _chkCredit.Checked = IsDealerMode() ? _defaultCreditDealer : _defaultCreditCustomer;
            UpdateCurrentBillTabCaption();
            // The previous-balance refresh is discarded rather than awaited, so the handler
            // returns at once and any exception from it is not observed here.
            _ = RefreshPreviousBalanceAsync();
        };
        // Each party combo passes its own guard field by ref to FilterPartyCombo. The referred-by
        // combo filters from the full customer list, not the selectable subset.
        _cmbCustomer.TextUpdate += (_, _) => FilterPartyCombo(_cmbCustomer, _customerSelectable, ref _customerComboUpdating);
        _cmbDealer.TextUpdate += (_, _) => FilterPartyCombo(_cmbDealer, _dealerSelectable, ref _dealerComboUpdating);
        _cmbReferredBy.TextUpdate += (_, _) => FilterPartyCombo(_cmbReferredBy, _customerAll, ref _guardReferredByFilter);
        _dtp.ValueChanged += async (_, _) => await RefreshPartyAvailabilityAsync().ConfigureAwait(true);
        _cmbCustomer.KeyDown += async (_, e) => await HandlePartyComboKeyDownAsync(_cmbCustomer, false, e).ConfigureAwait(true);
        _cmbDealer.KeyDown += async (_, e) => await HandlePartyComboKeyDownAsync(_cmbDealer, true, e).ConfigureAwait(true);
        // _suppressSpecialPriceReload lets code change the selection without reloading prices or
        // balance, although the tab caption still updates. Special prices are reloaded before the
        // previous balance is fetched.
        _cmbCustomer.SelectedIndexChanged += async (_, _) =>
        {
            UpdateCurrentBillTabCaption();
            if (_suppressSpecialPriceReload)
            {
                return;
            }

            await ReloadSpecialPricesInGridAsync().ConfigureAwait(true);
            await RefreshPreviousBalanceAsync().ConfigureAwait(true);
        };
        _cmbDealer.SelectedIndexChanged += async (_, _) =>
        {
            UpdateCurrentBillTabCaption();
            if (_suppressSpecialPriceReload)
            {
                return;
            }

            await ReloadSpecialPricesInGridAsync().ConfigureAwait(true);
            await RefreshPreviousBalanceAsync().ConfigureAwait(true);
        };
        _txtPartyName.TextChanged += (_, _) => UpdateCurrentBillTabCaption();
        _chkDelivery.CheckedChanged += (_, _) => _dtpDelivery.Enabled = _chkDelivery.Checked;
        _txtItemSearch.TextChanged += (_, _) => RefreshSuggestions();
        _txtItemSearch.Click += (_, _) => RefreshSuggestions();
        // Combos are reloaded first. The box may then be disposed or have lost focus while the
        // await ran, so suggestions are refreshed only if it is still alive and still focused.
        _txtItemSearch.GotFocus += async (_, _) =>
        {
            await ReloadBillingCombosAsync().ConfigureAwait(true);
            if (_txtItemSearch.IsDisposed)
            {
                return;
            }

            if (_txtItemSearch.Focused)
            {
                RefreshSuggestions();
            }
        };
        _txtItemSearch.KeyDown += async (_, e) =>
        {
            // Down jumps into the list at the first suggestion and Up jumps in at the last one.
            // Both only act while the list is showing items.
            if (e.KeyCode == Keys.Down && _lstSuggestions.Visible && _lstSuggestions.Items.Count > 0)
            {
                _lstSuggestions.SelectedIndex = 0;
                _lstSuggestions.Focus();
                e.Handled = true;
            }

            if (e.KeyCode == Keys.Up && _lstSuggestions.Visible && _lstSuggestions.Items.Count > 0)
            {
                _lstSuggestions.SelectedIndex = Math.Max(0, _lstSuggestions.Items.Count - 1);
                _lstSuggestions.Focus();
                e.Handled = true;
            }

            // Enter is always swallowed. It first picks from a visible suggestion list (defaulting
            // to the first item when none is selected), then tries an exact product match on the
            // trimmed text, and finally falls back to TryAddFromSearchTextAsync.
            if (e.KeyCode == Keys.Enter)
            {
                e.Handled = true;
                if (_lstSuggestions.Visible && _lstSuggestions.Items.Count > 0)
                {
                    if (_lstSuggestions.SelectedIndex < 0)
                    {
                        _lstSuggestions.SelectedIndex = 0;
                    }

                    await SelectSuggestionAsync().ConfigureAwait(true);
                }
                else if (TryGetExactProductForSearchQuery(_txtItemSearch.Text.Trim(), out var exact) && exact is not null)
                {
                    await AddProductToGridAsync(exact, false).ConfigureAwait(true);
                    _txtItemSearch.Clear();
                    // After a direct add, the list is hidden both directly and through
                    // SetSuggestionsVisible, and then focus returns to product search for the next
                    // item.
                    _lstSuggestions.Visible = false;
                    SetSuggestionsVisible(false);
                    FocusProductSearch();
                }
                else
                {
                    await TryAddFromSearchTextAsync().ConfigureAwait(true);
                }
            }
        };
        _lstSuggestions.DrawItem += Suggestion_DrawItem;
        _lstSuggestions.DoubleClick += async (_, _) => await SelectSuggestionAsync().ConfigureAwait(true);
        _lstSuggestions.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.Handled = true;
                await SelectSuggestionAsync().ConfigureAwait(true);
            }
        };
        _grid.CellValueChanged += (_, e) => OnGridCellValueChanged(e.RowIndex, e.ColumnIndex);
        _grid.CellFormatting += OnBillingGridCellFormatting;
        _grid.EditingControlShowing += BillingGrid_EditingControlShowing;
        _grid.CellMouseEnter += (_, e) => OnBillingGridCellMouseEnter(e.RowIndex);
        // Leaving a cell only schedules hiding the combo-parts popup rather than hiding it at
        // once, while scrolling hides it immediately unless the cursor is over it.
        _grid.CellMouseLeave += (_, _) => ScheduleHideComboPartsPopup();
        _grid.Scroll += (_, _) =>
        {
            if (!CursorOverComboPartsPopup())
            {
                HideComboPartsPopup();
            }
        };
        // While the cursor is over the popup, the wheel scrolls the popup instead. Marking
        // HandledMouseEventArgs as handled keeps the grid from also scrolling.
        _grid.MouseWheel += (_, e) =>
        {
            if (!CursorOverComboPartsPopup())
            {
                return;
            }

            _comboPartsPopup.ScrollByWheel(e.Delta);
            if (e is HandledMouseEventArgs handled)
            {
                handled.Handled = true;
            }
        };
        _grid.CellValidating += OnGridCellValidating;
        // Data errors are suppressed only for the special price and measure unit combo columns,
        // for example when a cell value is not in the combo's items. All other columns, and errors
        // with a negative column index, keep the default handling.
        _grid.DataError += (_, e) =>
        {
            var comboColumn =
                e.ColumnIndex >= 0 &&
                (_grid.Columns[e.ColumnIndex].Name == ColSp || _grid.Columns[e.ColumnIndex].Name == ColMeasureUnit);
            if (!comboColumn)
            {
                return;
            }

            e.ThrowException = false;
            e.Cancel = false;
        };

        // Committing a dirty cell at once makes a combo pick raise CellValueChanged immediately,
        // instead of waiting for the user to leave the cell.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty)
            {
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        };

        _grid.KeyDown += (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.F4)
            {
                e.Handled = true;
                OpenSpecialPriceDropdownForCurrentRow();
                return;
            }

            // Delete needs a current row and more than one row in the grid. On the new-row
            // placeholder the key is still marked handled, so it does nothing there.
            if (e.KeyCode == Keys.Delete && _grid.CurrentRow is not null && _grid.Rows.Count > 1)
            {
                if (!_grid.CurrentRow.IsNewRow)
                {
                    TryDeleteGridRow(_grid.CurrentRow);
                }

                e.Handled = true;
            }
        };

        _cmbDiscountMode.SelectedIndexChanged += (_, _) => RecalculateSummary();
        _numDiscount.ValueChanged += (_, _) => RecalculateSummary();
        _cmbShippingMode.SelectedIndexChanged += (_, _) =>
        {
            ApplyShippingModeUi();
            RecalculateSummary();
        };
        _numShippingAmount.ValueChanged += (_, _) => RecalculateSummary();
        // _paidTouched records that the user edited the paid amount. Code that sets the value
        // itself raises _suppressPaidTouch so the change is not counted as a user edit.
        _numPaid.ValueChanged += (_, _) =>
        {
            if (!_suppressPaidTouch)
            {
                _paidTouched = true;
            }

            RecalculateSummary();
        };
        _chkCredit.CheckedChanged += (_, _) => RecalculateSummary();
        _chkUseAdvance.CheckedChanged += (_, _) => RecalculateSummary();
        // Column visibility is updated before the summary is recalculated for the new IGST
        // setting.
        _chkUseIgstOnBill.CheckedChanged += (_, _) =>
        {
            ApplyIgstVisibility();
            RecalculateSummary();
        };
        _rbGstInclusive.CheckedChanged += GstMode_CheckedChanged;
        _rbGstExclusive.CheckedChanged += GstMode_CheckedChanged;
        _rbGstWithout.CheckedChanged += GstMode_CheckedChanged;
        _cmbPay.SelectedIndexChanged += (_, _) => RecalculateSummary();

        _toolTip.SetToolTip(_btnNewBill, "New bill (F6)");
        _toolTip.SetToolTip(_btnCloseBillTab, "Close tab (F7)");
        _toolTip.SetToolTip(_btnBillHold, "Bill hold (F8)");
        _toolTip.SetToolTip(_btnRecall, "Recall (F9)");
        _toolTip.SetToolTip(_btnFocusParty, "Focus party (F10)");
        _toolTip.SetToolTip(_btnSave, "Save bill (F11)");
        _btnSave.Click += async (_, _) => await ExecuteSaveActionAsync().ConfigureAwait(true);
        // The save button's idle text is captured here, before any save has run, so it holds the
        // text the button was built with.
        _saveButtonIdleText = _btnSave.Text;
        _btnNewBill.Click += (_, _) => AddNewBillTab();
        _btnCloseBillTab.Click += (_, _) => CloseCurrentBillTab();
        _btnBillHold.Click += (_, _) => HoldCurrentBill();
        _btnRecall.Click += (_, _) => RecallHeldBill();
        _btnFocusParty.Click += (_, _) => FocusPartyDropdown();
        _btnAddOrganicProduct.Click += async (_, _) => await AddOrganicProductAsync().ConfigureAwait(true);
        // Preview, PDF, SMS and WhatsApp only toggle a pending action, while Print saves at once
        // and starts a new bill.
        _btnPreview.Click += (_, _) => TogglePendingAction(BillingPendingAction.Preview);
        _btnPdf.Click += (_, _) => TogglePendingAction(BillingPendingAction.Pdf);
        _btnPrint.Click += async (_, _) => await SavePrintAndStartNewBillAsync().ConfigureAwait(true);
        _btnSms.Click += (_, _) => TogglePendingAction(BillingPendingAction.Sms);
        _btnWhatsapp.Click += (_, _) => TogglePendingAction(BillingPendingAction.Whatsapp);
        _btnCustomProduct.Click += (_, _) => BeginBillOnlyProduct();
        _toolTip.SetToolTip(_btnCustomProduct, "Custom product name (press Alt twice)");
        WireBillingColumnContextMenu(this);

        _grid.CellBeginEdit += BillingGrid_CellBeginEdit;
        _grid.CellEndEdit += BillingGrid_CellEndEdit;

        _btnBills.Visible = false;

        // F5 reloads master data only while the SMS button is hidden. Ctrl+Enter adds to the bill,
        // and Ctrl+Shift+C prompts for a custom column.
        AppShortcuts.Attach(
            this,
            new AppShortcuts.ShortcutBinding
            {
                KeyCode = Keys.N,
                Modifiers = Keys.Control,
                Execute = () => AddNewBillTab(),
            },
            new AppShortcuts.ShortcutBinding
            {
                KeyCode = Keys.S,
                Modifiers = Keys.Control,
                Execute = () => ExecuteSaveActionAsync(),
            },
            new AppShortcuts.ShortcutBinding
            {
                KeyCode = Keys.P,
                Modifiers = Keys.Control,
                Execute = () => PrintLastInvoiceAsync(),
            },
            new AppShortcuts.ShortcutBinding
            {
                KeyCode = Keys.W,
                Modifiers = Keys.Control,
                Execute = () => ShareLastInvoiceAsync("WhatsApp"),
            },
            new AppShortcuts.ShortcutBinding
            {
                KeyCode = Keys.M,
                Modifiers = Keys.Control,
                Execute = () => ShareLastInvoiceAsync("SMS"),
            },
            new AppShortcuts.ShortcutBinding
            {
                KeyCode = Keys.Enter,
                Modifiers = Keys.Control,
                Execute = () => OnAddToBillAsync(),
            },
            new AppShortcuts.ShortcutBinding
            {
                KeyCode = Keys.L,
                Modifiers = Keys.Control | Keys.Shift,
                Execute = () => ClearForNextBill(),
            },
            new AppShortcuts.ShortcutBinding
            {
                KeyCode = Keys.F5,
                CanExecute = () => !_btnSms.Visible,
                Execute = () => LoadMasterDataAsync(),
            },
            new AppShortcuts.ShortcutBinding
            {
                KeyCode = Keys.F2,
                Execute = () => BeginEditQtyForCurrentRow(),
            },
            new AppShortcuts.ShortcutBinding
            {
                KeyCode = Keys.F4,
                Modifiers = Keys.Control,
                Execute = () => OpenSpecialPriceDropdownForCurrentRow(),
            },
            new AppShortcuts.ShortcutBinding
            {
                KeyCode = Keys.P,
                Modifiers = Keys.Control,
                Execute = () => OpenSpecialPriceDropdownForCurrentRow(),
            },
            new AppShortcuts.ShortcutBinding
            {
                KeyCode = Keys.F,
                Modifiers = Keys.Control,
                Execute = FocusItemSearch,
            },
            new AppShortcuts.ShortcutBinding
            {
                KeyCode = Keys.H,
                Modifiers = Keys.Control,
                Execute = () => SetPaymentSidebarVisible(false),
            },
            new AppShortcuts.ShortcutBinding
            {
                KeyCode = Keys.O,
                Modifiers = Keys.Control,
                Execute = () => SetPaymentSidebarVisible(true),
            },
            new AppShortcuts.ShortcutBinding
            {
                KeyCode = Keys.Up,
                Modifiers = Keys.Control,
                Execute = () => ScrollProductSection(-1),
            },
            new AppShortcuts.ShortcutBinding
            {
                KeyCode = Keys.Down,
                Modifiers = Keys.Control,
                Execute = () => ScrollProductSection(1),
            },
            new AppShortcuts.ShortcutBinding
            {
                KeyCode = Keys.C,
                Modifiers = Keys.Control | Keys.Shift,
                Execute = () => PromptAddCustomColumnAsync(),
            });

        // The form-level KeyDown handler is attached after the shortcut bindings.
        KeyDown += BillingFormErp_KeyDown;
    }

    /// <summary>
    /// Scrolls the category catalog when it is visible, otherwise the bill grid. direction is -1
    /// for up and 1 for down.
    /// </summary>
    private void ScrollProductSection(int direction)
    {
        if (_categoryCatalog.Visible)
        {
            // Catalog step is a third of its height, but never less than 120. At a height of 600
            // the step is max(120, 200) = 200, so direction -1 scrolls up 200.
            var step = Math.Max(120, _categoryCatalog.ClientSize.Height / 3);
            _categoryCatalog.ScrollProducts(direction * step);
            return;
        }

        if (!_pnlGridFrame.Visible || !_grid.Visible || _grid.RowCount == 0)
        {
            return;
        }

        // The grid moves by half the fully displayed rows, at least one row, clamped to the valid
        // range. For example, with 10 rows shown and row 3 at the top, moving up gives 3 - 5 = -2,
        // which clamps to 0.
        var visible = Math.Max(1, _grid.DisplayedRowCount(false) / 2);
        var firstRow = Math.Clamp(
            _grid.FirstDisplayedScrollingRowIndex + (direction * visible),
            0,
            Math.Max(0, _grid.RowCount - 1));

        // Setting the first displayed row can throw for some rows. Any exception is swallowed, so
        // the scroll position simply stays as it was.
        try
        {
            _grid.FirstDisplayedScrollingRowIndex = firstRow;
        }
        catch
        {
        }
    }

    private void FocusItemSearch()
    {
        if (_txtItemSearch.IsDisposed)
        {
            return;
        }

        // Selecting all after focusing means the next keystroke replaces the old search text.
        _txtItemSearch.Focus();
        _txtItemSearch.SelectAll();
    }

    private void OpenSpecialPriceDropdownForCurrentRow()
    {
        // When product images and the catalog are showing, the special-price editor of the last
        // catalog tile whose qty was used gets focus, and the grid is left untouched.
        if (_showProductImages && _categoryCatalog.Visible)
        {
            _categoryCatalog.FocusSpecialPriceEditor(_lastCatalogQtyTile);
            return;
        }

        if (_grid.CurrentRow is null)
        {
            return;
        }

        // Does nothing when the special price column is absent or hidden.
        if (!_grid.Columns.Contains(ColSp) || !_grid.Columns[ColSp].Visible)
        {
            return;
        }

        if (_grid.CurrentCell is null || _grid.CurrentCell.OwningColumn?.Name != ColSp)
        {
            // Moves the current cell to the special price column of the same row before editing.
            _grid.CurrentCell = _grid.CurrentRow.Cells[ColSp];
        }

        _grid.Focus();
        // BeginEdit returns false when the cell cannot enter edit mode, for example when it is
        // read-only or the edit is cancelled; then no drop-down is opened.
        if (!_grid.BeginEdit(selectAll: true))
        {
            return;
        }

        // Opening the combo's list lets the user choose a special price with the keyboard straight
        // away.
        if (_grid.EditingControl is ComboBox combo)
        {
            combo.DroppedDown = true;
            combo.Focus();
        }
    }
    private void AddNewBillTab()
    {
        // New bills are blocked during a partial return, and also while a tab switch is in
        // progress through the _switchingTab guard.
        if (IsPartialReturnMode)
        {
            MessageBox.Show(this, "Finish or close this partial return before starting a new bill.", "Partial return", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (_switchingTab)
        {
            return;
        }

        // The current tab's state is saved first, because applying the new tab's state with
        // clearGridBeforeLoad empties the grid.
        SaveCurrentBillTabState();
        // The fallback title is a random six-digit number from 100000 to 999999 because Next's
        // upper bound is exclusive. Nothing here checks that it is unique among open tabs.
        var fallback = Random.Shared.Next(100000, 1000000).ToString();
        var tab = new TabPage(fallback) { BackColor = Color.Transparent };
        // The new tab starts from the configured default GST mode, the IGST setting and today's
        // date from IstTimeHelper.
        _billStateByTab[tab] = new BillTabState
        {
            GstCalculationMode = _defaultGstCalculationMode,
            UseIgstOnBill = _enableIgstSetting,
            FallbackTabTitle = fallback,
            InvoiceDate = Helpers.IstTimeHelper.Today,
        };
        _tabsBills.TabPages.Add(tab);
        _tabsBills.SelectedTab = tab;
        // _currentBillTab is set before ApplyBillTabState, so the new state is loaded as the
        // current tab's state.
        _currentBillTab = tab;
        ApplyBillTabState(_billStateByTab[tab], clearGridBeforeLoad: true);
        UpdateBillTabCaption(tab);
    }
}
