/*
 * Entry point: runs the Windows Forms message loop on a tray context that gets a settings store
 * created without arguments.
 */
using System;
using System.Windows.Forms;
using PelveTec.Core.Storage;

namespace PelveTec;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new TrayContext(new SettingsStore()));
    }
}
