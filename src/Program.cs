/*
 * Entry point. It checks the command-line flags, runs a self-test and returns its exit code when a
 * test flag is present, and otherwise starts the desktop window. A named mutex that depends on the
 * mode allows one running window per mode.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // The test flags are checked before any UI or mutex is created. If several are passed, the
        // earliest check wins.
        if (args.Contains("--logout-self-test"))
        {
            return LogoutTests.Run();
        }
        if (args.Contains("--route-self-test")) { return NativeTests.RoutePaths(); }
        if (args.Contains("--self-test")) { return NativeTests.Run(); }
        bool qa = args.Contains("--qa");
        string loginFile = null;
        int loginIndex = Array.IndexOf(args, "--login-file");
        // The path is used only when another argument follows the flag. A trailing "--login-file"
        // is ignored.
        if (loginIndex >= 0 && loginIndex + 1 < args.Length)
        {
            loginFile = Path.GetFullPath(args[loginIndex + 1]);
        }
        // QA mode turns diagnostics on even without its own flag.
        string diagnostics = (args.Contains("--diagnostics") || qa) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DESKTOP-SMOKE.json") : null;
        bool readOnlyPreview = args.Contains("--read-only-preview") || File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "READ-ONLY-PREVIEW.flag"));
        // QA takes precedence over read-only preview when choosing the name suffix. Each mode
        // therefore has its own name, so one QA, one read-only and one normal instance can run
        // side by side.
        using (System.Threading.Mutex single = new System.Threading.Mutex(true, "Local\\PRIRIZO_ORBIT_RESPONSIVE_DESKTOP" + (qa ? "_QA" : readOnlyPreview ? "_ReadOnly" : ""), out bool first))
        {
            // A second launch in the same mode shows a message and exits with 0 without opening a
            // window.
            if (!first) { MessageBox.Show("PRIRIZO ORBIT Live Preview A is already running. Open its taskbar window."); return 0; }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Run blocks inside the using block, so the mutex stays owned for as long as the
            // window is open.
            Application.Run(new DesktopClient(qa, diagnostics, loginFile, readOnlyPreview));
        }
        return 0;
    }
}
