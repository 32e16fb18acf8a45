// Stands in for the game client IxnoFen.exe, which can't be had here: Play starts it and GameWatch
// watches it end. It only says what it is and exits 0 when its window is closed.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxnoFen.Stubs
{
    internal static class Game
    {
        [STAThread]
        static int Main()
        {
            Form f = new Form { Text = "IxnoFen (stand-in)", ClientSize = new Size(420, 120) };
            f.Controls.Add(new Label { Text = "Stand-in for the IxnoFen game client (stubs/Game).\nClose this window to exit.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
            Application.Run(f);
            return 0;
        }
    }
}
