using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Net;
using System.IO;
using Ionic.Zip;
using Uplauncher.Utils;

namespace Uplauncher
{
    /// <summary>
    /// Logique d'interaction pour MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly SoundProxy.SoundProxy m_soundProxy = new SoundProxy.SoundProxy();
        private readonly FileSizeFormatProvider m_bytesFormatProvider = new FileSizeFormatProvider();
        /// <summary>
        /// Set by VerifyVersion and read by UpdateDone. It stays null if the remote read failed.
        /// </summary>
        string versionActual;
        /// <summary>
        /// Kept so that a second click on the music button can kill the helper it started.
        /// </summary>
        private System.Diagnostics.Process m_regProcess;

        public MainWindow()
        {
            InitializeComponent();
            // Play stays disabled until the version matches or a download completes.
            btnJouer.IsEnabled = false;
            if (VerifyVersion())
            {
                pbar.Value = 100;
                btnJouer.IsEnabled = true;
                lblDow.Content = "La version du jeu est à jour !";
            }
            else
            {
                // The same path MyExtract later reads.
                string pathDow = Directory.GetCurrentDirectory() + @"\app\dofus.zip";
                lblDow.Content = "Le jeu fait une mise à jour !";
                // Returns at once. Extraction and the version write happen in UpdateDone.
                Download(@"https://files.example/launcher/client/dofus.zip", pathDow);
            }
        }

        private bool VerifyVersion()
        {
            string pathversion = Directory.GetCurrentDirectory() + @"\app\updater.version";
            var MyFileVersion = string.Empty;
            if (File.Exists(pathversion))
            {
                StreamReader sr = new StreamReader(pathversion);
                MyFileVersion = sr.ReadToEnd();
                sr.Close();
            }

            try
            {
                versionActual = ReadRemoteTextFile(@"https://updates.example/launcher/client/updater.version");
            }
            catch (Exception ex) when (ex is WebException || ex is IOException)
            {
                // Pas de réseau : lancer le téléchargement, qui dira son échec.
                return false;
            }
            // Exact ordinal comparison, so whitespace counts: a local "1.2" and a remote "1.2\n"
            // differ and trigger a download. A missing local file counts as out of date whenever
            // the server returns any text.
            return versionActual == MyFileVersion;
        }

        /// <summary>
        /// Reads the whole body as one string. Network errors are not caught here but by the filter
        /// in VerifyVersion.
        /// </summary>
        private string ReadRemoteTextFile(string Url)
        {
            WebRequest request = WebRequest.Create(new Uri(Url));

            using (WebResponse response = request.GetResponse())
            using (Stream Datastream = response.GetResponseStream())
            {
                StreamReader reader = new StreamReader(Datastream);
                string result = reader.ReadToEnd();

                reader.Close();

                return result;
            }
        }

        private void Download(string Url, string DownloadTo)
        {
            WebClient client = new WebClient();
            // Handlers are attached before the async start so that no event is missed.
            client.DownloadProgressChanged += UpdateProgressChange;
            client.DownloadFileCompleted += UpdateDone;
            client.DownloadFileAsync(new Uri(Url), DownloadTo);
            client.Dispose();
        }

        private void MyExtract()
        {
            string pathDow = Directory.GetCurrentDirectory() + @"\app\dofus.zip";
            string extractDirect = Directory.GetCurrentDirectory() + @"\app\";
            if (System.IO.File.Exists(pathDow))
            {
                // extractDirect ends with a backslash, so extractFull does too. The prefix test
                // therefore rejects siblings: an entry "..\app2\x.dll" resolves to ...\app2\x.dll,
                // which does not start with ...\app\, so it is skipped, as is "..\x.dll".
                string extractFull = Path.GetFullPath(extractDirect);
                using (ZipFile zip = Ionic.Zip.ZipFile.Read(pathDow))
                {
                    foreach (ZipEntry entry in zip)
                    {
                        string targetPath = Path.GetFullPath(Path.Combine(extractDirect, entry.FileName));
                        if (!targetPath.StartsWith(extractFull, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // Existing files are replaced without a prompt, so older client files are
                        // overwritten.
                        entry.Extract(extractDirect, ExtractExistingFileAction.OverwriteSilently);
                    }
                }
                try
                {
                    // The archive is removed only after every entry is processed. A failed delete
                    // is reported but does not stop the update.
                    System.IO.File.Delete(pathDow);
                }
                catch (System.IO.IOException ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        private void UpdateProgressChange(object sender, DownloadProgressChangedEventArgs e)
        {
            pbar.Value = e.ProgressPercentage;
        }

        private void UpdateDone(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // Après le téléchargement, activer le bouton de démarrage.
            btnJouer.IsEnabled = true;
            // The button is enabled before this check, so a failed update still lets the player
            // launch the existing client. This branch leaves the version file untouched, so the
            // next start retries.
            if (e.Error != null || e.Cancelled)
            {
                lblDow.Content = "La mise à jour a échoué !";
                return;
            }
            MyExtract();
            lblDow.Content = "La version du jeu est à jour !";

            try
            {
                // Deleting a missing file does not throw. The version is written only after
                // extraction, from the value read during the startup check.
                File.Delete( Directory.GetCurrentDirectory() + @"\app\updater.version");
            }
            catch (System.IO.IOException ex)
            {
                MessageBox.Show(ex.Message);
            }

            StreamWriter sw = new StreamWriter(Directory.GetCurrentDirectory() + @"\app\updater.version");
            sw.Write(versionActual);
            sw.Close();
        }

        private void btnSitio_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("https://www.game-site.example/");
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void btnSalir_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnJugar_Click(object sender, RoutedEventArgs e)
        {
            // A relative path, resolved against the current directory, the same base as the
            // absolute paths used for updating.
            if (!File.Exists("app\\Dofus.exe"))
            {
                MessageBox.Show("Dofus.exe", "Contacter un administrateur ou retélécharger le client Elnevia", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // The port argument is added only while the proxy runs. Otherwise the game starts with
            // no arguments.
            var arguments = m_soundProxy.Started ? "--reg-client-port=" + m_soundProxy.ClientPort : string.Empty;
            var proc = new System.Diagnostics.Process()
            {
                StartInfo = new System.Diagnostics.ProcessStartInfo("app\\Dofus.exe", arguments)
            };
            proc.Start();
        }

        private void btnMini_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Minimized;
        }

        private void BtnMus_Click(object sender, RoutedEventArgs e)
        {
            // Each click toggles: a running proxy is stopped along with its helper, otherwise both
            // are started.
            if (m_soundProxy.Started)
            {
                m_soundProxy.Stop();
                // Kill on an already exited process throws, hence the HasExited check.
                if (m_regProcess != null && !m_regProcess.HasExited)
                {
                    m_regProcess.Kill();
                }
                return;
            }

            if (!File.Exists("app\\reg\\Reg.exe"))
            {
                MessageBox.Show("Reg.exe", "Contacter un administrateur ou retélécharger le client du jeu", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // The proxy is started before its RegPort is read for the helper's argument.
            m_soundProxy.Start();
            m_regProcess = System.Diagnostics.Process.Start("app\\reg\\Reg.exe", "--reg-engine-port=" + m_soundProxy.RegPort);
        }

        private void BtnDiscord_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("https://discord.gg/example");
        }
    }
}
