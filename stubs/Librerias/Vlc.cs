// Stand-in for Vlc.DotNet.Forms (not served by NuGet): a player is not rebuilt. VlcControl takes the
// library folder and player options; Play shows the stream address it was given (no video); Stop clears it.
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Vlc.DotNet.Forms
{
    public class VlcControl : Control, ISupportInitialize
    {
        public DirectoryInfo VlcLibDirectory { get; set; }

        public string[] VlcMediaplayerOptions { get; set; }

        public VlcControl() { BackColor = Color.Black; ForeColor = Color.White; }

        public void BeginInit() { }

        public void EndInit() { }

        public void Play(Uri uri, params string[] options) { Text = uri.ToString(); Invalidate(); }

        public void Stop() { Text = ""; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor);
        }
    }
}
