using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelleVo.ApiClient;
using PelleVo.Models;
using PelleVo.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Raw printing of the invoice/receipt to a thermal (80mm/58mm) printer through
/// <see cref="RawPrinterHelper.SendBytesToPrinter"/>.
///
/// ESC/POS mode: the preview WebView2 already lays the bill out with CSS, so that
/// layout is captured as a bitmap, thresholded to a mono bitmap at the printer's
/// dot width and sent as a GS v 0 raster block followed by a feed and cut.
/// TSPL mode: the text fragments of the document are walked and emitted as
/// TSPL TEXT/BAR commands.
///
/// IsRawPrintingEnabled reads setting PrinterThermalEscposRaw (default on for
/// thermal paper).
///
/// Robustness: any failure returns false and the caller falls back to the
/// existing system-print path.
/// </summary>
public static class EscPosReceiptPrinter
{
    public const string CommandModeSettingKey = "PrinterThermalCommandMode";

    public const string RemoteLogSettingKey = "PrinterRemoteLogEnabled";

    /// <summary>Remote printer logging is on only when the tenant setting is
    /// explicitly "true". Default (no setting) is false, so fresh installs
    /// make no remote-log calls.</summary>
    public static bool RemoteLogEnabled()
    {
        var s = SessionContext.Bootstrap?.Settings;
        if (s is null || !s.TryGetValue(RemoteLogSettingKey, out var v)) return false;
        var t = (v ?? "").Trim();
        return t.Equals("true", StringComparison.OrdinalIgnoreCase) || t == "1";
    }

    /// <summary>Print diagnostics: remote log (printer_logs) when remote logging
    /// is on, else escpos_sim\print_trace.log in the temp folder.</summary>
    static readonly string TraceFile = Path.Combine(Path.GetTempPath(), "escpos_sim", "print_trace.log");

    static void Trace(string message)
    {
        try
        {
            if (RemoteLogEnabled())
            {
                PostRemoteLog(message);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(TraceFile)!);
            File.AppendAllText(TraceFile, DateTime.Now.ToString("HH:mm:ss.fff") + " " + message + Environment.NewLine);
        }
        catch { }
    }

    static void PostRemoteLog(string message)
    {
        var mode = message.Contains("tspl", StringComparison.OrdinalIgnoreCase)
            ? "tspl"
            : message.Contains("escpos", StringComparison.OrdinalIgnoreCase)
                ? "escpos"
                : message.Contains("gdi", StringComparison.OrdinalIgnoreCase) ? "gdi" : "";
        var result = message.Contains("sent=True", StringComparison.OrdinalIgnoreCase)
            || message.StartsWith("measured", StringComparison.OrdinalIgnoreCase)
            || message.StartsWith("captured", StringComparison.OrdinalIgnoreCase) ? "ok"
            : message.Contains("fail", StringComparison.OrdinalIgnoreCase)
              || message.Contains("EXCEPTION", StringComparison.OrdinalIgnoreCase)
              || message.Contains("threw", StringComparison.OrdinalIgnoreCase)
              || message.Contains("walk failed", StringComparison.OrdinalIgnoreCase) ? "error" : "info";
        var printer = _ctxPrinter;
        var paper = _ctxPaper;
        _ = Task.Run(async () =>
        {
            try
            {
                var client = new PelleVo.ApiClient.DorreViaApiClient();
                client.SetBearerToken(SessionContext.BearerToken);
                await client.PostJsonAsync("/printer-logs", new { printer, paperSize = paper,
                    printMode = mode, result, message = DateTime.Now.ToString("HH:mm:ss.fff") + " " + message })
                    .ConfigureAwait(false);
            }
            catch { }
        });
    }

    /// <summary>Records which fallback path ultimately produced the output.</summary>
    public static void TraceFallback(string message)
    {
        Trace("[print-path] " + message);
    }

    /// <summary>Public info-level trace for upstream stages (e.g. split-bill)
    /// so a print failure that falls back to system print still leaves a
    /// record showing which mode was selected.</summary>
    public static void TraceInfo(string message) => Trace(message);

    static string On(bool b) => b ? "on" : "off";

    static string _ctxPrinter = "", _ctxPaper = "";

    /// <summary>Set by the print caller before TryPrintAsync;
    /// used to tag remote print logs with the printer/paper.</summary>
    internal static void SetPrintContext(string printerName, string billPaperSize)
    {
        _ctxPrinter = printerName ?? "";
        _ctxPaper = billPaperSize ?? "";
    }

