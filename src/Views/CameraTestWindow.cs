/*
 * Plays the RTSP stream at rtspURL through LibVLC inside this window. The player is created only
 * in OnSourceInitialized, once the window's native handle exists to give MediaPlayer as its
 * drawing target, so rtspURL must be set before the window is shown. Any failure there is shown in
 * a message box instead of being thrown. Closing stops the player and disposes it before the
 * LibVLC instance it was made from.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using LibVLCSharp.Shared;

namespace UniversalDeviceApplication.Views
{
    /// <summary>
    /// Plays a device's RTSP video stream through LibVLC, drawn into this window.
    /// </summary>
    public class CameraTestWindow : Window
    {
        private LibVLC libVLC;
        private MediaPlayer player;

        public Uri rtspURL;

        public CameraTestWindow()
        {
            Title = "Camera Test";
            Width = 800;
            Height = 450;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            try
            {
                Title = "Camera Test - " + rtspURL;
                Core.Initialize();
                libVLC = new LibVLC();
                player = new MediaPlayer(libVLC) { Hwnd = new WindowInteropHelper(this).Handle };
                using (Media media = new Media(libVLC, rtspURL))
                {
                    player.Play(media);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The video stream could not be played: " + ex.Message, Title);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            player?.Stop();
            player?.Dispose();
            libVLC?.Dispose();
            base.OnClosed(e);
        }
    }
}
