/*
 * Builds the input control for one settings row from its key and stored string value. A single
 * method checks the key against a fixed chain of exact names, prefixes and suffixes, and the first
 * match picks the control. The result is a checkbox, a drop-down list, a numeric spinner, a token
 * multi-select or, when nothing matches, a plain text box. Each branch reads the stored value
 * leniently and falls back to a default selection or clamps into range. Template pickers are also
 * kept in form fields with their pending ids, and the stock-reduction and time-zone options come
 * from form fields when those hold entries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows.Forms;
using PelleVo.ApiClient;
using PelleVo.Models;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI;

namespace PelleVo.UI.Forms
{
    public sealed partial class SettingsFormErp : Form
    {
        /// <summary>
        /// The first matching branch wins, so moving a branch changes which control a key gets. For
        /// example, a key ending in "Count" reaches the numeric spinner only if IsBoolKey has
        /// already returned false for it. Every branch returns a new, unparented control.
        /// </summary>
        private Control CreateEditor(string key, string val)
        {
            // Most branches compare against this trimmed copy, but the final text box shows the
            // untrimmed val. A null val would throw here, since Trim is called on it.
            var v = val.Trim();
            if (key.Equals("EcommStockReduceOn", StringComparison.OrdinalIgnoreCase) || key.Equals("EcommCreateBillOn", StringComparison.OrdinalIgnoreCase))
            {
                // Both keys share one option list and one picker type. If _ecommStockReduceOptions
                // is empty, the picker offers only the single ON_ORDER_PLACED item, unchecked,
                // rather than an empty list.
                var ms = new CheckboxTokenMultiSelect { Dock = DockStyle.Fill };
                var opts = _ecommStockReduceOptions.Count > 0 ? _ecommStockReduceOptions : new List<CheckboxTokenMultiSelect.Item> { new("ON_ORDER_PLACED", "On order placed", false) };
                // The trimmed stored value goes in with the options, so the picker can mark the
                // stored tokens against the list.
                ms.SetItems(opts, v);
                return ms;
            }
            if (key.Equals("InvoiceSequenceScope", StringComparison.OrdinalIgnoreCase))
            {
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                cb.Items.Add(new SequenceScopeOption("Business", "Same sequence for all branches"));
                cb.Items.Add(new SequenceScopeOption("Branch", "Separate sequence for each branch"));
                // Only "Branch" in any letter case selects Branch. Empty, misspelt or any other
                // value maps to Business.
                var want = v.Equals("Branch", StringComparison.OrdinalIgnoreCase) ? "Branch" : "Business";
                for (int i = 0; i < cb.Items.Count; i++)
                {
                    if (cb.Items[i] is SequenceScopeOption o && o.Value.Equals(want, StringComparison.OrdinalIgnoreCase))
                    {
                        cb.SelectedIndex = i;
                        break;
                    }
                }

                // This is a guard in case the loop found no option whose Value equals want; the
                // first entry, Business, is then selected.
                if (cb.SelectedIndex < 0)
                    cb.SelectedIndex = 0;
                return cb;
            }

            if (key.Equals("PrinterThermalAutoCut", StringComparison.OrdinalIgnoreCase))
            {
                // The box is checked only for "true" in any case or "1". Values such as "yes",
                // "on" or "0" leave it unchecked.
                return new CheckBox
                {
                    Text = "Auto-cut paper after each bill (TSPL printers with cutter)",
                    AutoSize = true,
                    Checked = v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1"
                };
            }
            if (key.Equals("PrinterThermalWidthDots", StringComparison.OrdinalIgnoreCase))
            {
                // The spinner runs from 0 to 700 in steps of 8.
                var nud = new NumericUpDown { Minimum = 0, Maximum = 700, Increment = 8 };
                // If parsing fails, wd stays 0, so a bad or empty value shows 0.
                int.TryParse(v.Trim(), out var wd);
                // The value is clamped into the spinner's range. For example, "832" becomes 700
                // and "-5" becomes 0.
                nud.Value = Math.Min(nud.Maximum, Math.Max(nud.Minimum, wd));
                return nud;
            }
            if (key.Equals("PrinterThermalCommandMode", StringComparison.OrdinalIgnoreCase))
            {
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                cb.Items.Add(new PrinterCommandModeOption("escpos", "ESC/POS (receipt printers)"));
                cb.Items.Add(new PrinterCommandModeOption("tspl", "TSPL (Xprinter label mode — use if receipts print nothing or garbled)"));
                // Only "tspl" in any case selects TSPL. Everything else, including empty, selects
                // ESC/POS.
                var want = v.Equals("tspl", StringComparison.OrdinalIgnoreCase) ? "tspl" : "escpos";
                for (int i = 0; i < cb.Items.Count; i++)
                {
                    if (cb.Items[i] is PrinterCommandModeOption o && o.Value.Equals(want, StringComparison.OrdinalIgnoreCase))
                    {
                        cb.SelectedIndex = i;
                        break;
                    }
                }

                // This falls back to the first entry, ESC/POS, if no option's Value matched want.
                if (cb.SelectedIndex < 0)
                    cb.SelectedIndex = 0;
                return cb;
            }

            // These eight keys always get a checkbox, whatever IsBoolKey would say about them. The
            // same "true"/"1" rule sets the check.
            if (key.Equals("InvoiceSequenceAutoResetFinancialYear", StringComparison.OrdinalIgnoreCase)
                || key.Equals("InvoiceSequenceSeparateCustomerDealer", StringComparison.OrdinalIgnoreCase)
                || key.Equals("InvoiceSequenceSameForWithoutGst", StringComparison.OrdinalIgnoreCase)
                || key.Equals("InvoiceReuseDeletedBillNumbers", StringComparison.OrdinalIgnoreCase)
                || key.Equals("ReuseCancelledBillNumbers", StringComparison.OrdinalIgnoreCase)
                || key.Equals("ReuseFullyReturnedBillNumbers", StringComparison.OrdinalIgnoreCase)
                || key.Equals("BillingEnableMeasureStock", StringComparison.OrdinalIgnoreCase)
                || key.Equals("BillingEnableWeighingScale", StringComparison.OrdinalIgnoreCase))
            {
                return new CheckBox
                {
                    Text = "Enabled",
                    AutoSize = true,
                    Padding = new Padding(0, 4, 0, 0),
                    Checked = v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1"
                };
            }

            if (key.Equals("BusinessTimeZone", StringComparison.OrdinalIgnoreCase))
            {
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                // The loaded time-zone list is used when it has entries. Otherwise four built-in
                // zones are offered.
                var zones = _timeZones.Count > 0
                    ? _timeZones
                    : new List<TimeZoneOption>
                    {
                        new() { Value = "Asia/Kolkata", Label = "IST (India Standard Time)" },
                        new() { Value = "UTC", Label = "UTC (Coordinated Universal Time)" },
                        new() { Value = "America/New_York", Label = "EST (Eastern Time, USA)" },
                        new() { Value = "America/Los_Angeles", Label = "PST (Pacific Time, USA)" },
                    };
                // ToList makes a new list, so the append below never adds entries to _timeZones
                // itself.
                var list = zones.ToList();
                // A stored zone missing from the list is appended with its id as its label, so the
                // saved value can still be selected. An empty value is not appended.
                if (!list.Any(x => x.Value.Equals(v, StringComparison.OrdinalIgnoreCase)) && v.Length > 0)
                    list.Add(new TimeZoneOption { Value = v, Label = v });
                // The combo gets a BindingContext of its own before DataSource is set, so the
                // binding has a context while the combo is still unparented.
                cb.BindingContext = new BindingContext();
                cb.DataSource = list;
                cb.DisplayMember = nameof(TimeZoneOption.Label);
                cb.ValueMember = nameof(TimeZoneOption.Value);
                try
                {
                    // A non-empty stored value is selected by its Value. An empty value selects
                    // the first list entry's Value.
                    cb.SelectedValue = v.Length > 0 ? v : (list.FirstOrDefault()?.Value ?? "Asia/Kolkata");
                }
                catch
                {
                    // If assigning SelectedValue throws, the first zone is selected instead.
                    cb.SelectedIndex = 0;
                }

                return cb;
            }

            // Grid column widths for both the billing grid and the bill-list grid share this
            // branch, matched by key prefix.
            if (key.StartsWith("BillingColWidth_", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("BillReportColWidth_", StringComparison.OrdinalIgnoreCase))
            {
                var nud = new NumericUpDown { Minimum = 30, Maximum = 500, DecimalPlaces = 0 };
                // The default width is 100 unless either column table defines this key.
                var defW = 100;
                foreach (var spec in BillingGridColumnSettings.Columns)
                {
                    if (spec.SettingKey.Equals(key, StringComparison.OrdinalIgnoreCase))
                    {
                        defW = spec.DefaultWidth;
                        break;
                    }
                }
                // The bill-list table is searched second, so if both tables list the same key, its
                // default width wins.
                foreach (var spec in BillListGridColumnSettings.Columns)
                {
                    if (spec.SettingKey.Equals(key, StringComparison.OrdinalIgnoreCase))
                    {
                        defW = spec.DefaultWidth;
                        break;
                    }
                }
                // The value must be a plain integer in invariant culture. Anything else, including
                // empty, falls back to the column's default width.
                if (!decimal.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var curW))
                    curW = defW;
                // The width is clamped to 30–500. For example, "20" shows 30, and "abc" for a key
                // in neither table shows 100.
                nud.Value = Math.Min(nud.Maximum, Math.Max(nud.Minimum, curW));
                return nud;
            }

            // Keys not claimed above become a checkbox when IsBoolKey accepts this key and value.
            // The check uses the same "true"/"1" rule.
            if (IsBoolKey(key, v))
            {
                return new CheckBox
                {
                    Text = "Enabled",
                    AutoSize = true,
                    Padding = new Padding(0, 4, 0, 0),
                    Checked = v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1"
                };
            }

            if (key.Equals("DefaultSaleType", StringComparison.OrdinalIgnoreCase))
            {
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                // FindStringExact ignores case, so "dealer" selects Dealer. Empty or unknown
                // values select Customer at index 0.
                cb.Items.AddRange(new object[] { "Customer", "Dealer" });
                var want = string.IsNullOrEmpty(v) ? "Customer" : v;
                var idx = cb.FindStringExact(want);
                cb.SelectedIndex = idx >= 0 ? idx : 0;
                return cb;
            }
            // Both GST calculation keys share these three options. Empty or unknown values select
            // Inclusive.
            if (key.Equals("BillingGstCalculationMode", StringComparison.OrdinalIgnoreCase)
                || key.Equals("B2bGstCalculationMode", StringComparison.OrdinalIgnoreCase))
            {
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                cb.Items.AddRange(new object[] { "Inclusive", "Exclusive", "WithoutGst" });
                var want = string.IsNullOrEmpty(v) ? "Inclusive" : v;
                var idx = cb.FindStringExact(want);
                cb.SelectedIndex = idx >= 0 ? idx : 0;
                return cb;
            }
            if (key.Equals("BillingDefaultSpecialPriceMode", StringComparison.OrdinalIgnoreCase))
            {
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                cb.Items.AddRange(new object[] { "FirstSpecialPrice", "CustomerAmount" });
                // Empty or unknown values select FirstSpecialPrice.
                var want = string.IsNullOrEmpty(v) ? "FirstSpecialPrice" : v;
                var idx = cb.FindStringExact(want);
                cb.SelectedIndex = idx >= 0 ? idx : 0;
                return cb;
            }
            // Any remaining key ending in Days, Qty or Count, in any case, gets a whole-number
            // spinner from 0 to 1,000,000.
            if (key.EndsWith("Days", StringComparison.OrdinalIgnoreCase) || key.EndsWith("Qty", StringComparison.OrdinalIgnoreCase)
                || key.EndsWith("Count", StringComparison.OrdinalIgnoreCase))
            {
                var nud = new NumericUpDown { Minimum = 0, Maximum = 1000000, DecimalPlaces = 0 };
                // NumberStyles.Any with invariant culture accepts group separators, so "1,500"
                // reads as 1500. An unparseable value leaves the spinner at 0.
                if (decimal.TryParse(v, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var n))
                    nud.Value = Math.Min(nud.Maximum, Math.Max(nud.Minimum, n));
                return nud;
            }
            if (key.Equals("NumberFractionDigits", StringComparison.OrdinalIgnoreCase))
            {
                // Fraction digits are limited to 0–6. For example, "9" is clamped to 6.
                var nud = new NumericUpDown { Minimum = 0, Maximum = 6, DecimalPlaces = 0 };
                if (decimal.TryParse(v, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var n))
                    nud.Value = Math.Min(nud.Maximum, Math.Max(nud.Minimum, n));
                return nud;
            }
            if (key.Equals("QuantityDisplayMode", StringComparison.OrdinalIgnoreCase))
            {
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                cb.Items.AddRange(new object[] { "Fraction", "Whole" });
                // There is no explicit default here; an empty or unknown value selects Fraction at
                // index 0.
                var idx = cb.FindStringExact(v);
                cb.SelectedIndex = idx >= 0 ? idx : 0;
                return cb;
            }
            if (key.Equals("BillingSaveAction", StringComparison.OrdinalIgnoreCase))
            {
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                // The stored value is matched against these label strings themselves, ignoring
                // case. An unknown value selects "Save Bill".
                cb.Items.AddRange(new object[] { "Save Bill", "Save + Print", "Print", "Whatsapp+SMS+Print+SaveBill", "Save + WhatsApp", "Save + SMS" });
                var idx = cb.FindStringExact(v);
                cb.SelectedIndex = idx >= 0 ? idx : 0;
                return cb;
            }
            if (key.Equals("BillingPaperSize", StringComparison.OrdinalIgnoreCase) || key.Equals("SalesOrderPaperSize", StringComparison.OrdinalIgnoreCase))
            {
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                cb.Items.AddRange(new object[] { "A4", "A5", "80mm", "58mm" });
                // Map legacy server/mobile tokens to PC picker labels.
                var raw = (v ?? "").Trim();
                // Old thermal tokens become the matching width label. For example, "THERMAL" and
                // "THERMAL_80" become "80mm", and "THERMAL_58" becomes "58mm". Other values pass
                // through unchanged.
                var known = raw switch
                {
                    _ when raw.Equals("THERMAL", StringComparison.OrdinalIgnoreCase) => "80mm",
                    _ when raw.Equals("THERMAL_80", StringComparison.OrdinalIgnoreCase) => "80mm",
                    _ when raw.Equals("THERMAL_58", StringComparison.OrdinalIgnoreCase) => "58mm",
                    _ => raw
                };
                var idx = cb.FindStringExact(known);
                // An empty or unknown size selects A5 at index 1, not the first entry.
                cb.SelectedIndex = idx >= 0 ? idx : 1;
                return cb;
            }
            if (key.Equals("InvoiceTemplateId", StringComparison.OrdinalIgnoreCase)
                || key.Equals("InvoiceThermalTemplateId", StringComparison.OrdinalIgnoreCase)
                || key.Equals("InvoiceTemplateIdCustomer", StringComparison.OrdinalIgnoreCase)
                || key.Equals("InvoiceTemplateIdDealer", StringComparison.OrdinalIgnoreCase)
                || key.Equals("InvoiceThermalTemplateIdCustomer", StringComparison.OrdinalIgnoreCase)
                || key.Equals("InvoiceThermalTemplateIdDealer", StringComparison.OrdinalIgnoreCase)
                || key.Equals("SalesOrderTemplateId", StringComparison.OrdinalIgnoreCase)
                || key.Equals("SalesOrderThermalTemplateId", StringComparison.OrdinalIgnoreCase))
            {
                // Every template picker starts with a single entry, id 0 "Default Bill layout",
                // already selected.
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = nameof(InvoiceTemplateOption.Name), ValueMember = nameof(InvoiceTemplateOption.Id), Width = 360 };
                cb.Items.Add(new InvoiceTemplateOption(0, "Default Bill layout"));
                cb.SelectedIndex = 0;
                // An empty or blank stored id is recorded as "0", which is the default layout
                // entry's id.
                var pending = string.IsNullOrWhiteSpace(v) ? "0" : v.Trim();
                // Each template key stores its combo and pending id in its own pair of form
                // fields, so code outside this method can reach the combo afterwards. Building the
                // same key twice keeps only the newer combo.
                if (key.Equals("InvoiceThermalTemplateIdCustomer", StringComparison.OrdinalIgnoreCase))
                {
                    // For the four customer/dealer keys, Tag holds the key exactly as the caller
                    // passed it. The later branches store a fixed spelling instead.
                    cb.Tag = key;
                    _invoiceThermalTemplateCustomerCombo = cb;
                    _pendingInvoiceThermalTemplateCustomerId = pending;
                }
                else if (key.Equals("InvoiceThermalTemplateIdDealer", StringComparison.OrdinalIgnoreCase))
                {
                    cb.Tag = key;
                    _invoiceThermalTemplateDealerCombo = cb;
                    _pendingInvoiceThermalTemplateDealerId = pending;
                }
                else if (key.Equals("InvoiceTemplateIdCustomer", StringComparison.OrdinalIgnoreCase))
                {
                    cb.Tag = key;
                    _invoiceTemplateCustomerCombo = cb;
                    _pendingInvoiceTemplateCustomerId = pending;
                }
                else if (key.Equals("InvoiceTemplateIdDealer", StringComparison.OrdinalIgnoreCase))
                {
                    cb.Tag = key;
                    _invoiceTemplateDealerCombo = cb;
                    _pendingInvoiceTemplateDealerId = pending;
                }
                else if (key.Equals("InvoiceThermalTemplateId", StringComparison.OrdinalIgnoreCase))
                {
                    cb.Tag = "InvoiceThermalTemplateId";
                    _invoiceThermalTemplateCombo = cb;
                    _pendingInvoiceThermalTemplateId = pending;
                }
                else if (key.Equals("SalesOrderTemplateId", StringComparison.OrdinalIgnoreCase))
                {
                    cb.Tag = "SalesOrderTemplateId";
                    _salesOrderTemplateCombo = cb;
                    _pendingSalesOrderTemplateId = pending;
                }
                else if (key.Equals("SalesOrderThermalTemplateId", StringComparison.OrdinalIgnoreCase))
                {
                    cb.Tag = "SalesOrderThermalTemplateId";
                    _salesOrderThermalTemplateCombo = cb;
                    _pendingSalesOrderThermalTemplateId = pending;
                }
                else
                {
                    // Only "InvoiceTemplateId" reaches this branch, since every other key in the
                    // condition above has its own branch.
                    cb.Tag = "InvoiceTemplateId";
                    _invoiceTemplateCombo = cb;
                    _pendingInvoiceTemplateId = pending;
                }
                return cb;
            }
            if (key.Equals("UiBillingProductCardSizeMobile", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiBillingProductCardSizeWeb", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiSalesOrderProductCardSizeMobile", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiSalesOrderProductCardSizeWeb", StringComparison.OrdinalIgnoreCase))
            {
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                // "Custom" is offered only to power users.
                if (SessionContext.IsPowerUser)
                {
                    cb.Items.AddRange(new object[] { "Small", "Compact", "Medium", "Large", "Custom" });
                }
                else
                {
                    cb.Items.AddRange(new object[] { "Small", "Compact", "Medium", "Large" });
                }
                var want = string.IsNullOrEmpty(v) ? "Medium" : v;
                // A stored "Custom" seen by a user who is not a power user is still shown. The
                // entry is appended and the combo disabled, so the value displays but cannot be
                // changed here.
                if (want.Equals("Custom", StringComparison.OrdinalIgnoreCase) && !cb.Items.Cast<object>().Any(x => string.Equals(x.ToString(), "Custom", StringComparison.OrdinalIgnoreCase)))
                {
                    cb.Items.Add("Custom");
                    cb.Enabled = false;
                }
                var idx = cb.FindStringExact(want);
                // An empty or unknown value selects index 2, "Medium", in either list.
                cb.SelectedIndex = idx >= 0 ? idx : 2;
                return cb;
            }
            if (key.Equals("UiBillingProductsPerRowMobile", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiSalesOrderProductsPerRowMobile", StringComparison.OrdinalIgnoreCase))
            {
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                cb.Items.AddRange(new object[] { "1", "2", "3" });
                var want = string.IsNullOrEmpty(v) ? "2" : v.Trim();
                var idx = cb.FindStringExact(want);
                // Index 1 is "2", matching the empty-value default. The allowed range is 1–3.
                cb.SelectedIndex = idx >= 0 ? idx : 1;
                return cb;
            }
            if (key.Equals("UiBillingProductsPerRowTablet", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiSalesOrderProductsPerRowTablet", StringComparison.OrdinalIgnoreCase))
            {
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                cb.Items.AddRange(new object[] { "2", "3", "4", "5", "6", "7", "8" });
                var want = string.IsNullOrEmpty(v) ? "4" : v.Trim();
                var idx = cb.FindStringExact(want);
                // Index 2 is "4" in this list of 2–8, matching the empty-value default.
                cb.SelectedIndex = idx >= 0 ? idx : 2;
                return cb;
            }
            if (key.Equals("UiBillingProductsPerRowDesktop", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiBillingProductsPerRowWeb", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiSalesOrderProductsPerRowDesktop", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiSalesOrderProductsPerRowWeb", StringComparison.OrdinalIgnoreCase))
            {
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                cb.Items.AddRange(new object[] { "1", "2", "3", "5", "6", "7", "8", "9", "10", "15", "20" });
                var want = string.IsNullOrEmpty(v) ? "5" : v.Trim();
                var idx = cb.FindStringExact(want);
                // Index 3 is "5" here, because "4" is absent from this list. For example, a stored
                // "4" falls back to "5".
                cb.SelectedIndex = idx >= 0 ? idx : 3;
                return cb;
            }
            if (key.Equals("UiBillingCategoryLeftFontSizeMobile", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiBillingCategoryLeftFontSizeDesktop", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiBillingCategoryLeftFontSizeWeb", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiSalesOrderCategoryLeftFontSizeMobile", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiSalesOrderCategoryLeftFontSizeDesktop", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiSalesOrderCategoryLeftFontSizeWeb", StringComparison.OrdinalIgnoreCase))
            {
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                cb.Items.AddRange(new object[] { "Default", "Medium", "Large", "ExtraLarge" });
                cb.FormattingEnabled = true;
                // The Format handler changes only the text shown. The items themselves remain the
                // token strings. Any item not listed displays as "Default".
                cb.Format += (_, e) =>
                {
                    if (e.ListItem is not string s) return;
                    e.Value = s switch
                    {
                        "Medium" => "Medium",
                        "Large" => "Large",
                        "ExtraLarge" => "Extra large",
                        _ => "Default",
                    };
                };
                var want = string.IsNullOrEmpty(v) ? "Default" : v.Trim();
                var idx = cb.FindStringExact(want);
                cb.SelectedIndex = idx >= 0 ? idx : 0;
                return cb;
            }
            if (key.Equals("UiDefaultHomeScreen", StringComparison.OrdinalIgnoreCase))
            {
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                cb.Items.AddRange(new object[]
                {
                    "Home", "BILLING", "BILL_LIST", "SALES_ORDER", "SALES_ORDER_LIST",
                    "DASHBOARD", "PRODUCT_STOCK_ENTRY", "CUSTOMER", "DEALER", "PRODUCT_MASTER", "CATEGORY",
                    "INVOICE_SUMMARY", "CREDIT",
                });
                cb.FormattingEnabled = true;
                // The upper-case tokens stay as the items, and this handler maps each one to a
                // readable label. Unknown tokens show as themselves.
                cb.Format += (_, e) =>
                {
                    if (e.ListItem is not string s) return;
                    e.Value = s switch
                    {
                        "Home" => "Home (module menu)",
                        "BILLING" => "Billing",
                        "BILL_LIST" => "Bill list",
                        "SALES_ORDER" => "Sales Order",
                        "SALES_ORDER_LIST" => "Order Book",
                        "DASHBOARD" => "Dashboard",
                        "PRODUCT_STOCK_ENTRY" => "Product stock entry",
                        "CUSTOMER" => "Customer master",
                        "DEALER" => "Dealer master",
                        "PRODUCT_MASTER" => "Products master",
                        "CATEGORY" => "Category master",
                        "INVOICE_SUMMARY" => "Invoice summary",
                        "CREDIT" => "Credit management",
                        _ => s,
                    };
                };
                var want = string.IsNullOrEmpty(v) ? "Home" : v.Trim();
                var idx = cb.FindStringExact(want);
                // An empty or unmatched value selects "Home" at index 0.
                cb.SelectedIndex = idx >= 0 ? idx : 0;
                return cb;
            }
            if (key.Equals("UiBillingProductSortMobile", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiBillingProductSortWeb", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiSalesOrderProductSortMobile", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiSalesOrderProductSortWeb", StringComparison.OrdinalIgnoreCase))
            {
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                cb.Items.AddRange(new object[] { "ProductName", "Category", "CreatedUtc", "ProductCode" });
                // Lookup ignores case, and items missing from the map keep their own text.
                var display = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["ProductName"] = "Product name",
                    ["Category"] = "Category",
                    ["CreatedUtc"] = "Created date/time",
                    ["ProductCode"] = "Product code",
                };
                cb.FormattingEnabled = true;
                cb.Format += (_, e) =>
                {
                    if (e.ListItem is string s && display.TryGetValue(s, out var lbl))
                        e.Value = lbl;
                };
                var want = string.IsNullOrEmpty(v) ? "ProductName" : v;
                var idx = cb.FindStringExact(want);
                // An empty or unmatched value selects ProductName at index 0.
                cb.SelectedIndex = idx >= 0 ? idx : 0;
                return cb;
            }
            if (key.Equals("UiBillingProductCategorySortMobile", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiBillingProductCategorySortWeb", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiSalesOrderProductCategorySortMobile", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiSalesOrderProductCategorySortWeb", StringComparison.OrdinalIgnoreCase))
            {
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                // This is the same pattern as the product sort, but without the Category option.
                cb.Items.AddRange(new object[] { "ProductName", "CreatedUtc", "ProductCode" });
                var display = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["ProductName"] = "Product name",
                    ["CreatedUtc"] = "Created date/time",
                    ["ProductCode"] = "Product code",
                };
                cb.FormattingEnabled = true;
                cb.Format += (_, e) =>
                {
                    if (e.ListItem is string s && display.TryGetValue(s, out var lbl))
                        e.Value = lbl;
                };
                var want = string.IsNullOrEmpty(v) ? "ProductName" : v;
                var idx = cb.FindStringExact(want);
                cb.SelectedIndex = idx >= 0 ? idx : 0;
                return cb;
            }
            if (key.Equals("BillingDefaultPrinter", StringComparison.OrdinalIgnoreCase)
                || key.Equals("PrinterBillThermalPrinter", StringComparison.OrdinalIgnoreCase)
                || key.Equals("PrinterBillStandardPrinter", StringComparison.OrdinalIgnoreCase)
                || key.Equals("PrinterBarcodePrinterName", StringComparison.OrdinalIgnoreCase)
                || key.Equals("PrinterQrPrinterName", StringComparison.OrdinalIgnoreCase))
            {
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                // The helper fills the list of printers and receives the stored name along with
                // the combo.
                PelleVo.UI.Helpers.PrinterSettingsHelper.FillPrinterCombo(cb, v, true);
                // If the helper leaves no items, or only one blank item, the list is replaced with
                // a disabled placeholder, so no printer can be chosen.
                if (cb.Items.Count == 0 || (cb.Items.Count == 1 && string.IsNullOrWhiteSpace(cb.Items[0]?.ToString())))
                {
                    cb.Items.Clear();
                    cb.Items.Add("No printer found");
                    cb.SelectedIndex = 0;
                    cb.Enabled = false;
                }

                return cb;
            }
            if (key.Equals("PrinterBarcodeLabelsPerRow", StringComparison.OrdinalIgnoreCase)
                || key.Equals("PrinterQrLabelsPerRow", StringComparison.OrdinalIgnoreCase))
            {
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                cb.Items.AddRange(new object[] { "1", "2", "3", "4", "5" });
                // QR labels default to 2 per row and barcode labels to 3.
                var def = key.StartsWith("PrinterQr", StringComparison.OrdinalIgnoreCase) ? "2" : "3";
                var want = string.IsNullOrWhiteSpace(v) ? def : v.Trim();
                var idx = cb.FindStringExact(want);
                // The fallback index points at the key's own default: index 1 is "2" and index 2
                // is "3".
                cb.SelectedIndex = idx >= 0 ? idx : (def == "2" ? 1 : 2);
                return cb;
            }
            if (key.Equals("PrinterBarcodeStickerWidthMm", StringComparison.OrdinalIgnoreCase)
                || key.Equals("PrinterBarcodeStickerHeightMm", StringComparison.OrdinalIgnoreCase)
                || key.Equals("PrinterBarcodeHeightPercent", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("PrinterBarcodeFont", StringComparison.OrdinalIgnoreCase)
                || key.Equals("PrinterQrStickerWidthMm", StringComparison.OrdinalIgnoreCase)
                || key.Equals("PrinterQrStickerHeightMm", StringComparison.OrdinalIgnoreCase)
                || key.Equals("PrinterQrLabelGapXMm", StringComparison.OrdinalIgnoreCase)
                || key.Equals("PrinterQrLabelGapYMm", StringComparison.OrdinalIgnoreCase)
                || key.Equals("PrinterQrSizePercent", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("PrinterQrFont", StringComparison.OrdinalIgnoreCase))
            {
                // Sticker sizes, gaps, percentages and font settings are free text, trimmed. A
                // whitespace-only value becomes empty.
                return new TextBox { Text = string.IsNullOrWhiteSpace(v) ? "" : v.Trim() };
            }

            // Every other key gets a text box holding the untrimmed stored value. Input is masked
            // when the key contains "Secret" in any letter case.
            return new TextBox { Text = val, UseSystemPasswordChar = key.Contains("Secret", StringComparison.OrdinalIgnoreCase) };
        }

    }
}