    public const string EnabledSettingKey = "PrinterThermalEscposRaw";

    public static bool IsRawPrintingEnabled(string? billPaperSize)
    {
        if (!InvoicePrintHelper.IsThermalPaper(billPaperSize)) return false;
        var s = SessionContext.Bootstrap?.Settings;
        if (s is null || !s.TryGetValue(EnabledSettingKey, out var v) || string.IsNullOrWhiteSpace(v)) return true;
        var t = v.Trim();
        return t.Equals("true", StringComparison.OrdinalIgnoreCase) || t == "1";
    }

    /// <summary>"escpos" (default) or "tspl".</summary>
    public static string GetCommandMode()
    {
        var s = SessionContext.Bootstrap?.Settings;
        return s is not null && s.TryGetValue(CommandModeSettingKey, out var v)
            && v.Trim().Equals("tspl", StringComparison.OrdinalIgnoreCase) ? "tspl" : "escpos";
    }

    public const string AutoCutSettingKey = "PrinterThermalAutoCut";

    /// <summary>Auto-cut between bills. Off by default.</summary>
    public static bool IsAutoCutEnabled()
    {
        var s = SessionContext.Bootstrap?.Settings;
        if (s is null || !s.TryGetValue(AutoCutSettingKey, out var v)) return false;
        var t = (v ?? "").Trim();
        return t.Equals("true", StringComparison.OrdinalIgnoreCase) || t == "1";
    }

    public const string WidthDotsSettingKey = "PrinterThermalWidthDots";

    const int Dots80 = 576;
    const int Dots58 = 384;

