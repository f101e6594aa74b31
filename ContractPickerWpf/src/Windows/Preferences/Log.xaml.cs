/*
 * Holds the log-to-file setting and lets the user pick a log file and upload it zipped to an FTP
 * server. btnGetDirectory_Click requires a non-empty username box, opens a file dialog in the
 * application's log folder, and enables the send button only when a file was chosen. BtnSend_Click
 * copies the selected file, zips the copy under a name built from the username and the current
 * time, and passes it to SendLogToFTP. It then deletes the copy. All status and error text goes
 * through WriteTextToLabel, in red for errors and green for success.
 */
using System;
using System.Configuration;
using System.IO.Compression;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Application = System.Windows.Application;
using TextBox = System.Windows.Controls.TextBox;

namespace ContractPickerWpf.Windows.Preferences
{
    /// <summary>
    /// Interaction logic for Log.xaml
    /// </summary>
    public partial class Log
    {
        public bool LogToFile { get; set; }
        public Log()
        {
            InitializeComponent();
        }

        private void btnGetDirectory_Click(object sender, EventArgs e)
        {
            // Only an empty box is refused. The placeholder text set by textBox1_Leave is
            // non-empty, so it passes this check.
            if(txtUsername.Text == "")
            {
                WriteTextToLabel("Please enter email address", true);
                return;
            }
            try
            {
                lblInfoError.Text = "";
                var openFileDialog = new System.Windows.Forms.OpenFileDialog
                {
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Tortatia\\SOLRIMEX\\Logs\\"
                };
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    txtBoxFilePath.Text = openFileDialog.FileName;
                    txtBoxFileName.Text = openFileDialog.SafeFileName;
                    BtnSend.IsEnabled = true;
                }
                else
                {
                    // On cancel the send button is disabled, so a previously chosen file cannot be
                    // sent without picking it again.
                    txtBoxFilePath.Text = openFileDialog.FileName;
                    txtBoxFileName.Text = openFileDialog.SafeFileName;
                    BtnSend.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                BtnSend.IsEnabled = false;
                WriteTextToLabel(ex.Message, true);
            }
        }

        private void BtnSend_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // "Copy" goes before the extension, so "app.sil" becomes "appCopy.sil" and the copy
                // never is the selected file. The archive is built from this copy, not from the
                // selected file.
                var newFileName = System.IO.Path.GetFileNameWithoutExtension(txtBoxFileName.Text) + "Copy" + System.IO.Path.GetExtension(txtBoxFileName.Text);
                var newFilePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(txtBoxFilePath.Text), newFileName);
                // A copy left by an earlier failed send is overwritten.
                System.IO.File.Copy(txtBoxFilePath.Text, newFilePath, true);
                lblInfoError.Text = "";
                // The username is followed directly by the timestamp, with hyphens in the time
                // because colons are not allowed in Windows file names. Names differ per second.
                var zipFileName = txtUsername.Text + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + "_logFile.zip";
                var localZipPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Tortatia\\SOLRIMEX\\Logs\\" + zipFileName;
                // ZipArchiveMode.Create fails when the target file already exists, so any earlier
                // archive with this name is removed first.
                if (System.IO.File.Exists(localZipPath))
                    System.IO.File.Delete(localZipPath);
                using (var archive = ZipFile.Open(localZipPath, ZipArchiveMode.Create))
                {
                    // The entry takes the copy's name, so the archive holds "appCopy.sil" rather
                    // than "app.sil".
                    archive.CreateEntryFromFile(newFilePath, newFileName);
                }
                // SendLogToFTP deletes the local zip after a successful upload. If it throws, the
                // catch below shows the message and the copy is left on disk.
                SendLogToFTP(localZipPath, zipFileName);
                System.IO.File.Delete(newFilePath);
                WriteTextToLabel("File upload complete.", false);
            }
            catch (Exception ex)
            {
                WriteTextToLabel(ex.Message, true);
            }
        }
        /// <summary>
        /// Together with textBox1_Enter, this shows gray placeholder text while the box is empty
        /// and removes it when the box is entered.
        /// </summary>
        private void textBox1_Leave(object sender, EventArgs e)
        {
            if (txtUsername.Text.Length == 0)
            {
                txtUsername.Text = "Please enter username";
                txtUsername.Foreground = Brushes.Gray;
            }
        }

        private void textBox1_Enter(object sender, EventArgs e)
        {
            if (txtUsername.Text == "Please enter username")
            {
                txtUsername.Text = "";
                txtUsername.Foreground = Brushes.Black;
            }
        }

        /// <summary>
        /// Uploads under zipFileName with credentials read from the LogUploadUser and
        /// LogUploadPassword app settings. It reads the whole archive into memory first, then
        /// writes it to the request stream.
        /// </summary>
        private void SendLogToFTP(string ZIPfilePath, string zipFileName)
        {
            if (txtBoxFilePath.Text == null)
            {
                lblInfoError.Text = "Please select a log file";
                return;
            }
            var request = (FtpWebRequest)WebRequest.Create("ftp://upload.example" + "/" +zipFileName);
            request.Credentials = new NetworkCredential(ConfigurationManager.AppSettings["LogUploadUser"], ConfigurationManager.AppSettings["LogUploadPassword"]);
            request.KeepAlive = true;
            request.UseBinary = true;
            request.Method = WebRequestMethods.Ftp.UploadFile;
            
            //Load the file
            var stream = System.IO.File.OpenRead(ZIPfilePath);
            // The buffer is sized to the full file length, so memory use grows with the archive
            // size.
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            stream.Close();

            //Upload file
            System.IO.Stream stm = request.GetRequestStream();
            stm.Write(buffer, 0, buffer.Length);
            stm.Close();

            // Delete temp file
            System.IO.File.Delete(ZIPfilePath);
        }

        private void WriteTextToLabel(string text, bool error)
        {
            if(error)
                lblInfoError.Foreground = Brushes.Red;
            else
                lblInfoError.Foreground = Brushes.Green;
            lblInfoError.Text = text;
        }

        /// <summary>
        /// An indeterminate (null) check state is reported as false.
        /// </summary>
        public bool GetLogToFile()
        {
            if (CbxLogToFile.IsChecked != null) return CbxLogToFile.IsChecked.Value;
            return false;
        }

        public void SetValues(bool logToFile)
        {
            CbxLogToFile.IsChecked = logToFile;
        }
    }
}
