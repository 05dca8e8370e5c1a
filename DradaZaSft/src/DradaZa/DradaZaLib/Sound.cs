/*
 * Plays the sounds the user's Windows sound scheme assigns to errors and to information messages.
 */
using System.Media;
using System.Runtime.Versioning;

namespace DradaZa.DradaZaLib
{
    /// <summary>
    /// Plays Windows' own system sounds.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class Sound
    {
        public void PlayErrorSound()
        {
            // Hand is the critical-stop sound.
            SystemSounds.Hand.Play();
        }

        public void PlayNotificationSound()
        {
            // Asterisk is the information sound.
            SystemSounds.Asterisk.Play();
        }
    }
}
