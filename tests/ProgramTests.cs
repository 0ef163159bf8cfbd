using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenroTor.ModInstaller.Tests
{
    // Program's members are private static: the tests reach them by reflection, as Main joins them.
    public class ProgramTests : IDisposable
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        readonly string workingFolder = Directory.GetCurrentDirectory();

        public void Dispose()
        {
            Directory.SetCurrentDirectory(workingFolder);
            Environment.SetEnvironmentVariable("MODPACK_API_URL", null);
            Directory.Delete(temp, true);
        }

        static object Field(string name) => typeof(Program).GetField(name, Any).GetValue(null);
        static void Call(string name, params object[] args) => typeof(Program).GetMethod(name, Any).Invoke(null, args);
        static Form MainForm => (Form)Field("form");
        static string Status => ((Label)Field("statusLabel")).Text;
        static ModernProgressBar Bar => (ModernProgressBar)Field("progressBar");
        static Control Find(Control parent, string text) => parent.Controls.Cast<Control>().First(c => c.Text == text);

        static string Stubs
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
                return Path.Combine(dir.FullName, "stubs");
            }
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Builds the form as Main does and runs its message loop, calling start once it is shown,
        // until done holds or the loop ends; closes each message box and returns their texts.
        static List<string> Run(Action start, Func<List<string>, bool> done)
        {
            var messages = new List<string>();
            var thread = new Thread(() =>
            {
                Call("CreateForm");
                var timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (s, e) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != MainForm).ToList())
                    {
                        messages.Add((string)box.GetType().GetField("msgbox_text", Any).GetValue(box));
                        box.Close();
                    }
                    if (done(messages)) MainForm.Close();
                };
                MainForm.Shown += (s, e) => { timer.Start(); start(); };
                Application.Run(MainForm);
                timer.Dispose();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(30000), "the message loop did not end");
            return messages;
        }

        static bool Finished(List<string> messages) => Status == "Installation completed!" || Status == "Installation failed.";

        [Fact]
        public void StartBuildsTheWindow()
        {
            Call("CreateForm");
            Control titleBar = MainForm.Controls[0];
            Assert.Equal("RenroTor Mod Installer", Find(titleBar, "RenroTor Mod Installer").Text);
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
            MethodInfo down = typeof(Control).GetMethod("OnMouseDown", Any), move = typeof(Control).GetMethod("OnMouseMove", Any);
            Point start = MainForm.Location;
            down.Invoke(titleBar, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0) });
            move.Invoke(titleBar, new object[] { new MouseEventArgs(MouseButtons.Left, 0, 25, 18, 0) });
            Assert.Equal(new Point(start.X + 15, start.Y + 8), MainForm.Location);
            move.Invoke(titleBar, new object[] { new MouseEventArgs(MouseButtons.None, 0, 60, 60, 0) });
            Assert.Equal(new Point(start.X + 15, start.Y + 8), MainForm.Location);
        }

        [Fact]
        public void CloseButtonEndsTheMessageLoop()
        {
            Run(() => ((Button)Find(MainForm.Controls[0], "×")).PerformClick(), messages => false);
        }

        [Fact]
        public void ProgressBarFillsInProportionToValue()
        {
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
