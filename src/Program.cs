/*
 * Runs one instance per session: a later launch sets the named Show event and exits, while the
 * first runs ChiriApp, passing whether "--hidden" was given.
 */
using System;
using System.Threading;
using System.Windows.Forms;
namespace Chiri
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            var mutex = new Mutex(true, @"Local\Chiri.Single", out bool first);
            try
            {
                if (!first)
                {
                    // Failures are ignored so a second launch still exits quietly if the event
                    // does not exist.
                    try { using (var ev = EventWaitHandle.OpenExisting(@"Local\Chiri.Show")) { ev.Set(); } } catch { }
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                new ChiriApp(Array.Exists(args, a => a == "--hidden")).Run();
                // Keeps the mutex alive until Run returns.
                GC.KeepAlive(mutex);
            }
            finally { mutex?.Dispose(); }
        }
    }
}
