/*
 * Builds a borderless installer window. When Install is clicked, it fetches JSON from an API,
 * takes its "url" value and downloads that archive to a fixed temp file in the background.
 * Progress events update the shared static label and bar, and the completion handler extracts the
 * archive into a ".new" staging folder. It then swaps that folder in for the installed version
 * folder and replaces Install with a Play button. CreateForm must fill the static control fields
 * before any handler runs. InstallModpack and ProcessInstallation each rebuild the same two paths
 * independently, so those must stay in step.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Drawing;

namespace RenroTor.ModInstaller
{
    public class Program
    {
        /// <summary>
        /// This is the default endpoint, used only when the MODPACK_API_URL environment variable is
        /// unset.
        /// </summary>
        private const string API_URL = "https://modpack-api.example/api/modpack";
        private static ModernProgressBar progressBar;
        private static Label statusLabel;
        private static Form form;
        /// <summary>
        /// Holds the mouse position inside the title bar at the moment of the press, which is the
        /// anchor for dragging the window.
        /// </summary>
        private static Point lastPoint;
        private static ModernButton installButton;

        [STAThread]
        public static void Main()
        {
            // Sets TLS 1.2 for the WebClient requests made later, so it has to happen before any
            // download.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            
            // Every event handler reads the static fields this fills, so it must run before
            // Application.Run starts dispatching events.
            CreateForm();
            Application.Run(form);
        }

        private static void CreateForm()
        {
            form = new Form();
            form.Text = "RenroTor Mod Installer";
            form.Width = 500;
            form.Height = 300;
            form.StartPosition = FormStartPosition.CenterScreen;
            // Without a border there is no system caption, so the custom titleBar panel supplies
            // closing and dragging.
            form.FormBorderStyle = FormBorderStyle.None;
            form.BackColor = Color.FromArgb(27, 27, 27);

            Panel titleBar = new Panel();
            titleBar.Dock = DockStyle.Top;
            titleBar.Height = 30;
            titleBar.BackColor = Color.FromArgb(45, 45, 48);

            Label titleLabel = new Label();
            titleLabel.Text = "RenroTor Mod Installer";
            titleLabel.ForeColor = Color.White;
            titleLabel.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
            titleLabel.Location = new Point(10, 7);
            titleBar.Controls.Add(titleLabel);

            Button closeButton = new Button();
            closeButton.Text = "×";
            closeButton.Size = new Size(30, 30);
            // Pins the button to the right edge: 500 - 30 = 470.
            closeButton.Location = new Point(form.Width - closeButton.Width, 0);
            closeButton.FlatStyle = FlatStyle.Flat;
            closeButton.FlatAppearance.BorderSize = 0;
            closeButton.BackColor = Color.FromArgb(45, 45, 48);
            closeButton.ForeColor = Color.White;
            closeButton.Font = new Font("Arial", 15F);
            closeButton.Cursor = Cursors.Hand;
            closeButton.Click += CloseButton_Click;
            titleBar.Controls.Add(closeButton);

            lastPoint = new Point(0, 0);
            titleBar.MouseDown += TitleBar_MouseDown;
            titleBar.MouseMove += TitleBar_MouseMove;

            statusLabel = new Label();
            statusLabel.Text = "Ready to install...";
            statusLabel.ForeColor = Color.White;
            statusLabel.Font = new Font("Segoe UI", 10F);
            statusLabel.AutoSize = true;
            statusLabel.Location = new Point(50, 100);

            progressBar = new ModernProgressBar();
            progressBar.Width = 400;
            progressBar.Height = 5;
            progressBar.Location = new Point(50, 150);
            progressBar.BackColor = Color.FromArgb(35, 35, 35);

            installButton = new ModernButton();
            installButton.Text = "Install";
            installButton.Width = 150;
            installButton.Height = 40;
            // Centres the button horizontally: (500 - 150) / 2 = 175.
            installButton.Location = new Point((form.Width - installButton.Width) / 2, 200);
            installButton.Click += InstallButton_Click;

            form.Controls.AddRange(new Control[] { titleBar, statusLabel, progressBar, installButton });
        }

        private static void InstallButton_Click(object sender, EventArgs e)
        {
            // Only installButton has this handler, so the sender is always that button.
            Button btn = (Button)sender;
            // Disabling the button stops a second install from starting while the download runs;
            // every failure path sets it back to enabled.
            btn.Enabled = false;
            InstallModpack();
        }

        private static string ExtractUrlFromJson(string json)
        {
            Match match = Regex.Match(json, "\"url\":\"([^\"]+)\"");
            if (match.Success)
            {
                return match.Groups[1].Value;
            }
            // The throw lands in InstallModpack's catch, so a response without a url shows the
            // error dialog.
            throw new Exception("Could not find URL in API response");
        }

        private static void InstallModpack()
        {
            // The existing install is left alone until extraction into the ".new" sibling has
            // succeeded.
            string minecraftPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                ".minecraft",
                "versions",
                "renrotor-1.21.1"
            );

            // ProcessInstallation recomputes this same name to find the downloaded archive.
            string tempFile = Path.Combine(Path.GetTempPath(), "alrilio_mod_temp.zip");

            try
            {
                string downloadUrl;
                using (WebClient client = new WebClient())
                {
                    client.Headers.Add("User-Agent", "RenroTor Mod Installer/1.0");
                    // This synchronous request blocks the UI thread until the response arrives.
                    // The environment variable overrides API_URL.
                    string jsonResponse = client.DownloadString(Environment.GetEnvironmentVariable("MODPACK_API_URL") ?? API_URL);
                    downloadUrl = ExtractUrlFromJson(jsonResponse);
                }

                // A staging folder left over from an earlier failed run is removed, because
                // ExtractToDirectory throws if a file it writes already exists.
                if (Directory.Exists(minecraftPath + ".new"))
                {
                    Directory.Delete(minecraftPath + ".new", true);
                }
                Directory.CreateDirectory(minecraftPath + ".new");

                using (WebClient client = new WebClient())
                {
                    client.Headers.Add("User-Agent", "RenroTor Mod Installer/1.0");
                    statusLabel.Text = "Downloading modpack...";
                    
                    // WebClient raises these events through the context captured when the download
                    // starts, which here is the UI thread, so the handlers can touch controls
                    // directly.
                    client.DownloadProgressChanged += DownloadProgressCallback;
                    client.DownloadFileCompleted += DownloadCompleted;
                    
                    // This returns at once and the rest of the work continues in
                    // DownloadCompleted. The catch below only covers failures before the download
                    // starts, such as a malformed URI.
                    client.DownloadFileAsync(new Uri(downloadUrl), tempFile);
                }
            }
            catch (Exception ex)
            {
                // Does the same reset as ShowError, which the asynchronous stages use.
                MessageBox.Show("Installation error: " + ex.Message, "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                statusLabel.Text = "Installation failed.";
                progressBar.Value = 0;
                installButton.Enabled = true;
            }
        }

        private static void DownloadProgressCallback(object sender, DownloadProgressChangedEventArgs e)
        {
            // ProgressPercentage runs from 0 to 100, which matches the bar's default Maximum of
            // 100.
            progressBar.Value = e.ProgressPercentage;
            statusLabel.Text = $"Downloading: {e.ProgressPercentage}%";
        }

        private static void DownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // On failure it returns early, and the ".new" folder stays until the next
            // InstallModpack clears it.
            if (e.Error != null)
            {
                ShowError("Download error: " + e.Error.Message);
                return;
            }

            ProcessInstallation();
        }

        private static void ProcessInstallation()
        {
            try
            {
                // These paths must match the ones InstallModpack used to stage and download.
                string minecraftPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    ".minecraft",
                    "versions",
                    "renrotor-1.21.1"
                );

                string tempFile = Path.Combine(Path.GetTempPath(), "alrilio_mod_temp.zip");

                statusLabel.Text = "Extracting files...";

                ZipFile.ExtractToDirectory(tempFile, minecraftPath + ".new");
                // Directory.Move fails if the destination exists, so the old version folder is
                // deleted before the staging folder takes its name.
                if (Directory.Exists(minecraftPath))
                {
                    Directory.Delete(minecraftPath, true);
                }
                Directory.Move(minecraftPath + ".new", minecraftPath);

                // The archive is only removed after a successful swap; after an extraction error
                // it stays and the next download overwrites it.
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }

                // Sets the bar to full regardless of the last progress event.
                progressBar.Value = 100;
                statusLabel.Text = "Installation completed!";

                ShowCompletionScreen();
            }
            catch (Exception ex)
            {
                ShowError("Extraction error: " + ex.Message);
            }
        }

        private static void ShowCompletionScreen()
        {
            // Hides every ModernButton among the form's top-level controls, which at this point is
            // only installButton.
            foreach (Control c in form.Controls)
            {
                if (c is ModernButton)
                    c.Visible = false;
            }

            progressBar.Visible = false;

            try
            {
                // A relative path is resolved against the current working directory, not the
                // executable's folder.
                if (File.Exists("tutor.png"))
                {
                    // Image.FromFile keeps the file locked while the image lives, so copying into
                    // a new Bitmap lets the using block release the file.
                    using (Image img = Image.FromFile("tutor.png"))
                    {
                        PictureBox pictureBox = new PictureBox();
                        pictureBox.Image = new Bitmap(img);
                        pictureBox.SizeMode = PictureBoxSizeMode.Zoom;
                        pictureBox.Width = 400;
                        pictureBox.Height = 150;
                        pictureBox.Location = new Point(50, 40);
                        pictureBox.BackColor = Color.Transparent;

                        form.Controls.Add(pictureBox);
                        pictureBox.BringToFront();
                    }
                }
            }
            catch (Exception) { }

            // The Play button takes Install's centred spot at (175, 200).
            ModernButton playButton = new ModernButton();
            playButton.Text = "Play TLauncher";
            playButton.Width = 150;
            playButton.Height = 40;
            playButton.Location = new Point((form.Width - playButton.Width) / 2, 200);
            playButton.Click += PlayButton_Click;

            form.Controls.Add(playButton);
            playButton.BringToFront();
        }

        /// <summary>
        /// This is the shared failure path for the asynchronous stages. It resets the UI so Install
        /// can be retried.
        /// </summary>
        private static void ShowError(string message)
        {
            MessageBox.Show(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            statusLabel.Text = "Installation failed.";
            progressBar.Value = 0;
            installButton.Enabled = true;
        }

        private static void PlayButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Runs ipconfig /flushdns without a window and waits for it to finish. If it
                // cannot start, control jumps to the catch and the launcher is not run.
                Process ipConfigProcess = new Process();
                ipConfigProcess.StartInfo.FileName = "ipconfig";
                ipConfigProcess.StartInfo.Arguments = "/flushdns";
                ipConfigProcess.StartInfo.UseShellExecute = false;
                ipConfigProcess.StartInfo.CreateNoWindow = true;
                ipConfigProcess.Start();
                ipConfigProcess.WaitForExit();
                ipConfigProcess.Dispose();

                string tLauncherPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    ".minecraft", "TLauncher.exe");

                if (File.Exists(tLauncherPath))
                {
                    // Process.Start can return null, which the ?. skips. The installer exits only
                    // after a launch attempt.
                    Process.Start(tLauncherPath)?.Dispose();
                    Application.Exit();
                }
                else
                {
                    MessageBox.Show("TLauncher not found at: " + tLauncherPath, 
                        "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error launching TLauncher: " + ex.Message, 
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static void CloseButton_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        private static void TitleBar_MouseDown(object sender, MouseEventArgs e)
        {
            // The coordinates are relative to the title bar, which moves together with the form.
            lastPoint = new Point(e.X, e.Y);
        }

        private static void TitleBar_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // If the mouse was pressed at (100, 10) and is now at (130, 12), the form moves 30
                // right and 2 down. The panel moves with it, so the pointer is back at the anchor.
                form.Left += e.X - lastPoint.X;
                form.Top += e.Y - lastPoint.Y;
            }
        }
    }
}
