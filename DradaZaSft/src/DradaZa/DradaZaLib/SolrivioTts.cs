using System.Runtime.Versioning;
using System.Speech.Synthesis;

namespace DradaZa.DradaZaLib
{
    [SupportedOSPlatform("windows")]
    public class SolrivioTts
    {
        /// <summary>
        /// Speaks the text aloud on the default audio device and returns when it is done.
        /// </summary>
        public void Speak(string text)
        {
            using SpeechSynthesizer speechSynthesizer = new();
            speechSynthesizer.SetOutputToDefaultAudioDevice();
            speechSynthesizer.Speak(text);
        }
    }
}
