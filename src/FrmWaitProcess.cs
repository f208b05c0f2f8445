/*
 * Gathers recent server and console log files and a generated system-information text file into
 * one zip archive, while a small dialog shows progress. When the form loads, it checks the save
 * folder and starts CollectServerLog on a worker thread. That method copies files into a fresh
 * temp folder, writes the info file, zips the folder and moves the zip to the save folder.
 * Progress and status text go through UpdateProcess and UpdateInfo, which pass the call to the UI
 * thread when needed. The worker finishes by setting DialogResult, which closes the modal dialog;
 * Cancel aborts the worker, and the temp folder is removed either way.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Ionic.Zip;
using SC.Common;

namespace SC.Tools.CollectServerLog
{
    public class FrmWaitProcess : Form
    {

        /// <summary>
        /// Matches the first line of a log entry: one or more ASCII letters followed by a tab.
        /// WriteServerSystemInfo uses it to find where a multi-line error entry ends.
        /// </summary>
        private static readonly Regex _startOfLogMessage = new Regex(@"^[A-Za-z]+\t", RegexOptions.CultureInvariant); 
        private const string SYS_INFO_FILE = "ServerSystemInfo.txt";
        /// <summary>
        /// Per-run working folder, set by CollectServerLog and read by WriteServerSystemInfo, so
        /// the info file lands inside the folder that gets zipped.
        /// </summary>
        private string _tempDir = string.Empty;
        private string _serverLogPath = string.Empty;
        private readonly string _saveDir;
        private readonly string _serverLogName;
        private Thread _thread;
        private IContainer components;
        private ProgressBar progressBar1;
        private Button btn_cancel;
        private Label lblInfo;

        public FrmWaitProcess(string path, string serverLog)
        {
            InitializeComponent();
            Control.CheckForIllegalCrossThreadCalls = false;

            _saveDir = path;
            _serverLogName = serverLog;
        }

        /// <summary>
        /// Takes a fraction of the whole job and scales it to a clamped 0–100 percentage, so 0.555
        /// shows 55 and 1.2 shows 100. Calls from the worker are re-sent through Invoke, and calls
        /// after the form is disposed are dropped.
        /// </summary>
        public void UpdateProcess(double pos)
        {
            if (IsDisposed)
                return;

            if (InvokeRequired)
            {
                SetValueCallback d = UpdateProcess;
                Invoke(d, new object[] { pos });
            }
            else
            {
                int progress = (int)(pos * 100.00);
                if (progress > 100)
                    progress = 100;
                else if (progress < 0)
                    progress = 0;

                progressBar1.Value = progress;
            }
        }

        private delegate void SetTitleCallback(string value);
        private delegate void SetValueCallback(double value);

        /// <summary>
        /// Same pattern as UpdateProcess, applied to the status label.
        /// </summary>
        public void UpdateInfo(string infoMessage)
        {
            if (IsDisposed)
                return;

            if (InvokeRequired)
            {
                SetTitleCallback d = UpdateInfo;
                Invoke(d, new object[] { infoMessage });
            }
            else
            {
                lblInfo.Text = infoMessage;
            }
        }

        /// <summary>
        /// Aborting raises ThreadAbortException inside CollectServerLog, which is swallowed there
        /// while its finally block still deletes the temp folder.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            lblInfo.Text = "Cancelling, please wait...";
            _thread.Abort();
            DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// The dialog runs this on the worker thread, and Program calls it directly for unattended
        /// runs. Progress reaches 10% after setup and 10–90% while copying, by bytes copied. It
        /// reaches 99% after the info file, then the zip save reports its own 10–92%, and 100%
        /// comes last. Any exception other than an abort is traced, shown in a message box and
        /// turned into Cancel.
        /// </summary>
        internal void CollectServerLog()
        {
            try
            {
                long processedLength = 0;
                string tempDir = System.IO.Path.GetTempPath();
                string zipFilePath = System.IO.Path.Combine(_saveDir, _serverLogName);

                //get server log directory
                FileInfo serverExe = new FileInfo(Assembly.GetExecutingAssembly().Location);
                _serverLogPath = serverExe.Directory.FullName;
                // Logs come from a Logs subfolder beside the running assembly, or else from a
                // relative path three levels up.
                if (Directory.GetDirectories(_serverLogPath, "Logs").Length > 0)
                    _serverLogPath = Path.Combine(_serverLogPath, "Logs");
                else
                    _serverLogPath = Path.Combine(_serverLogPath, @"..\..\..\SC.Server.WindowsService\bin\Debug\Logs");

                string consoleLogPath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), string.Format("Draberia\\{0}\\Logs\\", "Draberia Management Console"));

                //get a temp directory
                do
                {
                    // Random names are tried until one does not exist, so an existing folder is
                    // never reused.
                    _tempDir = System.IO.Path.Combine(tempDir, "csltmp" + new Random().Next(1, 9999));
                } while (System.IO.Directory.Exists(_tempDir));
                System.IO.Directory.CreateDirectory(_tempDir);
                // Separate subfolders keep same-named files from the two sources from overwriting
                // each other.
                string consoleLogTempDir = System.IO.Path.Combine(_tempDir, "ConsoleLogs");
                System.IO.Directory.CreateDirectory(consoleLogTempDir);
                string serverLogTempDir = System.IO.Path.Combine(_tempDir, "ServerLogs");
                System.IO.Directory.CreateDirectory(serverLogTempDir);

                UpdateProcess(0.10);

                // Both lists are sorted newest first, so GetRange keeps the 20 most recently
                // written files from each source.
                List<FileInfo> serverLogFiles = GetLogFiles(_serverLogPath);
                if (serverLogFiles.Count > 20) serverLogFiles = serverLogFiles.GetRange(0, 20);
                List<FileInfo> consoleLogFiles = GetLogFiles(consoleLogPath);
                if (consoleLogFiles.Count > 20) consoleLogFiles = consoleLogFiles.GetRange(0, 20);

                // sum the lengths of the files to know how much of our process 80% is done
                long totalSize = 0;
                serverLogFiles.ForEach(file => totalSize += file.Length);
                consoleLogFiles.ForEach(file => totalSize += file.Length);

                foreach (FileInfo file in serverLogFiles)
                {
                    CopyFile(file.FullName, serverLogTempDir, file.Name);
                    processedLength += file.Length;
                    // With files of 300 and 100 bytes, the first copy reports 0.10 + 0.80 × 300 /
                    // 400 = 0.70 and the second 0.90.
                    UpdateProcess(0.10 + (0.80 * processedLength / totalSize));
                }

                foreach (FileInfo file in consoleLogFiles)
                {
                    CopyFile(file.FullName, consoleLogTempDir, file.Name);
                    processedLength += file.Length;
                    UpdateProcess(0.10 + (0.80 * processedLength / totalSize));
                }

                // With no server logs the path stays null, and WriteServerSystemInfo then skips
                // the latest-error section.
                string newstServerLogPath = null;
                if (serverLogFiles.Count > 0)
                    newstServerLogPath = serverLogFiles[0].FullName;

                WriteServerSystemInfo(newstServerLogPath);

                UpdateProcess(.99);

                // Removed first because File.Move below throws when the target already exists.
                if (File.Exists(zipFilePath))
                    File.Delete(zipFilePath);
                // Empty subfolders are dropped so they are not added to the archive.
                if (Utility.GetDirectoryLength(consoleLogTempDir) == 0)
                    Directory.Delete(consoleLogTempDir, true);
                if (Utility.GetDirectoryLength(serverLogTempDir) == 0)
                    Directory.Delete(serverLogTempDir, true);

                UpdateInfo(GlobalStrings.CompressingSystemInformationAndLogs_Message);
                // save the zip to a temporary file first, in case hte zip is huge
                string tempOutputFile = System.IO.Path.Combine(tempDir, _serverLogName);
                try
                {
                    // compress all logs
                    using (ZipFile zip = new ZipFile(tempOutputFile))
                    {
                        // The zip is written to the system temp path, outside _tempDir, so it is
                        // not part of the folder it packs.
                        zip.AddDirectory(_tempDir);
                        zip.SaveProgress += new EventHandler<SaveProgressEventArgs>(ZipFileSaveProgress);
                        zip.Save();
                    }

                    // finally move it to the final destination
                    File.Move(tempOutputFile, zipFilePath);
                }
                finally
                {
                    // The temp zip remains only if saving or moving failed; a failed delete is
                    // only traced.
                    if (File.Exists(tempOutputFile))
                    {
                        try
                        {
                            File.Delete(tempOutputFile);
                        }
                        catch (Exception e)
                        {
                            Trace.WriteLine(string.Format("Could not cleanup zip temp file {0}: {1}", tempOutputFile, e));
                        }
                    }
                }

                UpdateProcess(1);
                // Closes the modal dialog; Program offers to open the zip only on OK.
                DialogResult = DialogResult.OK;
            }
            catch (ThreadAbortException)
            {
                // If our process gets canceled, we don't want to report errors.
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(String.Format("There was a problem collecting system information: {0}", ex));
                MessageBox.Show(this, ex.Message, "Draberia Management Server", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                DialogResult = DialogResult.Cancel;
            }
            finally
            {
                // also clean up our temp directory
                if (System.IO.Directory.Exists(_tempDir))
                {
                    try
                    {
                        System.IO.Directory.Delete(_tempDir, true);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(string.Format("Could not cleanup our temp directory {0}: {1}", _tempDir, ex));
                    }
                }
            }
        }

        /// <summary>
        /// Restarts the bar at 10% for the zip save. After each entry it shows 10% plus 80% of the
        /// entries done, so 3 of 4 entries give 0.10 + 0.80 × 0.75 = 0.70. Completion shows 92%.
        /// </summary>
        private void ZipFileSaveProgress(object sender, SaveProgressEventArgs e)
        {
            if (e.EventType == ZipProgressEventType.Saving_Started)
            {
                UpdateProcess(0.10);
            }
            else if (e.EventType == ZipProgressEventType.Saving_AfterWriteEntry)
            {
                UpdateProcess(0.10 + (.80 * ((double)e.EntriesSaved / e.EntriesTotal)));
            }
            else if (e.EventType == ZipProgressEventType.Saving_Completed)
            {
                UpdateProcess(0.92);
            }
        }

        /// <summary>
        /// Lists the files directly in the folder, newest last-write time first; a missing folder
        /// gives an empty list instead of an exception.
        /// </summary>
        private List<FileInfo> GetLogFiles(string dirPath)
        {
            List<FileInfo> filesList = new List<FileInfo>();
            if (Directory.Exists(dirPath))
            {
                foreach (string file in Directory.EnumerateFiles(dirPath))
                    filesList.Add(new FileInfo(file));
                filesList.Sort((one, two) => two.LastWriteTimeUtc.CompareTo(one.LastWriteTimeUtc));
            }

            return filesList;
        }

        /// <summary>
        /// A source file that vanished after listing is skipped silently; an existing copy is
        /// overwritten.
        /// </summary>
        private void CopyFile(string filePath, string fileDir, string fileName)
        {
            if (File.Exists(filePath))
            {
                string fileCopyPath = Path.Combine(fileDir, fileName);
                File.Copy(filePath, fileCopyPath, true);
            }
        }

        /// <summary>
        /// Appends network and OS details, communication settings, the assembly version and the
        /// newest log's latest error. Settings are read in their own try, so a failure is written
        /// into the file instead of stopping the collection.
        /// </summary>
        private void WriteServerSystemInfo(string newstServerLogPath)
        {
            ClientEnviromentInfo enviromentInfo = ClientEnviromentInfo.GetEnviromentInfo(false);
            string sysInfoPath = Path.Combine(_tempDir, SYS_INFO_FILE);
            //write server system info
            WriteFile(sysInfoPath, "Server Systeminfo:");
            WriteFile(sysInfoPath, string.Format("Host name: {0}", enviromentInfo.HostName));
            WriteFile(sysInfoPath, string.Format("Domain/Workgroup name: {0}", enviromentInfo.Domain));
            WriteFile(sysInfoPath, string.Format("DNS Domain name: {0}", ClientHostInfo.GetDNSDomain(false)));
            WriteFile(sysInfoPath, string.Format("Physical address: {0}", enviromentInfo.MacAddress));
            WriteFile(sysInfoPath, string.Format("IP address: {0}", enviromentInfo.IPAddress));
            WriteFile(sysInfoPath, string.Format("Subnet mask: {0}", enviromentInfo.SubnetMask));
            WriteFile(sysInfoPath, string.Format("Default gateway: {0}", enviromentInfo.DefaultGateway));
            WriteFile(sysInfoPath, string.Format("Preferred DNS: {0}", enviromentInfo.PreferredDNS));
            WriteFile(sysInfoPath, string.Format("Alternate DNS: {0}", enviromentInfo.AlternateDNS));
            WriteFile(sysInfoPath, string.Format("Operation system: {0}", enviromentInfo.OS));
            WriteFile(sysInfoPath, string.Format("Service pack: {0}", enviromentInfo.ServicePack));

            //write communication settings
            WriteFile(sysInfoPath, "Communication settings:");
            try
            {
                FileInfo serverExe = new FileInfo(Assembly.GetExecutingAssembly().Location);
                ServiceConfigFileHelper configFileHelper = new ServiceConfigFileHelper(serverExe.Directory.FullName);
                WriteFile(sysInfoPath, string.Format("\tServer address: {0}", configFileHelper.GetClientCommAddress()));
                WriteFile(sysInfoPath, string.Format("\tClient communication port: {0}", configFileHelper.GetClientCommPort()));
                WriteFile(sysInfoPath, string.Format("\tServer administration port: {0}", configFileHelper.GetAdminPort()));
            }
            catch (Exception ex)
            {
                WriteFile(sysInfoPath, string.Format("\tCould not get communication settings: {0}", ex));
            }

            //write server version
            string curVersionNumber = System.Reflection.Assembly.GetAssembly(typeof(Utility)).GetName().Version.ToString();
            WriteFile(sysInfoPath, string.Format("Management Server version: {0}", curVersionNumber));

            //write last error message
            if (File.Exists(newstServerLogPath))
            {
                var lines = File.ReadAllLines(newstServerLogPath, Encoding.UTF8);

                // Scans from the end, so only the last line starting with "Error" (any case) is
                // reported.
                for (var i = lines.Length - 1; i >= 0; i--)
                {
                    if (lines[i].StartsWith("Error", StringComparison.InvariantCultureIgnoreCase))
                    {
                        WriteFile(sysInfoPath, Environment.NewLine + "Latest Error: ");
                        // The loop below compares before incrementing: with 8 lines and the error
                        // at index 5, it writes indexes 6 and 7 unless one starts a new entry,
                        // then stops at 7 > 7.
                        WriteFile(sysInfoPath, lines[i]);

                        // keep adding lines until the next log message starts, or we are at the end of the log
                        while (lines.Length - 1 > i++ && _startOfLogMessage.IsMatch(lines[i]) == false)
                            WriteFile(sysInfoPath, lines[i]);

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the file in append mode for each line, creating it on first use, so lines appear
        /// in call order without a writer kept open.
        /// </summary>
        public void WriteFile(string path, string str)
        {
            using (StreamWriter sw = new StreamWriter(path, true, Encoding.UTF8))
            {
                sw.WriteLine(str);
            }
        }

        /// <summary>
        /// A missing save folder cancels at once; otherwise work runs on a named worker thread so
        /// the dialog and its Cancel button stay responsive.
        /// </summary>
        private void FrmWaitProcess_Load(object sender, EventArgs e)
        {
            if (!Directory.Exists(_saveDir))
            {
                MessageBox.Show(this, GlobalStrings.CannotFindPath_Message, "Draberia Management Server", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                DialogResult = DialogResult.Cancel;
            }
            else
            {
                _thread = new Thread(CollectServerLog);
                _thread.Name = "CollectServerLog";
                _thread.Start();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ControlBox is off, so the dialog ends only through Cancel or the worker's DialogResult;
        /// Load is wired here and is what starts the work.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FrmWaitProcess));
            this.progressBar1 = new ProgressBar();
            this.btn_cancel = new Button();
            this.lblInfo = new Label();
            this.SuspendLayout();
            this.progressBar1.Location = new System.Drawing.Point(12, 73);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(351, 23);
            this.progressBar1.TabIndex = 1;
            this.btn_cancel.Location = new System.Drawing.Point(378, 73);
            this.btn_cancel.Name = "btn_cancel";
            this.btn_cancel.Size = new System.Drawing.Size(85, 25);
            this.btn_cancel.TabIndex = 1;
            this.btn_cancel.Text = "Cancel";
            this.btn_cancel.UseVisualStyleBackColor = true;
            this.btn_cancel.Click += new EventHandler(this.btnCancel_Click);
            this.lblInfo.AutoSize = true;
            this.lblInfo.Location = new System.Drawing.Point(12, 30);
            this.lblInfo.Name = "lblInfo";
            this.lblInfo.Size = new System.Drawing.Size(182, 13);
            this.lblInfo.TabIndex = 2;
            this.lblInfo.Text = "Move system information and logs...";
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(475, 130);
            this.ControlBox = false;
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.lblInfo);
            this.Controls.Add(this.btn_cancel);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmWaitProcess";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Please Wait...";
            this.Load += new EventHandler(this.FrmWaitProcess_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
