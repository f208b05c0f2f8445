/*
 * Entry point of the log collection tool, with an unattended mode and an interactive one. With
 * exactly one command-line argument, it treats that argument as the save folder and calls
 * FrmWaitProcess.CollectServerLog directly without showing the dialog, then exits with 0 or 1.
 * Otherwise it creates a hidden top-most owner window, refuses to run beside another instance,
 * asks for a save folder and confirms overwriting. It then shows FrmWaitProcess modally and, on
 * OK, offers to open the zip.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using SC.Common;
using System.Globalization;

namespace SC.Tools.CollectServerLog
{
    static class Program
    {
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Main appends a timestamp and ".zip" once per run, and that single name is used for the
        /// overwrite check, the collection and opening the result.
        /// </summary>
        private static string serverLogName = "PELMEZA_Diagnosis_Info_";

        [STAThread]
        static void Main()
        {
            Form topMostWindow = null;
            string[] commandLineArgs = Environment.GetCommandLineArgs();
            // en-US culture keeps the digits and calendar independent of user settings; two runs
            // within the same second produce the same name.
            serverLogName = serverLogName + DateTime.Now.ToString("yyyy_MM_dd_HHmmss", CultureInfo.GetCultureInfo("en-US")) + ".zip";
            // Element 0 is the program path, so a length of 2 means exactly one user argument.
            if (commandLineArgs != null && commandLineArgs.Length == 2)
            {
                try
                {
                    var form = new FrmWaitProcess(commandLineArgs[1], serverLogName);
                    // The form is never shown here, so its Load check of the save folder does not
                    // run and collection runs on this thread.
                    form.CollectServerLog();
                    Environment.Exit(0);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error in launching automated collect server log process. Error: {0}", ex.ToString());
                    Environment.Exit(1);
                }
            }
            else
            {
                try
                {
                    // Get into the modern era
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    // return the last top most window because the title in task manager will be "Draberia Management Server"
                    topMostWindow = CreateTopMostWindow();

                    //check whether the tool is already running
                    if (Utility.IsRunningProcess(Process.GetCurrentProcess().ProcessName, true))
                    {
                        MessageBox.Show(topMostWindow, "The collect system information tool is already running.",
                                        "Draberia Management Server", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }

                    string saveDir = string.Empty;
                    // check where to save log
                    FolderBrowserDialog dlgFolder = new FolderBrowserDialog
                                                        {
                                                            Description = "Diagnosis data will be saved in a zip file. Please select a folder.",
                                                            ShowNewFolderButton = true
                                                        };
                    if (dlgFolder.ShowDialog(topMostWindow) == DialogResult.OK)
                    {
                        //check  selected folder is valid 
                        saveDir = dlgFolder.SelectedPath;
                        if (!Utility.DirectoryIsValid(saveDir))
                        {
                            MessageBox.Show(topMostWindow, string.Format("Access to the path \"{0}\" is failed.", saveDir), "Draberia Management Server", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            return;
                        }

                        // The search pattern is the exact archive name, so only a file with the
                        // same timestamped name matches.
                        if (Directory.GetFiles(saveDir, serverLogName).Length > 0)
                        {
                            DialogResult overwriteResult = MessageBox.Show(topMostWindow, "File already exists. Would you like to overwrite it?", "Draberia Management Server", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                            if (overwriteResult == DialogResult.No)
                                return;
                        }

                        FrmWaitProcess frmWaitProcess = new FrmWaitProcess(saveDir, serverLogName);
                        // Returns once the worker sets DialogResult or Cancel is pressed; only OK
                        // leads to the open prompt.
                        if (frmWaitProcess.ShowDialog(topMostWindow) == DialogResult.OK)
                        {
                            DialogResult openFolderResult = MessageBox.Show(topMostWindow, "System information and logs have been collected successfully. Would you like to open the data file?", "Draberia Management Server", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                            if (openFolderResult == DialogResult.Yes)
                            {
                                string filePath = Path.Combine(saveDir, serverLogName);
                                // Checked again because the zip may have been moved or deleted
                                // after the dialog closed.
                                if (!File.Exists(filePath))
                                {
                                    MessageBox.Show(topMostWindow, "The system cannot find the file specified.", "Draberia Management Server", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                                    return;
                                }
                                // Opening a file path this way uses the application associated
                                // with zip files.
                                Process.Start(filePath);
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show(ex.Message, "Draberia Management Server", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                finally
                {
                    // The finally runs on the early returns too, so the hidden owner window is
                    // always closed and disposed.
                    if (topMostWindow != null)
                    {
                        topMostWindow.Close();
                        topMostWindow.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Create a window that will be first in the alt tab list to ensure a main window handle
        /// </summary>
        /// <returns>window to be used</returns>
        private static Form CreateTopMostWindow()
        {
            // create a form that will show up in the alt-tab list
            Form topMostWindow = new Form {Size = new Size(1, 1), StartPosition = FormStartPosition.Manual};
            // place it beyond the bottom right of the desktop
            Rectangle bounds = SystemInformation.VirtualScreen;
            topMostWindow.Location = new Point(bounds.Bottom + 10, bounds.Right + 10);
            topMostWindow.ShowInTaskbar = false;

            // Showing, focusing and then setting TopMost puts this window in front; Main passes it
            // as the owner of its dialogs.
            topMostWindow.Show();
            topMostWindow.Focus();
            topMostWindow.BringToFront();
            topMostWindow.TopMost = true;
            
            return topMostWindow;
        }
    } 
}
