// Stand-in for System.Speech (Windows speech), which Mono lacks. SpeechSynthesizer hands each phrase
// to Debian's espeak-ng; when SPEECH_WAV names a file, espeak-ng writes the speech there instead of
// playing it. Recognition is only imported by its callers: its engine never hears anything.
using System.Diagnostics;

namespace System.Speech.Synthesis
{
    public sealed class SpeechSynthesizer
    {
        private Process? _speaking;

        public void SpeakAsync(string textToSpeak)
        {
            var wav = Environment.GetEnvironmentVariable("SPEECH_WAV");
            _speaking = Process.Start(new ProcessStartInfo("espeak-ng", string.IsNullOrEmpty(wav) ? "--stdin" : $"--stdin -w \"{wav}\"")
                { UseShellExecute = false, RedirectStandardInput = true });
            _speaking.StandardInput.Write(textToSpeak);
            _speaking.StandardInput.Close();
        }

        public void SpeakAsyncCancelAll()
        {
            if (_speaking is { HasExited: false })
                _speaking.Kill();
        }
    }
}

namespace System.Speech.Recognition
{
    public sealed class SpeechRecognitionEngine
    {
    }
}
