using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FennoRio.TcpTweaker
{
    static class Program
    {
        private const int ATTACH_PARENT_PROCESS = -1;

        [DllImport("kernel32.dll", EntryPoint = "AttachConsole")]
        private static extern bool AttachConsole(int dwProcessId);

        /// <summary>
        /// Relaunches the current executable with a UAC "runas" verb so the
        /// OS elevation prompt is presented for THIS exact file. Reads the
        /// actual process path via Environment.ProcessPath.
        /// When the host is "dotnet" (framework-dependent run), the compiled
        /// DLL is passed as the first argument so it doesn't try to run it
        /// as an executable.
        /// Explicitly re-passes the inbound args.
        /// </summary>
        public static bool RelaunchAsAdmin(string[]? args = null)
        {
            try
            {
                string exePath = Environment.ProcessPath ?? Application.ExecutablePath;
                var psi = new ProcessStartInfo { UseShellExecute = true, Verb = "runas" };

                // Handle dotnet host launches (dotnet "app.dll")
                if (Path.GetFileNameWithoutExtension(exePath).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
                {
                    psi.FileName = exePath;
                    string? assemblyPath = typeof(Program).Assembly.Location;
                    if (string.IsNullOrEmpty(assemblyPath))
                        assemblyPath = Path.Combine(AppContext.BaseDirectory, "FennoRio TCP Tweaker.dll");
                    // Each argument is quoted, so one containing spaces stays one argument in the
                    // elevated process.
                    string escapedArgs = args != null && args.Length > 0
                        ? (" " + string.Join(" ", args.Select(QuoteArgument))) : "";
                    psi.Arguments = $"\"{assemblyPath}\"" + escapedArgs;
                }
                else
                {
                    psi.FileName = exePath;
                    if (args != null && args.Length > 0)
                        psi.Arguments = string.Join(" ", args.Select(QuoteArgument));
                }

                // A true result only means the elevated process started; the caller exits and
                // leaves the rest to that process.
                return Process.Start(psi) != null;
            }
            catch
            {
                // User cancelled the UAC prompt or task failed to elevate.
                return false;
            }
        }

        /// <summary>
        /// Quotes one argument the way the Windows command-line parser reads it back: a quote is
        /// escaped with a backslash, and backslashes before a quote or the closing quote are
        /// doubled.
        /// </summary>
        private static string QuoteArgument(string arg) =>
            "\"" + System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(arg, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";

        [STAThread]
        private static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "--ui-test")
            {
                // Attaching to the parent console lets the results of a WinForms build reach the
                // terminal that launched it; the exit code carries the result.
                AttachConsole(ATTACH_PARENT_PROCESS);
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
                Environment.Exit(UiSmokeTests.Run());
                return;
            }
            if (args.Length > 0 && (args[0] == "--test" || args[0] == "/self-test"))
            {
                AttachConsole(ATTACH_PARENT_PROCESS);
                // Console setup failures are ignored so that self-tests still run without a
                // console.
                try { Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true }); } catch { }
                Environment.Exit(SelfTests.Run());
                return;
            }
            ApplicationConfiguration.Initialize();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (!NetworkService.IsAdministrator())
            {
                // The unelevated instance exits once the elevated copy has been launched.
                if (RelaunchAsAdmin(args))
                    return;
                
                MessageBox.Show("Administrator privileges are required to run FennoRio.com TCP Tweaker.\r\n\r\nPlease right-click the application and select 'Run as administrator'.",
                                "FennoRio.com TCP Tweaker",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                return;
            }

            var splash = new SplashScreenForm();
            splash.Show();
            splash.UpdateProgress(5, "Starting FennoRio.com TCP Tweaker...");

            var mainForm = new MainForm(splash);
            // The splash stays visible while the main form loads and is closed only once that form
            // is first shown.
            mainForm.Shown += (_, _) =>
            {
                splash.Close();
                splash.Dispose();
            };
            Application.Run(mainForm);
        }
    }
}
