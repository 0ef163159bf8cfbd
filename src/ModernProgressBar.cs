/*
 * A progress bar that paints itself: a native track where visual styles allow, then a blue fill
 * scaled to Value over Maximum.
 */
using System.Windows.Forms;
using System.Drawing;

namespace RenroTor.ModInstaller
{
    public class ModernProgressBar : ProgressBar
    {
        public ModernProgressBar()
        {
            // UserPaint makes Windows Forms send drawing to OnPaint instead of the native control.
            SetStyle(ControlStyles.UserPaint, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle rec = ClientRectangle;
            // For a 400-pixel bar at Value 50 of 100, the fill is 400 * 0.5 - 4 = 196 pixels.
            rec.Width = (int)(rec.Width * ((double)Value / Maximum)) - 4;
            if (ProgressBarRenderer.IsSupported)
            {
                ProgressBarRenderer.DrawHorizontalBar(e.Graphics, ClientRectangle);
            }
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(0, 120, 215)))
            {
                e.Graphics.FillRectangle(brush, 2, 2, rec.Width, rec.Height - 4);
            }
        }
    }
}
