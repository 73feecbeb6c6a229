/*
 * Plays background music and a button click through two WPF MediaPlayer instances. Music plays
 * only while sounds are enabled and neither a game nor a video is active. Each setter updates its
 * flag and re-evaluates that rule. A video pauses the music so it resumes where it left off, while
 * a running game stops it. Load failures are passed to the report callback.
 */
using System;
using System.IO;
using System.Windows.Media;

namespace SelviRo
{
    public sealed class LauncherAudio : IDisposable
    {
        private readonly MediaPlayer music = new MediaPlayer();
        private readonly MediaPlayer click = new MediaPlayer();
        private bool enabled, inGame, inVideo;

        public LauncherAudio(string directory, bool sounds, Action<string> report)
        {
            enabled = sounds; music.Volume = 0.22; click.Volume = 0.65;
            music.MediaFailed += (_, e) => report("Не удалось воспроизвести музыку: " + e.ErrorException.Message);
            click.MediaFailed += (_, e) => report("Не удалось воспроизвести звук кнопки: " + e.ErrorException.Message);
            music.Open(new Uri(Path.Combine(directory, "music.mp3")));
            click.Open(new Uri(Path.Combine(directory, "click.mp3")));
            if (enabled) music.Play();
        }

        public void Enable(bool value) { enabled = value; if (enabled && !inGame && !inVideo) music.Play(); else { music.Pause(); click.Stop(); } }
        public void VideoPlaying(bool value) { inVideo = value; if (inVideo) music.Pause(); else if (enabled && !inGame) music.Play(); }
        public void GameRunning(bool value) { inGame = value; if (inGame) { music.Stop(); click.Stop(); } else if (enabled && !inVideo) music.Play(); }
        /// <summary>
        /// Rewinding first lets a repeated click play again from the start.
        /// </summary>
        public void Click() { if (enabled) { click.Position = TimeSpan.Zero; click.Play(); } }
        public void Dispose() { music.Close(); click.Close(); }
    }
}
