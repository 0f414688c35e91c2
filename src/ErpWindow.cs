/*
 * Hosts a local web application in a WebView2 window. It picks a loopback port, launches node.exe
 * from the root folder as a server on that port, waits for the server to print its ready line,
 * then points the browser at the server's root page. StartAsync drives this sequence and the Retry
 * button runs it again: StartServerAsync chooses ports and retries them, StartWorkerAsync runs one
 * process, and NavigateHomeAsync loads the page. Every failure ends in ShowFailure, which stops
 * the worker and shows the status panel with Retry. The starting, ready and closing flags and the
 * worker field are shared state, and closing is checked after each await so a closing window stops
 * partway through.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class ErpWindow : Form
{
    private readonly string root;
    private readonly string data;
    /// <summary>
    /// Port forced by the caller. When set, only that port is tried and it is not written to
    /// desktop-port.txt.
    /// </summary>
    private readonly int? requestedPort;
    /// <summary>
    /// Port of the current attempt. After a successful probe of port 0 it holds the number Windows
    /// assigned.
    /// </summary>
    private int port;
    /// <summary>
    /// Loopback origin built from port. IsLocalApp compares navigations against it, and
    /// StartWorkerAsync derives the ready line from it.
    /// </summary>
    private Uri origin;
    /// <summary>
    /// Polled without blocking by CheckWindow; a signal restores and activates this window.
    /// </summary>
    private readonly System.Threading.EventWaitHandle activate;
    private readonly Timer monitor;
    private readonly Panel statusPanel;
    private readonly Label statusLabel;
    private readonly Button retry;
    private readonly WebView2 view;
    private Process worker;
    /// <summary>
    /// Matches only whole error codes because the lookarounds reject a letter, digit or underscore
    /// on either side. So EACCESS or XEPERM do not count, while "Error: EACCES, open" yields
    /// EACCES.
    /// </summary>
    private static readonly Regex KnownWorkerErrors = new Regex(
        "(?<![A-Z_0-9])(EADDRINUSE|EACCES|EPERM|ENOENT|ENOTDIR|ENOSPC|MODULE_NOT_FOUND|ERR_INVALID_ARG_VALUE)(?![A-Z_0-9])",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// First known error code seen on the current worker's stderr, or null. It is reset for each
    /// worker and read by WorkerFailure and by the port retry check.
    /// </summary>
    private string workerIssue;
    /// <summary>
    /// starting blocks re-entry of StartAsync, ready arms the crash check in CheckWindow, and
    /// closing makes pending async steps return early.
    /// </summary>
    private bool starting;
    private bool ready;
    private bool closing;

    internal ErpWindow(string root, string data, int? requestedPort, System.Threading.EventWaitHandle activate)
    {
        this.root = root;
        this.data = data;
        this.requestedPort = requestedPort;
        this.activate = activate;
        Text = "BRARANIX ERP";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new System.Drawing.Size(1240, 820);
        MinimumSize = new System.Drawing.Size(680, 520);
        view = new WebView2 { Dock = DockStyle.Fill, Margin = Padding.Empty, Visible = false };
        statusPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(28), Height = 168, MinimumSize = new System.Drawing.Size(0, 168) };
        statusLabel = new Label { AutoSize = false, Dock = DockStyle.Top, Height = 76, Text = "Starting BRARANIX ERP...", TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        retry = new Button { Text = "Retry", Dock = DockStyle.Top, Height = 36, Visible = false };
        retry.Click += async (sender, args) => await StartAsync();
        // The label is added after the button, so docking puts the label at the top with the
        // button below it.
        statusPanel.Controls.Add(retry);
        statusPanel.Controls.Add(statusLabel);
        // Row 0 sizes to the status panel and row 1 gives the rest of the window to the browser.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty, Padding = Padding.Empty };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.Controls.Add(statusPanel, 0, 0);
        layout.Controls.Add(view, 0, 1);
        Controls.Add(layout);
        ResumeLayout(true);
        // This is a Forms timer, so CheckWindow runs on the UI thread every 350 ms for the life of
        // the window.
        monitor = new Timer { Interval = 350 };
        monitor.Tick += CheckWindow;
        monitor.Start();
        // Startup begins only once the window is shown, so the status text is visible while the
        // server comes up.
        Shown += async (sender, args) => await StartAsync();
    }

    private async Task StartAsync()
    {
        // Shown and the Retry button both call this, so a second call while one is still running
        // or after closing has begun is dropped instead of starting a second server.
        if (starting || closing)
        {
            return;
        }
        starting = true;
        // Cleared so CheckWindow does not report the worker stopped below as a crash.
        ready = false;
        retry.Visible = false;
        statusLabel.Text = "Starting BRARANIX ERP...";
        statusPanel.Visible = true;
        view.Visible = false;
        // Any worker left from an earlier attempt is killed, so Retry always starts a fresh
        // process.
        StopWorker();
        try
        {
            // The data folder holds the port file, the log and the browser profile, so it must
            // exist before any of them is touched.
            Directory.CreateDirectory(data);
            await StartServerAsync();
            if (closing)
            {
                return;
            }
            PrepareBrowserForNavigation();
            // The browser core is created only on the first successful pass and is reused on
            // Retry, so the settings and both handlers are attached once.
            if (view.CoreWebView2 == null)
            {
                // The browser profile lives in data\WebView2. StartServerAsync treats the
                // existence of that folder as a sign of an earlier launch.
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
                    null,
                    Path.Combine(data, "WebView2"));
                if (closing)
                {
                    return;
                }
                await view.EnsureCoreWebView2Async(environment);
                if (closing)
                {
                    return;
                }
                view.CoreWebView2.Settings.AreDevToolsEnabled = false;
                view.CoreWebView2.Settings.IsPasswordAutosaveEnabled = true;
                view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                // Navigate sees every navigation, including the home load, and cancels anything
                // off the local origin.
                view.CoreWebView2.NavigationStarting += Navigate;
                view.CoreWebView2.NewWindowRequested += OpenNewWindow;
            }
            await NavigateHomeAsync();
            if (closing)
            {
                return;
            }
            statusPanel.Visible = false;
            view.Visible = true;
            ready = true;
            Log("ready");
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // Raised when no WebView2 runtime is installed; Retry works once it is.
            ShowFailure("Install the Microsoft Edge WebView2 Runtime, then retry.", "webview2-runtime-missing");
        }
        catch (InvalidOperationException ex)
        {
            // These messages come from the steps above and are written for the user.
            ShowFailure(ex.Message, "startup-failed");
        }
        catch (Exception ex)
        {
            // Any other exception gets a generic text, and only its type name is logged.
            ShowFailure("BRARANIX ERP could not start. See startup.log in the BRARANIX ERP data folder.", ex.GetType().Name);
        }
        finally
        {
            // Cleared in every outcome so Retry can run again.
            starting = false;
        }
    }

    /// <summary>
    /// Chooses a port and starts the worker on it. A requested, saved or profile-implied port gets
    /// one attempt. Otherwise there are up to nine: DefaultPort through DefaultPort+7, then 0 so
    /// Windows picks a free port. A busy probe, or a worker reporting EADDRINUSE, EACCES or EPERM,
    /// moves on to the next attempt; anything else throws.
    /// </summary>
    private async Task StartServerAsync()
    {
        string portFile = Path.Combine(data, "desktop-port.txt");
        int? previousPort = requestedPort;
        if (!previousPort.HasValue && File.Exists(portFile))
        {
            int savedPort;
            // A port file that exists but does not parse is an error, not a reason to pick a new
            // port.
            if (!Launcher.TryReadPort(File.ReadAllText(portFile), out savedPort))
            {
                throw new InvalidOperationException(
                    "The saved BRARANIX ERP desktop address is invalid. See startup.log in the BRARANIX ERP data folder.");
            }
            previousPort = savedPort;
        }
        // A browser profile with no port file pins DefaultPort, which keeps the page origin the
        // same as on earlier launches.
        if (!previousPort.HasValue && Directory.Exists(Path.Combine(data, "WebView2")))
        {
            previousPort = Launcher.DefaultPort;
        }
        int attempts = previousPort.HasValue ? 1 : 9;
        for (int attempt = 0; attempt < attempts; ++attempt)
        {
            // Example: with no previous port, attempt 0 asks for DefaultPort, attempt 3 for
            // DefaultPort+3, and attempt 8 for 0.
            int requested = previousPort ?? (attempt == 8 ? 0 : Launcher.DefaultPort + attempt);
            port = requested;
            try
            {
                // The probe binds and then releases the port. If it throws, port keeps the
                // requested value set above.
                port = ProbeDesktopPort(requested);
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                Log("port-probe", "port=" + requested + " code=" + ex.SocketErrorCode);
                if (ex.SocketErrorCode == System.Net.Sockets.SocketError.AddressAlreadyInUse)
                {
                    if (attempt + 1 < attempts)
                    {
                        continue;
                    }
                    throw new InvalidOperationException(PortInUse());
                }
                // Other socket errors on a fixed port are only logged, and the worker is still
                // tried on that port. Port 0 has no such fallback.
                if (requested == 0)
                {
                    throw new InvalidOperationException(
                        "Windows could not assign a local address to BRARANIX ERP. See startup.log in the BRARANIX ERP data folder.");
                }
            }
            origin = new Uri("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
            Log("startup", "port=" + port);
            bool listening = await StartWorkerAsync();
            if (closing)
            {
                return;
            }
            if (listening)
            {
                Log("server-listening", "port=" + port);
                // Only a port this method chose is saved. It is written to a .new file and then
                // moved, so a partly written file never sits under the final name.
                if (!previousPort.HasValue)
                {
                    string next = portFile + ".new";
                    File.WriteAllText(next, port.ToString(CultureInfo.InvariantCulture));
                    File.Move(next, portFile);
                }
                return;
            }
            string failure = WorkerFailure();
            // Only address-in-use and access errors are worth trying another port. The last
            // attempt and every other failure throw.
            if (attempt + 1 >= attempts || workerIssue != "EADDRINUSE" && workerIssue != "EACCES" && workerIssue != "EPERM")
            {
                throw new InvalidOperationException(failure);
            }
            StopWorker();
        }
    }

    /// <summary>
    /// Binds the loopback port exclusively and releases it at once, returning the bound port. For 0
    /// this is the port Windows assigned. A port already in use surfaces as a SocketException.
    /// </summary>
    private static int ProbeDesktopPort(int port)
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
        probe.ExclusiveAddressUse = true;
        try
        {
            probe.Start();
            return ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        }
        finally
        {
            probe.Stop();
        }
    }

    private async Task<bool> StartWorkerAsync()
    {
        ErpRuntime.VerifyFiles(root);
        // Reset so an error code from a previous worker is not blamed on this one.
        workerIssue = null;
        var info = new ProcessStartInfo();
        info.FileName = Path.Combine(root, "node.exe");
        info.Arguments = ErpRuntime.NodeArguments;
        info.WorkingDirectory = root;
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        // Standard input carries the data from ErpRuntime.WriteTo. Output is scanned for status
        // lines and stderr for error codes.
        info.RedirectStandardInput = true;
        info.RedirectStandardError = true;
        info.RedirectStandardOutput = true;
        // The worker learns its port and data folder only through these variables.
        info.EnvironmentVariables["BRARANIX_ERP_PORT"] = port.ToString(CultureInfo.InvariantCulture);
        info.EnvironmentVariables["BRARANIX_ERP_DATA"] = data;
        // Do not inherit Node options, preloaded code, development overrides, recovery adapters,
        // or global TLS weakening.
        foreach (var blocked in new[] {
            "NODE_OPTIONS", "NODE_PATH", "NODE_REPL_EXTERNAL_MODULE",
            "BRARANIX_ERP_LICENSE_ADAPTER", "BRARANIX_ERP_RECOVERY_MAILER",
            "BRARANIX_ERP_RECOVERY_RELAY_URL", "NODE_TLS_REJECT_UNAUTHORIZED",
            "NODE_EXTRA_CA_CERTS" })
        {
            info.EnvironmentVariables.Remove(blocked);
        }

        var readyLine = "BRARANIX ERP: " + origin.GetLeftPart(UriPartial.Authority);
        var listening = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Process process = new Process();
        process.StartInfo = info;
        process.EnableRaisingEvents = true;
        // Output handlers run on a background thread, so UI work goes through BeginInvoke.
        process.OutputDataReceived += (object sender, DataReceivedEventArgs output) =>
        {
            if (string.Equals(output.Data, readyLine, StringComparison.Ordinal))
            {
                listening.TrySetResult(true);
            }
            const string wizard = "BRARANIX ERP: update wizard opened";
            if (string.Equals(output.Data, wizard, StringComparison.Ordinal) && IsHandleCreated)
            {
                try
                {
                    // BeginInvoke can throw if the handle is destroyed between the check and the
                    // call; that case is ignored.
                    BeginInvoke(new Action(delegate
                    {
                        // Checked on the UI thread so a line from a replaced or stopped worker
                        // does not close the window.
                        if (object.ReferenceEquals(worker, process) && !closing)
                        {
                            Close();
                        }
                    }));
                }
                catch (InvalidOperationException)
                {
                }
            }
        };
        process.Exited += (object sender, EventArgs args) => exited.TrySetResult(true);
        process.ErrorDataReceived += (object sender, DataReceivedEventArgs error) =>
        {
            // Null marks the end of the stream.
            if (error.Data == null)
            {
                return;
            }
            Match match = KnownWorkerErrors.Match(error.Data);
            if (match.Success)
            {
                // Only the first code is kept, because CompareExchange writes only while the field
                // is still null. This handler runs off the UI thread.
                System.Threading.Interlocked.CompareExchange(ref workerIssue, match.Value, null);
            }
        };
        // Assigned before Start so StopWorker can clean up this process even if a later step
        // throws.
        worker = process;
        if (!process.Start())
        {
            throw new InvalidOperationException("The BRARANIX ERP server process could not start.");
        }
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();
        // The stdin write runs on a pool thread so the UI stays responsive. Closing stdin marks
        // the end of the data for the worker.
        await Task.Run(delegate()
        {
            try
            {
                ErpRuntime.WriteTo(process.StandardInput.BaseStream);
                process.StandardInput.Close();
            }
            catch (IOException)
            {
                // A write failure from a worker that already exited is ignored because the exit
                // check below reports it. Otherwise the error propagates.
                if (!process.HasExited)
                {
                    throw;
                }
            }
        });
        // Use the same bounded wait as NavigateHomeAsync so a stalled Node server process cannot leave the window
        // in "starting" forever.
        Task first = await Task.WhenAny(listening.Task, exited.Task, Task.Delay(25000));
        if (closing)
        {
            return false;
        }
        // An exit wins over a late ready line. The untimed WaitForExit also waits for the
        // redirected streams to drain, so workerIssue holds any error code before WorkerFailure
        // reads it.
        if (process.HasExited)
        {
            process.WaitForExit();
            return false;
        }
        // False here means the 25-second delay finished first while the worker was still running.
        return object.ReferenceEquals(first, listening.Task);
    }

    /// <summary>
    /// Makes the browser visible and forces layout and creation of the control, so the logged size
    /// is the one it really has. The status panel stays shown above it.
    /// </summary>
    private void PrepareBrowserForNavigation()
    {
        view.Visible = true;
        PerformLayout();
        view.CreateControl();
        Log("webview-visible", "width=" + view.ClientSize.Width + " height=" + view.ClientSize.Height);
    }
    /// <summary>
    /// Loads the origin's root page with two attempts of attemptTimeoutMilliseconds each. Success
    /// needs a completed navigation with HTTP 200. A completed failure throws at once; a timeout
    /// retries once unless the worker has exited.
    /// </summary>
    private async Task NavigateHomeAsync(int attemptTimeoutMilliseconds = 25000)
    {
        CoreWebView2 browser = view.CoreWebView2;
        int attempt = 0;
        while (attempt < 2)
        {
            // A fresh Wait per attempt holds the state both handlers share, so late events from
            // the first attempt cannot complete the second.
            var wait = new Wait { attempt = attempt };
            wait.navigating = false;
            wait.loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<CoreWebView2NavigationStartingEventArgs> starting = (sender, navigation) =>
            {
                Uri uri;
                // Only the navigation started below is tracked. It must begin after navigating is
                // set, not be cancelled, and stay on the local origin with path "/" and no
                // fragment.
                if (!wait.navigating || navigation.Cancel || !Uri.TryCreate(navigation.Uri, UriKind.Absolute, out uri)
                    || !IsLocalApp(uri) || uri.PathAndQuery != "/" || !string.IsNullOrEmpty(uri.Fragment))
                {
                    return;
                }
                wait.navigationId = navigation.NavigationId;
                Log("webview-navigation-starting", "attempt=" + (wait.attempt + 1) + " id=" + navigation.NavigationId);
            };
            EventHandler<CoreWebView2NavigationCompletedEventArgs> completed = (sender, navigation) =>
            {
                // Completions of other navigations are ignored by matching the id recorded above.
                if (!wait.navigationId.HasValue || navigation.NavigationId != wait.navigationId.Value)
                {
                    return;
                }
                bool success = navigation.IsSuccess && navigation.HttpStatusCode == 200;
                Log(success ? "webview-loaded" : "webview-navigation-failed",
                    "id=" + navigation.NavigationId + " http=" + navigation.HttpStatusCode + " web=" + navigation.WebErrorStatus);
                wait.loaded.TrySetResult(success);
            };
            browser.NavigationStarting += starting;
            browser.NavigationCompleted += completed;
            try
            {
                // Set just before Navigate so only navigations from this point on are tracked.
                wait.navigating = true;
                browser.Navigate(origin.AbsoluteUri);
                Task first = await Task.WhenAny(wait.loaded.Task, Task.Delay(attemptTimeoutMilliseconds));
                if (closing)
                {
                    return;
                }
                if (object.ReferenceEquals(first, wait.loaded.Task))
                {
                    // A page that completes with another status, such as 404 or 500, fails without
                    // a retry.
                    if (await wait.loaded.Task)
                    {
                        return;
                    }
                    throw new InvalidOperationException(
                        "BRARANIX ERP started its local server, but the window could not load it. See startup.log in the BRARANIX ERP data folder.");
                }
                Log("webview-navigation-timeout", "attempt=" + (wait.attempt + 1) + (wait.navigationId.HasValue
                    ? " id=" + wait.navigationId.Value : " before-navigation-start"));
                // A timeout with a dead worker is reported as a server failure rather than a load
                // failure.
                if (worker != null && worker.HasExited)
                {
                    throw new InvalidOperationException(WorkerFailure());
                }
            }
            finally
            {
                // Removed on every path, so later navigations by the user are not tracked.
                browser.NavigationStarting -= starting;
                browser.NavigationCompleted -= completed;
            }
            // After the first timeout the status text changes, the pending navigation is stopped
            // and the loop tries once more. A second timeout falls through to the throw below.
            if (wait.attempt == 0)
            {
                statusLabel.Text = "Loading BRARANIX ERP. The first launch can take a little longer...";
                browser.Stop();
                Log("webview-navigation-retry");
            }
            ++attempt;
        }
        throw new InvalidOperationException(
            "BRARANIX ERP started its local server, but the window could not load it. See startup.log in the BRARANIX ERP data folder.");
    }

    /// <summary>
    /// Reference object captured by both handlers so they and the loop share one set of values.
    /// </summary>
    private sealed class Wait
    {
        public int attempt;
        public ulong? navigationId;
        public bool navigating;
        public TaskCompletionSource<bool> loaded;
    }

    /// <summary>
    /// Any path on the origin counts. A null uri, another port, another host spelling such as
    /// localhost, or user info in the URL does not.
    /// </summary>
    private bool IsLocalApp(Uri uri)
    {
        // The app must stay on its own loopback origin.
        return uri != null && uri.Scheme == origin.Scheme && uri.Host == origin.Host && uri.Port == origin.Port
            && string.IsNullOrEmpty(uri.UserInfo);
    }

    /// <summary>
    /// Cancels every navigation that leaves the loopback origin. Only ones the user started
    /// directly, not redirects, go to OpenExternal. An unparseable URL leaves uri null, which is
    /// cancelled and then ignored by OpenExternal.
    /// </summary>
    private void Navigate(object sender, CoreWebView2NavigationStartingEventArgs navigation)
    {
        Uri uri;
        Uri.TryCreate(navigation.Uri, UriKind.Absolute, out uri);
        if (IsLocalApp(uri))
        {
            return;
        }
        navigation.Cancel = true;
        if (navigation.IsUserInitiated && !navigation.IsRedirected)
        {
            OpenExternal(uri);
        }
    }

    private void OpenNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs window)
    {
        // Marked handled in every case so WebView2 opens no popup window of its own.
        window.Handled = true;
        if (!window.IsUserInitiated)
        {
            return;
        }
        Uri uri;
        Uri.TryCreate(window.Uri, UriKind.Absolute, out uri);
        if (IsLocalApp(uri))
        {
            // Navigate in the one window and never create a second app host.
            view.CoreWebView2.Navigate(uri.AbsoluteUri);
            return;
        }
        OpenExternal(uri);
    }

    /// <summary>
    /// Hands the URL to the shell only for http or https addresses that are not loopback and carry
    /// no user info. Any returned process is disposed at once, and failures are only logged.
    /// </summary>
    private void OpenExternal(Uri uri)
    {
        if (uri == null || uri.IsLoopback || !string.IsNullOrEmpty(uri.UserInfo)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return;
        }
        try
        {
            var info = new ProcessStartInfo(uri.AbsoluteUri);
            info.UseShellExecute = true;
            using (Process.Start(info))
            {
            }
        }
        catch (Exception ex)
        {
            Log("external-open-failed", ex.GetType().Name);
        }
    }

    /// <summary>
    /// WaitOne(0) tests the activation handle without blocking the UI thread.
    /// </summary>
    private void CheckWindow(object sender, EventArgs args)
    {
        if (activate.WaitOne(0))
        {
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
            Activate();
        }
        // Checked only after a load has succeeded. ShowFailure clears ready and the worker, so a
        // crash is reported once.
        if (ready && worker != null && worker.HasExited)
        {
            ShowFailure(WorkerFailure(), "server-stopped");
        }
    }

    /// <summary>
    /// Builds the user message from workerIssue and logs the exit code, or "server response
    /// timeout" while the worker still runs. Example: exit code 1 with EADDRINUSE logs "exit=1
    /// code=EADDRINUSE" and returns the port-in-use text.
    /// </summary>
    private string WorkerFailure()
    {
        string issue = workerIssue;
        string exit = worker != null && worker.HasExited
            ? "exit=" + worker.ExitCode + (issue == null ? "" : " code=" + issue)
            : "server response timeout";
        Log("server-failed", exit);
        if (issue == "EADDRINUSE")
        {
            return PortInUse();
        }
        if (issue == "EACCES" || issue == "EPERM")
        {
            return "Windows denied access needed to start BRARANIX ERP. See startup.log in the BRARANIX ERP data folder.";
        }
        return "The BRARANIX ERP server could not start. See startup.log in the BRARANIX ERP data folder.";
    }

    private string PortInUse()
    {
        return "The BRARANIX ERP desktop port " + port + " is already in use. Close the application using it and retry.";
    }

    private void ShowFailure(string text, string category)
    {
        // Ignored while closing so a failure during shutdown does not redraw the form.
        if (closing)
        {
            return;
        }
        // Clearing ready stops CheckWindow from reporting the same stop again.
        ready = false;
        StopWorker();
        Log(category);
        view.Visible = false;
        statusPanel.Visible = true;
        statusLabel.Text = text;
        retry.Visible = true;
    }

    /// <summary>
    /// Appends one UTC line in round-trip format, first emptying the log once it passes 16384
    /// bytes. IO and access errors are swallowed so logging cannot break startup or shutdown.
    /// </summary>
    private void Log(string category, string detail = null)
    {
        try
        {
            string path = Path.Combine(data, "startup.log");
            if (File.Exists(path) && new FileInfo(path).Length > 16384)
            {
                File.WriteAllText(path, "");
            }
            File.AppendAllText(path, DateTime.UtcNow.ToString("o") + " " + category + (detail == null ? "" : " " + detail) + Environment.NewLine);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The field is cleared before the kill, so the wizard handler and CheckWindow stop treating
    /// this process as current. The kill waits up to 3 seconds. A process that already exited is
    /// ignored, other failures are logged, and the taken process is disposed in every case.
    /// </summary>
    private void StopWorker()
    {
        Process process = worker;
        worker = null;
        if (process == null)
        {
            return;
        }
        try
        {
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit(3000);
            }
        }
        catch (InvalidOperationException)
        {
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            Log("worker-stop-failed", "code=" + ex.NativeErrorCode);
        }
        finally
        {
            process.Dispose();
        }
    }

    /// <summary>
    /// If a Closing handler cancelled, nothing changes. Otherwise closing is set first so awaits in
    /// progress return instead of touching the closing form.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs args)
    {
        base.OnFormClosing(args);
        if (args.Cancel)
        {
            return;
        }
        closing = true;
        monitor.Stop();
        StopWorker();
    }

    /// <summary>
    /// Stops the timer and any worker when the form is disposed, including when OnFormClosing did
    /// not run.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            monitor.Dispose();
            StopWorker();
        }
        base.Dispose(disposing);
    }
}
