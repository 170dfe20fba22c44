using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using Galsanor.Core;
using Galsanor.DAS.UI;

namespace Galsanor.DAS
{
    /// <summary>
    /// DAS.exe: the data server with its window, or (under the service host) the data server alone.
    /// A window started while the server already runs in another process shows that server.
    /// </summary>
    public static class DasMain
    {
        /// <summary>
        /// Started by Loader.StartDAS (an "/activator:" argument): the window starts in the tray.
        /// </summary>
        public static bool autoStarted;

        /// <summary>
        /// Set while the data server runs in this process; without it the window may close alone.
        /// </summary>
        public static EventWaitHandle serverLoadedFlag;

        /// <summary>
        /// Signalled by another start of the program to bring this window back; named handles do not
        /// reach other processes under Mono, so there it stays null.
        /// </summary>
        public static EventWaitHandle uiLoaded;

        [STAThread]
        static void Main(string[] args)
        {
            bool mono = Type.GetType("Mono.Runtime") != null;
            if (System.IO.Path.GetFileName(Environment.GetCommandLineArgs()[0]) == "mono-service.exe" || (!mono && !Environment.UserInteractive))
            {
                var service = new OpcService();
                // The server's shutdown stops the service as a stop command does: mono-service stops on
                // SIGTERM and removes its lock file.
                DataServer.ShutdownHandler = reason =>
                {
                    if (mono) Mono.Unix.Native.Syscall.kill(Mono.Unix.Native.Syscall.getpid(), Mono.Unix.Native.Signum.SIGTERM);
                    else service.Stop();
                };
                ServiceBase.Run(service);
                return;
            }
            autoStarted = args.Any(a => a.StartsWith("/activator:"));
            if (!mono)
            {
                uiLoaded = new EventWaitHandle(false, EventResetMode.ManualReset, "Galsanor.DAS.uiLoaded", out bool created);
                if (!created)
                {
                    uiLoaded.Set();
                    return;
                }
            }
            if (!Loader.ServerAnswers(int.Parse(Loader.Port))) Run();
            Application.EnableVisualStyles();
            var form = new MainForm();
            // Started into the tray, the form leaves the taskbar before its handle exists: under Mono,
            // leaving it in MainForm_Load re-creates the handle being mapped and the loop never runs.
            if (autoStarted) form.ShowInTaskbar = false;
            DataServer.ShutdownHandler = reason => form.BeginInvoke(new Action(Application.Exit));
            Application.Run(form);
            Stop();
        }

        /// <summary>
        /// Starts the data server in this process.
        /// </summary>
        public static void Run()
        {
            DataServer.Instance.Host(null);
            serverLoadedFlag = new EventWaitHandle(true, EventResetMode.ManualReset);
        }

        public static void Stop()
        {
            if (serverLoadedFlag == null) return;
            DataServer.Instance.CloseHost();
            serverLoadedFlag.Dispose();
            serverLoadedFlag = null;
        }
    }
}
