/*
 * Starts the desktop client: sets up Windows Forms rendering, then runs MainWindow's message loop
 * until that window closes.
 */
using System;
using System.Windows.Forms;

namespace SyleRo.Seldavex {
        /// <summary>
        /// Starts the REST client window.
        /// </summary>
        static class Program {
                [STAThread]
                static void Main() {
                        Application.EnableVisualStyles();
                        // Must run before any window is created, or Windows Forms throws.
                        Application.SetCompatibleTextRenderingDefault(false);
                        Application.Run(new MainWindow());
                }
        }
}
