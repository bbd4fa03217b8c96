/*
 * Starts the program by running one MiOSWindow on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace MiOS_Subsystem5 {
    static class Program {
        [STAThread]
        static void Main() {
            Application.Run(new MiOSWindow());
        }
    }
}
