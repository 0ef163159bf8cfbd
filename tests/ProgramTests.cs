/*
 * Tests the installer's Program and its custom controls by driving real Windows Forms on one
 * dedicated STA thread. Program's private static members are reached by reflection. Run builds the
 * form and runs its message loop while a timer collects and closes message boxes, then closes the
 * form once a condition holds. Install points ApplicationData and the modpack API at test
 * locations before clicking Install. Tests share the static form, environment variables and
 * current directory, so parallelization is off and Dispose restores that state after each test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenroTor.ModInstaller.Tests
{
    // Program's members are private static: the tests reach them by reflection, as Main joins them.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Covers public and private, static and instance members, so the same flags find Program's
        /// statics, a message box's instance field and Control's protected mouse handlers.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own freshly created random
        /// folder, removed in Dispose.
        /// </summary>
        readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        /// <summary>
        /// Saved at construction, before any test changes them, so Dispose can put them back.
        /// </summary>
        readonly string workingFolder = Directory.GetCurrentDirectory(), path = Environment.GetEnvironmentVariable("PATH");

        public void Dispose()
        {
            Directory.SetCurrentDirectory(workingFolder);
            // Clearing these stops a later test from inheriting another test's API address or
            // ApplicationData location.
            Environment.SetEnvironmentVariable("MODPACK_API_URL", null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(temp, true);
        }

        static object Field(string name) => typeof(Program).GetField(name, Any).GetValue(null);
        static void Call(string name, params object[] args) => typeof(Program).GetMethod(name, Any).Invoke(null, args);
        /// <summary>
        /// These read the static fields on every access, so they always refer to the form that
        /// CreateForm built most recently.
        /// </summary>
        static Form MainForm => (Form)Field("form");
        static string Status => ((Label)Field("statusLabel")).Text;
        static ModernProgressBar Bar => (ModernProgressBar)Field("progressBar");
        /// <summary>
        /// Searches only direct children, which is why title-bar controls are looked up under
        /// Controls[0]. First throws if no child has exactly that text.
        /// </summary>
        static Control Find(Control parent, string text) => parent.Controls.Cast<Control>().First(c => c.Text == text);

        /// <summary>
        /// Four folders above the test binaries' folder, where the stub server, stub commands and
        /// sample modpack live.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));

        static int FreePort()
        {
            // Binding to port 0 lets the system choose an unused port, which is released again for
            // the stub server to take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static bool Listening(int port)
        {
            // A connection being accepted means the stub server has started listening.
            try { new TcpClient("127.0.0.1", port).Close(); return true; }
            catch (SocketException) { return false; }
        }

        static bool WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times at 50 ms, about five seconds, then returns the condition's
            // last value.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            return condition();
        }

        static readonly BlockingCollection<Action> ui = new BlockingCollection<Action>();

        // One STA thread runs every message loop: Mono's Windows Forms posts the download's events to the thread that made its first control.
        static ProgramTests()
        {
            BlockingCollection<Action> queue = ui; // not the static field, which waits for this constructor
            // A background thread, so the endless consuming loop does not keep the test process
            // alive.
            var thread = new Thread(() => { foreach (Action work in queue.GetConsumingEnumerable()) work(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Making the first control here binds Windows Forms to this thread, and also proves
            // the queue is being served.
            Assert.True(OnUiThread(() => new Control().Dispose()));
        }

        static bool OnUiThread(Action work)
        {
            var finished = new ManualResetEventSlim();
            ui.Add(() => { work(); finished.Set(); });
            // Blocks the caller for up to 30 seconds. If work throws, finished is never set, so
            // the caller sees false.
            return finished.Wait(30000);
        }

        // Builds the form as Main does and runs its message loop, calling start once it is shown,
        // until done holds or the loop ends; closes each message box and returns their texts.
        static List<string> Run(Action start, Func<List<string>, bool> done)
        {
            var messages = new List<string>();
            Assert.True(OnUiThread(() =>
            {
                Call("CreateForm");
                // A UI timer runs its ticks inside the message loop, so it can inspect and close
                // forms while Application.Run is blocking.
                var timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (s, e) =>
                {
                    // Any open form other than the main form is taken to be a message box.
                    List<Form> boxes = Application.OpenForms.Cast<Form>().Where(f => f != MainForm).ToList();
                    foreach (Form box in boxes)
                    {
                        messages.Add((string)box.GetType().GetField("msgbox_text", Any).GetValue(box));
                        box.Close();
                    }
                    // not from inside a message box's own loop: closing the form there leaves Mono's outer loop running
                    if (boxes.Count == 0 && done(messages)) MainForm.Close();
                };
                // The timer starts before start runs, so a message box opened by start is still
                // caught. Waiting for Shown ensures the loop is running when the click happens.
                MainForm.Shown += (s, e) => { timer.Start(); start(); };
                Application.Run(MainForm);
                timer.Dispose();
            }), "the message loop did not end");
            return messages;
        }

        // Clicks Install with the API at apiUrl and ApplicationData in the temporary folder; calls finished when the install has ended.
        List<string> Install(string apiUrl, Action finished = null)
        {
            // ApplicationData resolves under XDG_CONFIG_HOME, so the install target lands inside
            // the temporary folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", temp);
            Environment.SetEnvironmentVariable("MODPACK_API_URL", apiUrl);
            return Run(() => ((Button)Find(MainForm, "Install")).PerformClick(), messages =>
            {
                // Waits for one of the two final status texts. finished runs while the form is
                // still open, so it can capture its controls before the close.
                if (Status != "Installation completed!" && Status != "Installation failed.") return false;
                finished?.Invoke();
                return true;
            });
        }

        [Fact]
        public void StartBuildsTheWindow()
        {
            // Called on the test thread without a message loop, since only the built controls are
            // checked.
            Call("CreateForm");
            Control titleBar = MainForm.Controls[0];
            Assert.IsType<Label>(Find(titleBar, "RenroTor Mod Installer"));
            Assert.IsType<Button>(Find(titleBar, "×"));
            Assert.Equal("Ready to install...", Status);
            Assert.Contains(Bar, MainForm.Controls.Cast<Control>());
            Assert.IsType<ModernButton>(Find(MainForm, "Install"));
        }

        [Fact]
        public void DraggingTheTitleBarMovesTheForm()
        {
            Call("CreateForm");
            Control titleBar = MainForm.Controls[0];
            // OnMouseDown and OnMouseMove are protected, so they are invoked by reflection to
            // simulate a drag.
            MethodInfo down = typeof(Control).GetMethod("OnMouseDown", Any), move = typeof(Control).GetMethod("OnMouseMove", Any);
            Point start = MainForm.Location;
            down.Invoke(titleBar, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0) });
            // Pressing at (10,10) and moving to (25,18) with the left button held should shift the
            // form by (15,8).
            move.Invoke(titleBar, new object[] { new MouseEventArgs(MouseButtons.Left, 0, 25, 18, 0) });
            Assert.Equal(new Point(start.X + 15, start.Y + 8), MainForm.Location);
            // With no button held, movement must leave the form where it is.
            move.Invoke(titleBar, new object[] { new MouseEventArgs(MouseButtons.None, 0, 60, 60, 0) });
            Assert.Equal(new Point(start.X + 15, start.Y + 8), MainForm.Location);
        }

        [Fact]
        public void CloseButtonEndsTheMessageLoop()
        {
            // done never holds, so only the close button can end the loop; if it does not, Run
            // fails after 30 seconds.
            Run(() => ((Button)Find(MainForm.Controls[0], "×")).PerformClick(), messages => false);
        }

        [Fact]
        public void InstallPutsTheModpackInPlaceAndShowsTheCompletionScreen()
        {
            string target = Directory.CreateDirectory(Path.Combine(temp, ".minecraft", "versions", "renrotor-1.21.1")).FullName;
            // A leftover file proves the install replaces the version folder instead of merging
            // into it.
            File.WriteAllText(Path.Combine(target, "old.txt"), "from an earlier install");
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            int port = FreePort();
            // The Python stub serves the modpack API on the chosen port. It is killed in finally
            // even if an assertion fails.
            using (Process api = Process.Start(new ProcessStartInfo("python3", $"\"{Stubs}/modpack_api.py\" {port}") { UseShellExecute = false }))
            {
                try
                {
                    WaitFor(() => Listening(port));
                    List<Control> shown = null;
                    // An empty list means no message box appeared. The visible controls are
                    // captured at the moment the install finishes.
                    Assert.Empty(Install($"http://127.0.0.1:{port}/api/modpack", () => shown = MainForm.Controls.Cast<Control>().Where(c => c.Visible).ToList()));
                    Assert.Equal("Installation completed!", Status);
                    Assert.Equal(File.ReadAllText($"{Stubs}/modpack/mods/sample-mod.txt"), File.ReadAllText(Path.Combine(target, "mods", "sample-mod.txt")));
                    Assert.Equal(File.ReadAllText($"{Stubs}/modpack/config/sample.cfg"), File.ReadAllText(Path.Combine(target, "config", "sample.cfg")));
                    Assert.False(File.Exists(Path.Combine(target, "old.txt")));
                    Assert.DoesNotContain(shown, c => c.Text == "Install" || c == Bar);
                    Assert.Contains(shown, c => c.Text == "Play TLauncher");
                    Assert.Contains(shown, c => c is PictureBox);
                }
                finally { api.Kill(); }
            }
        }

        // The API's answer and the download are files here, which WebClient reads as it reads http.
        [Theory]
        [InlineData(null, "Installation error: ")]         // no url: InstallModpack's catch
        [InlineData("missing.zip", "Download error: ")]    // DownloadCompleted
        [InlineData("notzip.zip", "Extraction error: ")]   // ProcessInstallation's catch
        public void FailedInstallSaysWhatFailed(string zip, string message)
        {
            string api = Path.Combine(temp, "api.json");
            // Without a zip there is no url key at all. Otherwise the url is a file URI inside the
            // temporary folder.
            File.WriteAllText(api, zip == null ? "{}" : $"{{\"url\":\"{new Uri(Path.Combine(temp, zip))}\"}}");
            File.WriteAllText(Path.Combine(temp, "notzip.zip"), "not a zip");
            // Single requires exactly one message box, and its text must start with the expected
            // prefix.
            Assert.StartsWith(message, Assert.Single(Install(new Uri(api).ToString())));
            Assert.Equal("Installation failed.", Status);
            // A failed install must leave the progress bar at zero.
            Assert.Equal(0, Bar.Value);
        }

        [Fact]
        public void PlayStartsTheLauncherAfterFlushingDnsOrSaysItIsNotFound()
        {
            string launcher = Path.Combine(temp, ".minecraft", "TLauncher.exe"), started = Path.Combine(temp, "started");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", temp);
            // The stubs folder goes first in PATH, so commands Program runs by name resolve there.
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + path);
            Action play = () => { Call("ShowCompletionScreen"); ((Button)Find(MainForm, "Play TLauncher")).PerformClick(); };
            // no launcher in ApplicationData/.minecraft: nothing is started
            Assert.Equal("TLauncher not found at: " + launcher, Assert.Single(Run(play, messages => messages.Count > 0)));
            Assert.False(File.Exists(started));

            Directory.CreateDirectory(Path.GetDirectoryName(launcher));
            // The launcher is a shell script that writes the arguments it receives into started,
            // showing it was run.
            File.WriteAllText(launcher, $"#!/bin/sh\necho \"$@\" > '{started}'\n");
            Process.Start("chmod", $"+x {launcher}").WaitForExit();
            Assert.Empty(Run(play, messages => false)); // the program exits
            // The script runs in a separate process, so its output file may appear only after a
            // delay.
            Assert.True(WaitFor(() => File.Exists(started)));
        }

        [Fact]
        public void ProgressBarFillsInProportionToValue()
        {
            // With Value 50 on a 200-pixel-wide bar, column 50 must show the fill colour and
            // column 190 must not.
            var bar = new ModernProgressBar { Width = 200, Height = 10, Value = 50 };
            using (var bitmap = new Bitmap(200, 10))
            {
                bar.DrawToBitmap(bitmap, new Rectangle(0, 0, 200, 10));
                Assert.Equal(Color.FromArgb(0, 120, 215).ToArgb(), bitmap.GetPixel(50, 5).ToArgb());
                Assert.NotEqual(Color.FromArgb(0, 120, 215).ToArgb(), bitmap.GetPixel(190, 5).ToArgb());
            }
        }
    }
}
