/*
 * Reads weights from a serial weighing scale and raises WeightReceived with each parsed value. The
 * constructor builds the port from settings, using a default for any missing or unparsable entry.
 * Start opens the port, and each DataReceived chunk is searched for its first number. Dispose
 * unhooks the handler and closes the port, and calling Start after Dispose throws.
 */
using System.Globalization;
using System.IO.Ports;
using System.Text.RegularExpressions;

namespace PelleVo.UI.Helpers;

public sealed partial class WeighingScaleListener : IDisposable
{
    private readonly SerialPort _port;
    private bool _disposed;

    public event EventHandler<decimal>? WeightReceived;

    public WeighingScaleListener(IReadOnlyDictionary<string, string> settings)
    {
        var portName = Read(settings, "BillingWeighingScalePort", "COM1");
        var baud = ReadInt(settings, "BillingWeighingScaleBaud", 9600);
        var parity = ParseEnum(Read(settings, "BillingWeighingScaleParity", "None"), Parity.None);
        var dataBits = ReadInt(settings, "BillingWeighingScaleDataBits", 8);
        var stopBits = ParseEnum(Read(settings, "BillingWeighingScaleStopBits", "One"), StopBits.One);

        _port = new SerialPort(portName, baud, parity, dataBits, stopBits)
        {
            ReadTimeout = 500,
            NewLine = "\r\n",
        };
        _port.DataReceived += OnDataReceived;
    }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_port.IsOpen)
            _port.Open();
    }

    private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        // InvalidOperationException and IOException raised while reading are swallowed, so they do
        // not escape the serial event handler.
        try
        {
            // Only the first number in the buffered chunk is used. A comma decimal separator is
            // turned into a dot, so "1,5" reads as 1.5.
            var raw = _port.ReadExisting();
            var match = NumberRegex().Match(raw);
            if (!match.Success) return;

            if (!decimal.TryParse(match.Value.Replace(',', '.'), NumberStyles.Number,
                    CultureInfo.InvariantCulture, out decimal weight))
                return;

            // The sign is dropped. When the chunk contains the word kg, the value is multiplied by
            // 1000, so "12.5 kg" is reported as 12500 while "350 g" stays 350.
            weight = Math.Abs(weight);
            if (KgRegex().IsMatch(raw))
                weight *= 1000m;

            WeightReceived?.Invoke(this, weight);
        }
        catch (InvalidOperationException) { }
        catch (IOException) { }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _port.DataReceived -= OnDataReceived;
        if (_port.IsOpen)
            _port.Close();
        _port.Dispose();
    }

    private static string Read(IReadOnlyDictionary<string, string>? settings, string key, string fallback)
    {
        // Missing, blank or null settings use the fallback. Surrounding whitespace and double
        // quotes are stripped, so a quoted port name is read without its quotes.
        if (settings is null || !settings.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
            return fallback;
        return value.Trim().Trim('"');
    }

    private static int ReadInt(IReadOnlyDictionary<string, string>? settings, string key, int fallback)
    {
        return int.TryParse(Read(settings, key, fallback.ToString(CultureInfo.InvariantCulture)), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var value) ? value : fallback;
    }

    private static T ParseEnum<T>(string value, T fallback) where T : struct, Enum
    {
        // Enum names match case-insensitively, so "even" gives Parity.Even. Unknown text gives the
        // fallback.
        return Enum.TryParse(value, ignoreCase: true, out T parsed) ? parsed : fallback;
    }

    private static Regex NumberRegex() => new(@"[-+]?\d+(?:[.,]\d+)?", RegexOptions.CultureInvariant);

    private static Regex KgRegex() => new(@"\bkg\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
