/*
 * Speaks the product count phrase through one lazily created SpeechSynthesizer shared by all
 * callers, under a lock that also guards the last spoken phrase; Reset clears that phrase and
 * stops speech.
 */
using System.Speech.Synthesis;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Speaks product count/qty summary after an invoice line is displayed.
/// </summary>
public static class BillingVoiceHelper
{
    private static readonly object Sync = new();
    private static string _lastSpoken = "";
    private static SpeechSynthesizer? _synth;

    public static void SpeakProductCount(int distinctCount, decimal totalQty, bool enabled)
    {
        if (!enabled) return;
        if (distinctCount <= 0 && totalQty <= 0) return;

        string phrase = BillProductCountHelper.FormatVoice(distinctCount, totalQty);

        lock (Sync)
        {
            // A phrase equal to the last one stays silent; it is recorded before speaking, so one
            // whose speech threw is also skipped next time. Cancelling first means only the newest
            // phrase plays.
            if (string.Equals(_lastSpoken, phrase, StringComparison.Ordinal)) return;
            _lastSpoken = phrase;
            try
            {
                _synth ??= new SpeechSynthesizer();
                _synth.SpeakAsyncCancelAll();
                _synth.SpeakAsync(phrase);
            }
            catch
            {
                // TTS is best-effort — silent failures must not disrupt sales
            }
        }
    }

    public static void Reset()
    {
        lock (Sync)
        {
            _lastSpoken = "";
            try { _synth?.SpeakAsyncCancelAll(); }
            catch { /* ignore */ }
        }
    }
}
