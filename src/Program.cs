/*
 * Runs the main form as the application's message loop on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace PelraNix
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new frmMain());
        }
    }
}
