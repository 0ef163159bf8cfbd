/*
 * A WinForms button preset to a flat, borderless look with a blue background, white Segoe UI text
 * and a hand cursor.
 */
using System.Windows.Forms;
using System.Drawing;

namespace RenroTor.ModInstaller
{
    public class ModernButton : Button
    {
        public ModernButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Color.FromArgb(0, 120, 215);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 10F, FontStyle.Regular);
            Cursor = Cursors.Hand;
        }
    }
}