    /// <summary>Printable dot width: tenant Bootstrap override (when in range), else
    /// 576 for 80mm / 384 for 58mm.</summary>
    static int DotsForPaper(string? billPaperSize)
    {
        var t = (billPaperSize ?? "").Trim().ToUpperInvariant();
        var is58 = t == "58MM" || t == "THERMAL_58";
        var preset = is58 ? Dots58 : Dots80;
        var s = SessionContext.Bootstrap?.Settings;
        if (s is not null && s.TryGetValue(WidthDotsSettingKey, out var v)
            && int.TryParse((v ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var d))
        {
            if (is58 && d is >= 200 and <= 460) return d;
            if (!is58 && d is >= 300 and <= 700) return d;
        }
        return preset;
    }

    /// <summary>Capture + raw-send the preview document. Must never throw into the caller
    /// in a way that loses the print — all failures yield false (= fall back to system print).</summary>
    public static async Task<bool> TryPrintAsync(
        Form host, WebView2 web, string html, string printerName, string? billPaperSize)
    {
        _ctxPrinter = printerName ?? "";
        _ctxPaper = billPaperSize ?? "";
        Trace($"TryPrintAsync enter: printer='{printerName}' paper='{billPaperSize}'");
        try
        {
            if (web.CoreWebView2 is null || string.IsNullOrWhiteSpace(printerName))
            {
                Trace($"fail: web={web.CoreWebView2 is not null}, printerEmpty={string.IsNullOrWhiteSpace(printerName)}");
                return false;
            }
            var dots = DotsForPaper(billPaperSize);
            Trace($"settings: raw={On(IsRawPrintingEnabled(billPaperSize))} mode={GetCommandMode()} " +
                  $"autocut={On(IsAutoCutEnabled())} widthDots={dots} paper='{billPaperSize}' user='{SessionContext.UserName ?? "?"}'");

            // 1. Force the document to the printer width (dots / 8 per mm -> CSS px)
            //    and hide the scrollbar; the zoom scales it so one CSS px maps to one dot.
            var wPx = Math.Round(dots / 8.0 * 96.0 / 25.4, MidpointRounding.AwayFromZero);
            var zoom = dots / wPx;
            var fit = $"(function(){{var o=document.getElementById('cbEscPosPrint');if(o)o.remove();" +
                $"var s=document.createElement('style');s.id='cbEscPosPrint';" +
                $"s.textContent='body{{width:{wPx.ToString("0.#", CultureInfo.InvariantCulture)}px !important;margin:0 !important;padding:0 !important;" +
                $"zoom:{zoom.ToString("0.######", CultureInfo.InvariantCulture)} !important;" +
                $"}}html::-webkit-scrollbar,body::-webkit-scrollbar{{width:0 !important;height:0 !important;}}" +
                $"html{{scrollbar-width:none !important;overflow:hidden !important;}}';" +
                $"document.head.appendChild(s);}})()";
            await web.CoreWebView2.ExecuteScriptAsync(fit).ConfigureAwait(true);

            // 2. Measure the device pixel ratio and the content size.
            var dpr = 1.0;
            double contentW = 0, contentH = 0;
            try
            {
                if (double.TryParse((await web.CoreWebView2.ExecuteScriptAsync("window.devicePixelRatio")
                        .ConfigureAwait(true)).Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d > 0) dpr = d;
                // Measure the .wrap element (the content the fit script
                // constrained to printer width).
                if (double.TryParse((await web.CoreWebView2.ExecuteScriptAsync(
                        "(document.querySelector('.wrap')||document.body).getBoundingClientRect().width")
                        .ConfigureAwait(true)).Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out var w) && w > 10) contentW = w;
                if (double.TryParse((await web.CoreWebView2.ExecuteScriptAsync(
                        "Math.max((document.querySelector('.wrap')||document.body).getBoundingClientRect().height, document.body.getBoundingClientRect().height)")
                        .ConfigureAwait(true)).Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out var hh) && hh > 50) contentH = hh;
            }
            catch { Trace("measure threw"); }
            if (contentW <= 10 || contentH <= 50)
            {
                Trace($"fail: measure contentW={contentW} contentH={contentH} dpr={dpr}");
                return false;
            }
            Trace($"measured: dpr={dpr} contentW={contentW} contentH={contentH}");
            // Size the WebView to the content (+8px margin).
            var winW = (int)Math.Ceiling((contentW + 8) * dpr);
            var winH = (int)Math.Ceiling((contentH + 8) * dpr);
            web.Dock = DockStyle.None;
            web.Bounds = new Rectangle(0, 0, winW, winH);
            await web.CoreWebView2.ExecuteScriptAsync("void 0").ConfigureAwait(true); // flush bounds
            // Re-measure after WebView re-layouts to its real size.
            try
            {
                if (double.TryParse((await web.CoreWebView2.ExecuteScriptAsync(
                        "Math.max((document.querySelector('.wrap')||document.body).getBoundingClientRect().height, document.body.getBoundingClientRect().height)")
                        .ConfigureAwait(true)).Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out var hh2) && hh2 > 50
                    && hh2 + 8 > contentH)
                {
                    contentH = hh2;
                    web.Bounds = new Rectangle(0, 0, winW, (int)Math.Ceiling((contentH + 8) * dpr));
                }
            }
            catch { }

            if (GetCommandMode() == "tspl")
            {
                if (await TryPrintTsplTextAsync(web.CoreWebView2, dots, contentW, printerName).ConfigureAwait(true))
                    return true;
                Trace("tspl text walk failed - falling back to GDI printing");
                return false;
            }

            using var ms = new MemoryStream();
            await web.CoreWebView2.CapturePreviewAsync(
                CoreWebView2CapturePreviewImageFormat.Png, ms).ConfigureAwait(true);
            if (ms.Length == 0) { Trace("fail: capture empty"); return false; }

            using var captured = new Bitmap(ms);
            Trace($"captured: {captured.Width}x{captured.Height}");
            var bmp = captured;

            // Crop to the measured content so no blank rows are sent to the printer.
            // Scale = the captured bitmap width / the content width WebView2
            // laid out (CSS px). bmp is the full captured frame; we crop to
            // content (contentW+8 for padding margin from fit CSS).
            var captureScale = bmp.Width / (contentW + 8.0);
            var cropW = Math.Min(bmp.Width, (int)Math.Round(contentW * captureScale));
            var cropH = Math.Min(bmp.Height, (int)Math.Round(contentH * captureScale));
            if (cropW < 10 || cropH < 10)
            {
                Trace($"fail: crop {cropW}x{cropH}");
                return false;
            }
            using var cropped = cropW == bmp.Width && cropH == bmp.Height
                ? null
                : bmp.Clone(new Rectangle(0, 0, cropW, cropH), bmp.PixelFormat);

            using var bw = ScaleToDots(cropped ?? bmp, dots);
            if (bw is null) return false;
            var (rows, bytesPerRow, h) = Binarize(bw, dots);
            var stream = BuildEscPosStream(rows, bytesPerRow, h);

            // Raw send via RawPrinterHelper.SendBytesToPrinter.
            var ok = RawPrinterHelper.SendBytesToPrinter(printerName.Trim(), stream, out var werr, "Invoice receipt (ESC/POS)");
            Trace($"mode=escpos bytes={stream.Length} sent={ok} w32err={werr}");
            return ok;
        }
        catch (Exception ex)
        {
            Trace("EXCEPTION: " + ex.Message);
            return false; // caller falls back to the system print path
        }
    }

    static Bitmap? ScaleToDots(Bitmap src, int dots)
    {
        if (src.Width <= 0 || src.Height <= 0) return null;
        // Device pixels stay 1:1 — pixel-perfect text.
        if (src.Width == dots) return src;
        // Captured layout differs from the printer width: scale to fit (normally a
        // no-op since the document is forced to `dots` CSS px).
        var newH = Math.Max(1, (int)Math.Round((double)src.Height * dots / src.Width));
        var outB = new Bitmap(dots, newH);
        using var g = Graphics.FromImage(outB);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.SmoothingMode = SmoothingMode.HighQuality;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.DrawImage(src, new Rectangle(0, 0, outB.Width, outB.Height));
        return outB;
    }

    /// <summary>Composite alpha over white then threshold luma → 1bpp, MSB-first rows.
    /// Thermal: set bit = black dot.</summary>
    static (byte[] rows, int bytesPerRow, int h) Binarize(Bitmap bmp, int dots)
    {
        var w = dots;
        var bytesPerRow = (w + 7) / 8;
        var h = bmp.Height;
        var rows = new byte[bytesPerRow * h];

        var rect = new Rectangle(0, 0, w, h);
        var bd = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            var stride = bd.Stride;
            var row = new byte[stride];
            for (var y = 0; y < h; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(bd.Scan0 + (y * stride), row, 0, stride);
                var rowBase = y * bytesPerRow;
                for (var x = 0; x < w; x++)
                {
                    var i = x * 4;
                    int b = row[i], gg = row[i + 1], r = row[i + 2], a = row[i + 3];
                    if (a < 255)
                    {
                        var f = a / 255.0;
                        r = (int)Math.Round(255.0 * (1 - f) + r * f);
                        gg = (int)Math.Round(255.0 * (1 - f) + gg * f);
                        b = (int)Math.Round(255.0 * (1 - f) + b * f);
                    }
                    var lum = 0.299 * r + 0.587 * gg + 0.114 * b;
                    if (lum < 128)
                    {
                        rows[rowBase + (x >> 3)] |= (byte)(0x80 >> (x & 7));
                    }
                }
            }
        }
        finally { bmp.UnlockBits(bd); }
        return (rows, bytesPerRow, h);
    }

    /// <summary>ESC @ reset → GS v 0 (m=0) one raster block → ESC J 24-dot feed → cut.</summary>
    static byte[] BuildEscPosStream(byte[] rows, int bytesPerRow, int h)
    {
        using var ms = new MemoryStream(16 + rows.Length);
        // ESC @ – init
        ms.Write(new byte[] { 0x1B, 0x40 });
        // GS v 0 – raster bit image, normal density
        ms.Write(new byte[] { 0x1D, 0x76, 0x30, 0x00 });
        ms.WriteByte((byte)(bytesPerRow & 0xFF));
        ms.WriteByte((byte)((bytesPerRow >> 8) & 0xFF));
        ms.WriteByte((byte)(h & 0xFF));
        ms.WriteByte((byte)((h >> 8) & 0xFF));
        ms.Write(rows);
        // ESC J n – feed 24 dots (small padding under the last line), then
        // GS V 66 24 – partial cut (do not sever the paper completely).
        ms.Write(new byte[] { 0x1B, 0x4A, 24 });
        ms.Write(new byte[] { 0x1D, 0x56, 0x42, 24 });
        return ms.ToArray();
    }

    /// <summary>Lay the rows out as one TSPL label
    /// → SIZE/GAP/DIRECTION/CLS/BITMAP/PRINT.</summary>
    static byte[] BuildTsplStream(byte[] rows, int bytesPerRow, int h, int dots)
    {
        var pageMm = dots == Dots58 ? 58 : 76;
        // Page height: content + a 24-dot feed tail.
        var pageH = h + 24;
        var pageHmm = (int)Math.Ceiling(pageH / 8.0);
        var lines = new[]
        {
            $"SIZE {pageMm} mm,{pageHmm} mm",
            "GAP 3 mm, 0 mm",
            "SET RIBBON OFF",
            "DIRECTION 1",
            "REFERENCE 0,0",
            "OFFSET 0 mm",
            "SET PEEL OFF",
            IsAutoCutEnabled() ? "SET CUTTER ON" : "SET CUTTER OFF",
            IsAutoCutEnabled() ? "SET TEAR OFF" : "SET TEAR ON",
            "CLS",
            $"BITMAP 0,0,{bytesPerRow},{pageH},1",
        };
        // Pad the image block to the full page height.
        var collapsed = new byte[bytesPerRow * pageH];
        Buffer.BlockCopy(rows, 0, collapsed, 0, rows.Length);
        using var ms = new MemoryStream(96 + collapsed.Length);
        void Cmd(string s)
        {
            var b = Encoding.ASCII.GetBytes(s);
            ms.Write(b);
            ms.Write(new byte[] { 0x0D, 0x0A });
        }
        foreach (var l in lines) Cmd(l);
        ms.Write(collapsed);
        ms.Write(new byte[] { 0x0D, 0x0A });
        Cmd("PRINT 1,1");
        return ms.ToArray();
    }

    /// <summary>Text print for the TSPL printer: walk the DOM (same .wrap the
    /// captured-bitmap path uses) collecting every text node's bounding rect +
    /// font size/bold/align/table/underline/strike, relative to .wrap; dashed
    /// divider rules are returned with flag 2.</summary>
    const string TsplWalkScript = @"(function(){
var wrap=document.querySelector('.wrap')||document.body;
var wr=wrap.getBoundingClientRect(),wl=wr.left,wt=wr.top;
var out=[];
function push(x,y,w,h,t,fs,f,al,itb,ul,stl){
  out.push([Math.round(x),Math.round(y),Math.round(w),Math.round(h),t,Math.round(fs),f,al,itb,ul,stl]);
}
var w=document.createTreeWalker(wrap,4,null,false),n;
while(n=w.nextNode()){
  var raw=n.nodeValue;
  if(!raw||!raw.trim())continue;
  var el=n.parentElement;
  var itb=(el.closest&&el.closest('table'))?1:0;
  var cs=window.getComputedStyle(el);
  var fs=parseFloat(cs.fontSize)||12;
  var b=(cs.fontWeight==='bold'||(parseInt(cs.fontWeight)||0)>=600)?1:0;
  var al=cs.textAlign==='center'?1:(cs.textAlign==='right'?2:0);
  var deco=(cs.textDecorationLine||cs.textDecoration||'');
  var ul=deco.indexOf('underline')>=0?1:0;
  var stl=deco.indexOf('line-through')>=0?1:0;
  var rg=document.createRange();rg.selectNodeContents(n);
  var rc=rg.getClientRects();
  if(!rc.length)continue;
  if(rc.length===1){
    var r=rc[0];
    push(r.left-wl,r.top-wt,r.width,r.height,raw.replace(/\s+/g,' ').trim(),fs,b,al,itb,ul,stl);
  }else{
    var lines=raw.split('\n');
    var i;
    if(lines.length===rc.length){
      for(i=0;i<rc.length;i++){
        var ln=lines[i].replace(/\s+/g,' ').trim();
        if(!ln)continue;
        var r2=rc[i];
        push(r2.left-wl,r2.top-wt,r2.width,r2.height,ln,fs,b,al,itb,ul,stl);
      }
    }else{
      var s=raw.replace(/\s+/g,' ').trim();
      var tot=0;for(i=0;i<rc.length;i++)tot+=rc[i].width;
      var pos=0;
      for(i=0;i<rc.length;i++){
        var cnt=Math.max(1,Math.round(s.length*rc[i].width/tot));
        var part=s.substr(pos,cnt);
        pos+=cnt;
        var r3=rc[i];
        push(r3.left-wl,r3.top-wt,r3.width,r3.height,part.trim(),fs,b,al,itb,ul,stl);
      }
    }
  }
}
var all=wrap.querySelectorAll('*');
for(var i=0;i<all.length;i++){
  var e=all[i];
  var r=e.getBoundingClientRect();
  if(r.height<3&&r.width>20){
    var c2=window.getComputedStyle(e);
    var bt=c2.borderTopStyle,bb=c2.borderBottomStyle;
    if((bt&&bt!=='none'&&bt!=='hidden')||(bb&&bb!=='none'&&bb!=='hidden')){
      out.push([Math.round(r.left-wl),Math.round(r.top-wt),Math.round(r.width),2,'',0,2,0,0,0,0]);
    }
  }
}
return out;})()";

    private sealed record TsplItem(
        int X, int Y, int W, int H, string Text, int Flag, int Align, int InTable, int Ul, int St);

    static async Task<bool> TryPrintTsplTextAsync(
        Microsoft.Web.WebView2.Core.CoreWebView2 cw, int dots, double contentW, string printerName)
    {
        string raw;
        try { raw = await cw.ExecuteScriptAsync(TsplWalkScript).ConfigureAwait(true); }
        catch (Exception ex) { Trace("tspl text walk threw: " + ex.Message); return false; }

        var items = new List<TsplItem>();
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) { Trace("tspl text walk: not an array"); return false; }
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Array || el.GetArrayLength() < 8) continue;
                var x = el[0].GetInt32();
                var y = el[1].GetInt32();
                var w = el[2].GetInt32();
                var h = el[3].GetInt32();
                var text = el[4].GetString() ?? "";
                var flag = el[6].GetInt32();
                var align = el[7].GetInt32();
                var inTable = el.GetArrayLength() > 8 ? el[8].GetInt32() : 0;
                var ul = el.GetArrayLength() > 9 ? el[9].GetInt32() : 0;
                var st = el.GetArrayLength() > 10 ? el[10].GetInt32() : 0;
                if (flag != 2 && string.IsNullOrWhiteSpace(text)) continue;
                items.Add(new TsplItem(x, y, w, h, text, flag, align, inTable, ul, st));
            }
        }
        catch (Exception ex) { Trace("tspl text walk parse: " + ex.Message); return false; }

        var textCount = items.Count(i => i.Flag != 2);
        if (textCount < 3) { Trace($"tspl text walk: only {textCount} text fragments"); return false; }

        var sx = contentW > 10 ? dots / contentW : 1.0;
        var stream = BuildTsplTextStream(items, dots, sx);
        // Same RawPrinterHelper output path as the ESC/POS stream.
        var ok = RawPrinterHelper.SendBytesToPrinter(printerName.Trim(), stream, out var werr, "Invoice receipt (TSPL text)");
        Trace($"tspl-text items={items.Count} bytes={stream.Length} sent={ok} w32err={werr}");
        return ok;
    }

    static byte[] BuildTsplTextStream(List<TsplItem> items, int dots, double sx)
    {
        var pageMm = dots == Dots58 ? 58 : 76;
        var minY = 0;
        foreach (var it in items) minY = Math.Max(minY, it.Y + Math.Max(2, it.H));
        var pageH = minY + 24;
        var pageHmm = (int)Math.Ceiling(pageH / 8.0);

        // Leave a 26-dot margin: scale into the narrower effective width.
        var effDots = dots > 26 ? dots - 26 : dots;
        var sxEff = effDots / (double)dots * sx;

        using var ms = new MemoryStream(8192);
        void Cmd(string s)
        {
            var b = Encoding.ASCII.GetBytes(s);
            ms.Write(b);
            ms.Write(new byte[] { 0x0D, 0x0A });
        }
        Cmd($"SIZE {pageMm} mm,{pageHmm} mm");
        Cmd("GAP 3 mm, 0 mm");
        Cmd("SET RIBBON OFF");
        Cmd("DIRECTION 1");
        Cmd("REFERENCE 0,0");
        Cmd("OFFSET 0 mm");
        Cmd("SET PEEL OFF");
        Cmd(IsAutoCutEnabled() ? "SET CUTTER ON" : "SET CUTTER OFF");
        Cmd(IsAutoCutEnabled() ? "SET TEAR OFF" : "SET TEAR ON");
        Cmd("CLS");

        // Sort by row, then by column.
        items.Sort((a, b) => a.Y == b.Y ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));

        // Merge rows whose Y is within 8px of the current line's Y into a single
        // logical line so fragments of one line share the same Y.
        var ordered = new List<TsplItem>();
        var curY = int.MinValue;
        foreach (var it in items)
        {
            if (curY == int.MinValue || it.Y - curY > 8) curY = it.Y;
            ordered.Add(it with { Y = curY });
        }

        var dbg = $"tspl-text geom: n={ordered.Count} minX={ordered.Min(i => i.X)} maxX={ordered.Max(i => i.X + i.W)} " +
                  $"minY={ordered.Min(i => i.Y)} maxY={minY} pageHmm={pageHmm}";
        Trace(dbg);
        var first = false;
        foreach (var it in ordered)
        {
            var yDot = (int)Math.Round(it.Y * sxEff);
            if (yDot < 0)
            {
                Trace($"tspl-text clamp: y {yDot} -> 0 (text='{it.Text}')");
                yDot = 0;
            }

            if (it.Flag == 2)
            {
                var lenDot = (int)Math.Round((it.X + it.W) * sxEff);
                if (lenDot < 8) { Trace($"tspl-text skip bar: width {lenDot} at y={yDot}"); continue; }
                Cmd($"BAR 0,{yDot},{lenDot},2");
                continue;
            }

            var txt = SanitizeForTspl(it.Text);

            // TSPL built-in font picked by line height; fixed char width per font.
            var font = FontFor(it.H);
            var charW = CharWidth(font);
            var maxChars = effDots - 2;
            var wDots = txt.Length * charW;

            int x;
            var isCenter = it.Align == 1 && it.InTable == 0;
            if (isCenter) x = (int)Math.Round((it.X + it.W / 2.0) * sxEff - wDots / 2.0);
            else if (it.Align == 2 && it.InTable == 0) x = (int)Math.Round((it.X + it.W) * sxEff - wDots);
            else x = (int)Math.Round(it.X * sxEff);

            // Too wide: step the font down until it fits or the smallest font is reached.
            while (x + wDots > maxChars && font != "1")
            {
                font = font == "3" ? "2" : "1";
                charW = CharWidth(font);
                wDots = txt.Length * charW;
                if (isCenter) x = (int)Math.Round((it.X + it.W / 2.0) * sxEff - wDots / 2.0);
                else if (it.Align == 2 && it.InTable == 0) x = (int)Math.Round((it.X + it.W) * sxEff - wDots);
            }

            if (x < 0)
            {
                Trace($"tspl-text clamp: x {x} -> 0 (text='{txt}' align={it.Align})");
                x = 0;
            }
            var maxChars2 = Math.Max(0, (maxChars - x) / charW);
            if (txt.Length > maxChars2) txt = txt[..maxChars2].TrimEnd();

            if (txt.Length == 0) continue;
            var escTxt = txt.Replace("\"", "\\[\"]");
            var cmd = $"TEXT {x},{yDot},\"{font}\",0,1,1,\"{escTxt}\"";
            if (!first) { Trace("tspl-text first: " + cmd); first = true; }
            Cmd(cmd);
            if (it.Flag == 1) Cmd($"TEXT {x + 1},{yDot},\"{font}\",0,1,1,\"{escTxt}\"");

            // text-decoration lines drawn ourselves — fragment width px → printer dots
            var uw = Math.Max(8, Math.Min((int)Math.Round((it.W > 0 ? it.W : wDots / Math.Max(1, txt.Length)) * sxEff), maxChars - x));
            if (it.Ul == 1) Cmd($"BAR {x},{yDot + (int)Math.Round(it.H * sxEff) - 2},{uw},1");
            if (it.St == 1) Cmd($"BAR {x},{yDot + (int)Math.Round(it.H * sxEff / 2.0)},{uw},1");
        }
        Trace($"tspl-text stream: SIZE {pageMm}mm h={pageHmm}mm gap=3mm direction=1 tear=on " +
              $"bars={ordered.Count(i => i.Flag == 2)} texts={ordered.Count(i => i.Flag != 2)} print=1,1");
        Cmd("PRINT 1,1");
        return ms.ToArray();
    }

    // Font by CSS line height: "3" for large text, "2" for mid-size, "1" for small.
    static string FontFor(int h)
    {
        return h > 15 ? (h > 22 ? "3" : "2") : "1";
    }

    static int CharWidth(string font) => font == "1" ? 9 : font == "2" ? 14 : 22;

    static string SanitizeForTspl(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        s = s.Replace("₹", "Rs.").Replace("₨", "Rs.")
             .Replace('–', '-').Replace('—', '-').Replace('•', '-')
             .Replace('‘', '\'').Replace('’', '\'').Replace('“', '"').Replace('”', '"');
        // TSPL text must be ASCII-only; anything else gets dropped.
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            if (ch >= 32 && ch <= 126) sb.Append(ch);
        }
        return sb.ToString();
    }
}
