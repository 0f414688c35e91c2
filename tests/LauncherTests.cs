/*
 * Tests the launcher's startup path by calling the private Launcher.RunVerified through
 * reflection. Each test gets a fresh temporary data folder, passed in through an environment
 * variable, and an empty program root. Session runs each start on its own STA thread. It waits
 * until the window has a handle and the startup log records a failure, then reads the status
 * label, the Retry button and the log. The tests share environment variables,
 * Application.OpenForms, named wait handles and TCP ports across the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit creates a new instance for each test, so the constructor and Dispose bracket every test.
/// </summary>
public sealed class LauncherTests : IDisposable {
    private const string Repair = "BRARANIX ERP program files were changed or are incomplete. Repair the installation.";
    /// <summary>
    /// Program root that starts empty, so file verification fails and every session ends on a
    /// failure screen.
    /// </summary>
    private readonly string root = Folder();
    /// <summary>
    /// Kept in step with the data environment variable by UseData, because Session takes the
    /// startup.log path from it.
    /// </summary>
    private string data;

    public LauncherTests() {
        UseData(Folder());
        // Clears any port override so the launcher makes its own port choice.
        Environment.SetEnvironmentVariable("BRARANIX_ERP_PORT", null);
    }

    public void Dispose() {
        Environment.SetEnvironmentVariable("BRARANIX_ERP_DATA", null);
        Environment.SetEnvironmentVariable("BRARANIX_ERP_PORT", null);
    }

    [Fact]
    public void StartupCheckRefusesMissingOrChangedFilesAndAMissingRuntime() {
        // An empty root fails, a node.exe with the wrong contents still fails, and WriteTo fails
        // without a runtime.
        Assert.Equal(Repair, Assert.Throws<InvalidOperationException>(() => ErpRuntime.VerifyFiles(root)).Message);
        File.WriteAllText(Path.Combine(root, "node.exe"), "changed");
        Assert.Equal(Repair, Assert.Throws<InvalidOperationException>(() => ErpRuntime.VerifyFiles(root)).Message);
        Assert.Equal(Repair, Assert.Throws<InvalidOperationException>(() => ErpRuntime.WriteTo(new MemoryStream())).Message);
    }

    [Fact]
    public void PortSettingTakesOnly1024To65535() {
        foreach (string text in new[] { "abc", "1023", "65536" }) {
            Environment.SetEnvironmentVariable("BRARANIX_ERP_PORT", text);
            // Reflection wraps thrown exceptions in TargetInvocationException, so the launcher's
            // message is on InnerException.
            Exception error = Assert.Throws<TargetInvocationException>(() => RunVerified()).InnerException;
            Assert.Equal("BRARANIX_ERP_PORT must be an integer from 1024 to 65535.", error.Message);
        }
        int port;
        // Both ends of the range are accepted.
        Assert.True(Launcher.TryReadPort("1024", out port) && port == 1024);
        Assert.True(Launcher.TryReadPort("65535", out port) && port == 65535);
    }

    [Fact]
    public async Task SecondStartOfAWorkspaceOnlyRaisesItsWindow() {
        string name = Launcher.WorkspaceInstanceName(data, null);
        // A trailing separator and a case change give the same name, and a port of 5190 gives the
        // same name as null; 5191 does not.
        Assert.Equal(name, Launcher.WorkspaceInstanceName(data.ToLowerInvariant() + Path.DirectorySeparatorChar, 5190));
        Assert.NotEqual(name, Launcher.WorkspaceInstanceName(data, 5191));
        // Created before the first start so the test can see the signal a second start sends to an
        // existing window.
        using (var focus = new EventWaitHandle(false, EventResetMode.AutoReset, name + "-Focus"))
        using (var first = new Session(this)) {
            // While the first window's thread is busy, the request waits for it.
            var busy = new ManualResetEventSlim();
            // Blocks the first window's UI thread until busy is set.
            first.Window.BeginInvoke(new Action(busy.Wait));
            try {
                Task second = Task.Run(() => RunVerified());
                // The second start must return within 5 seconds even though the first window
                // cannot respond yet.
                Assert.Same(second, await Task.WhenAny(second, Task.Delay(5000)));
                await second;
                Assert.Single(Application.OpenForms.OfType<ErpWindow>());
                // WaitOne(0) consumes the auto-reset signal, so Set restores it for the first
                // window to take once it is free.
                Assert.True(focus.WaitOne(0));
                focus.Set();
            } finally {
                busy.Set();
            }
            Thread.Sleep(1000);
            // After a second, the signal must be gone, so the unblocked first window took it.
            Assert.False(focus.WaitOne(0));
        }
    }

    [Fact]
    public void WindowEndsOnTheRepairMessageAndRetryStartsAgain() {
        using (var session = new Session(this)) {
            Assert.Equal(Repair, session.Status);
            // The log must end right after the startup line and its failure line.
            Assert.Matches(@" startup port=\d+\r?\n\S+ startup-failed\r?\n$", session.Log);
            // Ui needs a result type, so the click returns true.
            session.Ui(() => { session.Find<Button>().PerformClick(); return true; });
            session.WaitFor(() => Regex.Matches(session.Log, "startup-failed").Count == 2);
            Assert.True(session.Ui(() => session.Find<Button>().Visible));
        }
    }

    [Fact]
    public void PortChoiceMovesOnOnlyFromABusyDefaultPort() {
        // Holding 5190 on loopback makes the launcher's probe fail with AddressAlreadyInUse.
        var held = new TcpListener(IPAddress.Loopback, 5190);
        held.Start();
        try {
            using (var session = new Session(this)) {
                Assert.Equal(Repair, session.Status);
                // With the default port taken, startup moves on to 5191.
                Assert.Matches(@"port-probe port=5190 code=AddressAlreadyInUse\r?\n\S+ startup port=5191\r?\n", session.Log);
            }
            string inUse = "The BRARANIX ERP desktop port 5190 is already in use. Close the application using it and retry.";
            // A port set explicitly to 5190 is not moved.
            Environment.SetEnvironmentVariable("BRARANIX_ERP_PORT", "5190");
            Assert.Equal(inUse, FailureIn(Folder()));
            Environment.SetEnvironmentVariable("BRARANIX_ERP_PORT", null);
            string folder = Folder();
            // A data folder that already has a WebView2 folder also keeps 5190.
            Directory.CreateDirectory(Path.Combine(folder, "WebView2"));
            Assert.Equal(inUse, FailureIn(folder));
            folder = Folder();
            // A saved port of 80 is outside 1024 to 65535.
            File.WriteAllText(Path.Combine(folder, "desktop-port.txt"), "80");
            Assert.Equal("The saved BRARANIX ERP desktop address is invalid. See startup.log in the BRARANIX ERP data folder.", FailureIn(folder));
        } finally {
            held.Stop();
        }
    }

    [Fact]
    public void StartupLogIsEmptiedAbove16384Bytes() {
        // 16385 bytes is one byte over the limit.
        File.WriteAllText(Path.Combine(data, "startup.log"), new string('x', 16385));
        using (var session = new Session(this)) {
            // No x remains, so the old log was emptied.
            Assert.DoesNotContain("x", session.Log);
        }
    }

    private string FailureIn(string folder) {
        // Must run before Session is created, because Session reads data.
        UseData(folder);
        using (var session = new Session(this)) {
            return session.Status;
        }
    }

    private void UseData(string folder) {
        data = folder;
        Environment.SetEnvironmentVariable("BRARANIX_ERP_DATA", folder);
    }

    private void RunVerified() {
        // RunVerified is private and static, so it is invoked with a null target and root as its
        // one argument.
        typeof(Launcher).GetMethod("RunVerified", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { root });
    }

    private static string Folder() {
        // A new GUID folder each call, so tests never share files.
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "braranix-erp-tests", Guid.NewGuid().ToString("N"))).FullName;
    }

    // Runs Launcher.RunVerified on a UI thread of its own, as Main does, until its window has failed to start.
    private sealed class Session : IDisposable {
        private readonly string log;
        private readonly Thread thread;
        /// <summary>
        /// Set on the session thread and read on the test thread by WaitFor and Dispose.
        /// </summary>
        private Exception failure;
        internal readonly ErpWindow Window;

        internal Session(LauncherTests test) {
            log = Path.Combine(test.data, "startup.log");
            thread = new Thread(() => {
                try { test.RunVerified(); }
                catch (Exception error) { failure = error; }
            });
            // Windows Forms needs an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Invoke needs a window handle.
            WaitFor(() => Application.OpenForms.OfType<ErpWindow>().Any(window => window.IsHandleCreated));
            // Single also proves only one window is open.
            Window = Application.OpenForms.OfType<ErpWindow>().Single();
            WaitFor(() => Log.Contains("startup-failed"));
        }

        /// <summary>
        /// Returns an empty string until the log exists, so log checks keep polling.
        /// </summary>
        internal string Log { get { return File.Exists(log) ? File.ReadAllText(log) : ""; } }

        internal string Status { get { return Ui(() => Find<Label>().Text); } }

        /// <summary>
        /// Runs the action on the window's thread and blocks until it returns.
        /// </summary>
        internal T Ui<T>(Func<T> action) { return (T)Window.Invoke(action); }

        /// <summary>
        /// Throws unless exactly one control of type T is found.
        /// </summary>
        internal T Find<T>() where T : Control { return All(Window).OfType<T>().Single(); }

        internal void WaitFor(Func<bool> condition) {
            DateTime end = DateTime.UtcNow.AddSeconds(20);
            while (!condition()) {
                // Stops waiting as soon as the session thread has thrown.
                if (failure != null) throw new InvalidOperationException("RunVerified failed", failure);
                // Polls every 50 ms for up to 20 seconds.
                if (DateTime.UtcNow > end) throw new TimeoutException();
                Thread.Sleep(50);
            }
        }

        private static IEnumerable<Control> All(Control parent) {
            // Depth-first: each child is followed by its own descendants.
            return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));
        }

        public void Dispose() {
            Ui(() => { Window.Close(); return true; });
            // Closing the window must let the session thread end within 10 seconds without an
            // exception.
            Assert.True(thread.Join(10000));
            Assert.Null(failure);
        }
    }
}
