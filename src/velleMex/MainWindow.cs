/*
 * Checks a server for a newer build of a program, downloads and unpacks it under the user's
 * profile, then starts it and closes this window. The constructor runs the check. The check goes
 * to download, which starts an asynchronous file download; its completion handler runs unzip,
 * which writes the new version through setVersion. SERVER_VERSION and ZIP_PATH are shared state:
 * the check and download set them before the download starts, and unzip and setVersion read them
 * afterwards. The installed version is kept in an XML file beside the launcher, with a single
 * Version root element.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Windows;
using System.Xml.Linq;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Input;

namespace velleMex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private string SERVER_URL = "https://launcher-updates.example";
        private string VERSION_URI = "/api/version";
        /// <summary>
        /// Both paths end in a backslash, so file names are added by plain concatenation, for
        /// example EXTRACT_PATH + "zentelin.exe".
        /// </summary>
        private string APP_PATH = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\zentelin\";
        private string VERSION_PATH = AppDomain.CurrentDomain.BaseDirectory + "version.xml";
        private string EXTRACT_PATH = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\zentelin\bin\";
        private string ZIP_PATH = "";
        private Version SERVER_VERSION;

        public MainWindow()
        {
            InitializeComponent();
            // The check runs inside the constructor and blocks for up to the request timeout
            // before the window can respond.
            versionCheck();
        }

        private void versionCheck()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(SERVER_URL + VERSION_URI);
                request.Method = "GET";
                request.Timeout = 30000; //30sec

                string strVersion = "";
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    Console.WriteLine("status : " + response.StatusCode);

                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        strVersion = reader.ReadToEnd();
                    }
                }

                // getVersion returns an empty string only after it has shown an error and closed
                // the window, so the check stops here.
                String current = getVersion();
                if (current == "") return;
                SERVER_VERSION = new Version(strVersion);
                if (new Version(current).CompareTo(SERVER_VERSION) == -1 || !File.Exists(EXTRACT_PATH + @"zentelin.exe"))
                {
                    // Running copies are killed first, so that unzip can delete and replace the
                    // bin folder while no copy is using its files.
                    Process[] localAll = Process.GetProcessesByName("zentelin");
                    if (localAll.Length > 0)
                    {
                        foreach (var pro in localAll)
                        {
                            pro.Kill();
                        }
                    }
                    download();
                }
                else
                {
                    ProgressText.Text = "100%";
                    ProgressBar1.Value = 100;

                    String executePath = EXTRACT_PATH + @"zentelin.exe";
                    Process.Start(executePath);
                    Application.Current.MainWindow.Close();
                }
            }
            catch (WebException e)
            {
                MessageBox.Show(e.Message);
                String executePath = EXTRACT_PATH + @"zentelin.exe";
                FileInfo file = new FileInfo(executePath);
                if (file.Exists)
                {
                    Process.Start(executePath);
                    Application.Current.MainWindow.Close();
                }
                
            }
        }

        private void download()
        {
            try
            {
                string url = SERVER_URL + @"/upload/zentelin.zip";

                // The archive name comes from the URL, so ZIP_PATH becomes APP_PATH followed by
                // zentelin.zip.
                ZIP_PATH = string.Format(APP_PATH + @"{0}", Path.GetFileName(url));
                if (!Directory.Exists(APP_PATH))
                {
                    Directory.CreateDirectory(APP_PATH);
                }
                else
                {
                    // Removes any leftover archive from an earlier run before downloading to the
                    // same path.
                    FileInfo file = new FileInfo(ZIP_PATH);
                    if (file.Exists)
                    {
                        file.Delete();
                    }
                }

                downloadFile(ZIP_PATH, url);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                Application.Current.MainWindow.Close();
            }
        }

        private void downloadFile(string local, string url)
        {
            try
            {
                WebClient client = new WebClient();
                client.DownloadFileCompleted += new AsyncCompletedEventHandler(client_DownloadFileCompleted);
                client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(client_DownloadProgressChanged);

                // Returns at once. The rest of the update continues in the two event handlers,
                // which run on the UI thread because the download was started from it.
                client.DownloadFileAsync(new Uri(url), local );
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message + "([-1000]지속 될 경우 관리자에게 문의하세요)");
                Application.Current.MainWindow.Close();
            }
            
        }

        void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // On a download error nothing has been extracted or recorded, so the installed copy
            // and version file stay as they were.
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message + "([-1000]지속 될 경우 관리자에게 문의하세요)");
                Application.Current.MainWindow.Close();
                return;
            }
            unzip();
        }

        void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Both controls show the same 0 to 100 value that WebClient reports.
            ProgressText.Text = e.ProgressPercentage + "%";
            ProgressBar1.Value = e.ProgressPercentage;
        }

        private void unzip()
        {
            try
            {
                // ExtractToDirectory throws if a target file already exists, so the old bin folder
                // is removed as a whole first.
                if (Directory.Exists(EXTRACT_PATH))
                {
                    DirectoryInfo directory = new DirectoryInfo(EXTRACT_PATH);
                    directory.Delete(true);
                }

                ZipFile.ExtractToDirectory(ZIP_PATH, EXTRACT_PATH);
                
                FileInfo file = new FileInfo(ZIP_PATH);
                file.Delete();

                // The version is recorded only after extraction succeeds. A failed unpack skips
                // this step, and the next run compares against the old version and retries.
                setVersion();
                
                String executePath = EXTRACT_PATH + @"zentelin.exe";
                Process.Start(executePath);
                Application.Current.MainWindow.Close();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message + "([-2000]지속 될 경우 관리자에게 문의하세요)");
                Application.Current.MainWindow.Close();
            }
        }

        private string getVersion()
        {
            try
            {
                string version = "";
                if (File.Exists(VERSION_PATH))
                {
                    XDocument loaded = XDocument.Load(VERSION_PATH);
                    XElement node = loaded.Element("Version");
                    // Parsing through Version rejects malformed content, which is then reported
                    // through the catch block.
                    version = new Version(node.Value).ToString();
                }
                else
                {
                    XDocument doc = new XDocument(new XDeclaration("1.0", "UTF-8", null));
                    XElement root = new XElement("Version");
                    root.Value = "1.0.0.0";
                    doc.Add(root);
                    doc.Save(VERSION_PATH);
                    version = "1.0.0.0";
                }

                return version;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message + "([-3000]지속 될 경우 관리자에게 문의하세요)");
                Application.Current.MainWindow.Close();
                return "";
            }
        }

        private void setVersion()
        {
            try
            {
                // Rewrites only the root element's value, keeping the rest of an existing file.
                if (File.Exists(VERSION_PATH))
                {
                    XDocument loaded = XDocument.Load(VERSION_PATH);
                    XElement node = loaded.Element("Version");
                    node.Value = SERVER_VERSION.ToString();
                    loaded.Save(VERSION_PATH);
                }
                else
                {
                    XDocument doc = new XDocument(new XDeclaration("1.0", "UTF-8", null));
                    XElement root = new XElement("Version");
                    root.Value = SERVER_VERSION.ToString();
                    doc.Add(root);
                    doc.Save(VERSION_PATH);
                }
            }
            catch(Exception e)
            {
                MessageBox.Show(e.Message + "([-4000]지속 될 경우 관리자에게 문의하세요)");
                Application.Current.MainWindow.Close();
            }
        }

        private void border_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the borderless window be dragged. Marking the event handled stops it from being
            // routed any further.
            DragMove();
            e.Handled = true;
        }
    }
}
