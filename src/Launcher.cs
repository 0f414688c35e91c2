/*
 * Starts the desktop ERP for one workspace. Main verifies the installed files, removes WebView2
 * override variables and shows any exception in a message box. RunVerified resolves the port and
 * data folder from environment variables. A named mutex then allows one window per folder and
 * port, and a named event lets a second launch signal the first before it exits.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal static class Launcher {
    internal const string Product = "BRARANIX ERP";
    internal const int DefaultPort = 5190;

    [STAThread]
    static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            ErpRuntime.VerifyFiles(root);
            string[] unsafeHostControls = new string[] {
                "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS",
                "WEBVIEW2_BROWSER_EXECUTABLE_FOLDER",
                "WEBVIEW2_USER_DATA_FOLDER",
                "WEBVIEW2_PIPE_FOR_SCRIPT_DEBUGGER",
                "WEBVIEW2_WAIT_FOR_SCRIPT_DEBUGGER"
            };
            // Passing null deletes each variable from this process's environment before
            // RunVerified runs.
            foreach (string unsafeHostControl in unsafeHostControls) Environment.SetEnvironmentVariable(unsafeHostControl, null);
            RunVerified(root);
        } catch (Exception error) {
            MessageBox.Show(error.Message, Product, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RunVerified(string root) {
        int? requestedPort = null;
        string portText = Environment.GetEnvironmentVariable("BRARANIX_ERP_PORT");
        if (!string.IsNullOrEmpty(portText)) {
            int port;
            // An unset or empty variable means no requested port. A value that is not an integer,
            // or that falls outside 1024–65535, stops startup with no fallback.
            if (!TryReadPort(portText, out port)) throw new InvalidOperationException("BRARANIX_ERP_PORT must be an integer from 1024 to 65535.");
            requestedPort = port;
        }
        string dataDirectory = Environment.GetEnvironmentVariable("BRARANIX_ERP_DATA");
        if (string.IsNullOrEmpty(dataDirectory)) {
            dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRARANIX", "ERP-Workspace");
        }
        dataDirectory = Path.GetFullPath(dataDirectory);
        string instanceName = WorkspaceInstanceName(dataDirectory, requestedPort);
        using (EventWaitHandle focusRequest = new EventWaitHandle(false, EventResetMode.AutoReset, instanceName + "-Focus"))
        using (Mutex singleInstance = new Mutex(false, instanceName)) {
            bool acquired;
            // WaitOne(0) never blocks. AbandonedMutexException means a previous owner exited
            // without releasing, and ownership still passes to this thread.
            try { acquired = singleInstance.WaitOne(0); }
            catch (AbandonedMutexException) { acquired = true; }
            // A second launch for the same workspace and port only signals the focus event and
            // returns.
            if (!acquired) { focusRequest.Set(); return; }
            try {
                using (ErpWindow window = new ErpWindow(root, dataDirectory, requestedPort, focusRequest)) {
                    Application.Run(window);
                }
            } finally { singleInstance.ReleaseMutex(); }
        }
    }

    internal static bool TryReadPort(string value, out int port) {
        // NumberStyles.Integer allows surrounding whitespace and a leading sign. "80" parses but
        // fails the range check.
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out port) && port >= 1024 && port <= 65535;
    }

    internal static string WorkspaceInstanceName(string dataDirectory, int? requestedPort) {
        // Paths that differ only in case or trailing separators, such as C:\Data\ and c:\data, map
        // to one name.
        string normalized = Path.GetFullPath(dataDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
        using (SHA256 sha = SHA256.Create()) {
            // The uppercase hex digest is cut to its first 24 characters. With no requested port
            // the name ends in -5190, the same as an explicit 5190.
            string fingerprint = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(normalized))).Replace("-", "").Substring(0, 24);
            return "Local\\BRARANIX-ERP-Workspace-" + fingerprint + "-" + (requestedPort ?? DefaultPort).ToString(CultureInfo.InvariantCulture);
        }
    }
}
