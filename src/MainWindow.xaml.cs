/*
 * Runs a bundled helper once the window loads, but only when the registry reports a Windows build
 * of at least 22000. Window_Loaded reads the build number, renames wse.dll in the working
 * directory to Wse.exe, runs it through cmd.exe via StartProcess and renames it back, then shows
 * the outcome in label_message. AddLog collects messages from any thread into tbox_log and the
 * console.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Diagnostics;

namespace MepEnable
{
    public partial class App : Application
    {
    }

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Process output handlers call this from worker threads. Off the UI thread it re-queues
        /// itself with BeginInvoke and returns, so the text is written later rather than before the
        /// caller continues. With showOnScreen false the text goes only to the console.
        /// </summary>
        private void AddLog(string log, bool showOnScreen = true)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action<string, bool>(AddLog), log, showOnScreen);
                return;
            }

            if (tbox_log != null && showOnScreen)
            {
                tbox_log.AppendText(log + Environment.NewLine);
                tbox_log.ScrollToEnd();
            }

            Console.WriteLine(log);
        }

        public MainWindow()
        {
            InitializeComponent();
            this.Width = 500;
            this.Height = 200;
            // The log box starts hidden, but AddLog still appends to it.
            tbox_log.Visibility = Visibility.Hidden;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // This stays -1 unless the registry value parses to a number above 10000. A missing,
            // empty or unparsable value therefore fails the 22000 check below and closes the
            // window.
            int osBuildNumber = -1;

            try
            {
                string buildStr = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber", "");
                if (int.TryParse(buildStr, out int parsedBuild) && parsedBuild > 10000)
                    osBuildNumber = parsedBuild;
            }
            catch (Exception ex)
            {
                AddLog("Exception on getting OS build number : " + ex.Message, true);
            }

            try
            {
                string procId = Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "Identifier", "").ToString();
                bool isArmCpu = procId.Contains("Model 170");
            }
            catch (Exception ex)
            {
                AddLog("Exception on getting Processor Identifier : " + ex.Message, true);
            }

            // For example, build 19045 passes the 10000 filter and is kept, but it is below 22000,
            // so the message box appears and the window closes.
            if (osBuildNumber < 22000)
            {
                MessageBox.Show("This patch is for Windows 11 only.");
                this.Close();
                return;
            }

            if (File.Exists("wse.dll"))
            {
                FileInfo mywse = new FileInfo("wse.dll");
                // The helper ships as a .dll and is renamed to Wse.exe just long enough to run it.
                // A Wse.exe left by an interrupted run is deleted first, as MoveTo throws on it.
                File.Delete(mywse.Directory.FullName + @"\Wse.exe");
                mywse.MoveTo(mywse.Directory.FullName + @"\Wse.exe");
                // The ECHO 0 pipe supplies 0 on the helper's standard input, and /c makes cmd exit
                // after the pipeline. A false result means the launch failed or the timeout
                // expired; the helper's exit code is not checked.
                bool completed = this.StartProcess(@"cmd.exe", @"/c ECHO 0 | Wse.exe /optin /auto");
                // The file is renamed back whatever StartProcess returned. The new name is
                // Wse.dll, which the case-insensitive File.Exists check on wse.dll still finds on
                // the next run.
                mywse.MoveTo(mywse.Directory.FullName + @"\Wse.dll");
                label_message.Content = completed ? "Process Completed" : "Process Failed";
            }
            else
            {
                label_message.Content = "Missing file wse.dll";
            }
        }

        private bool StartProcess(string execFilename, string execArgu)
        {
            try
            {
                AddLog("Execute command: " + execFilename + " " + execArgu);

                Process prInfoLogRunner = new Process();
                prInfoLogRunner.StartInfo.FileName = execFilename;
                prInfoLogRunner.StartInfo.CreateNoWindow = true;
                // Redirecting output and error requires UseShellExecute to be false, so the
                // settings below replace these first two.
                prInfoLogRunner.StartInfo.UseShellExecute = string.IsNullOrEmpty(execArgu);
                prInfoLogRunner.StartInfo.RedirectStandardOutput = false;
                prInfoLogRunner.StartInfo.Arguments = execArgu;

                prInfoLogRunner.EnableRaisingEvents = true;
                prInfoLogRunner.StartInfo.UseShellExecute = false;
                prInfoLogRunner.StartInfo.RedirectStandardOutput = true;
                prInfoLogRunner.OutputDataReceived += new DataReceivedEventHandler(
                    delegate (object sender, DataReceivedEventArgs e)
                    {
                        if (!string.IsNullOrEmpty(e.Data))
                        {
                            AddLog(execFilename + " Output: " + e.Data);
                        }
                    });

                prInfoLogRunner.StartInfo.RedirectStandardError = true;
                prInfoLogRunner.ErrorDataReceived += new DataReceivedEventHandler(
                    delegate (object sender, DataReceivedEventArgs e)
                    {
                        if (!string.IsNullOrEmpty(e.Data))
                        {
                            AddLog(execFilename + " Error: " + e.Data);
                        }
                    });

                prInfoLogRunner.Start();
                // Redirection was set above, so this is true here. The asynchronous reads must
                // begin after Start, and they feed the two handlers one line at a time.
                if (prInfoLogRunner.StartInfo.RedirectStandardOutput)
                {
                    prInfoLogRunner.BeginOutputReadLine();
                    prInfoLogRunner.BeginErrorReadLine();
                }
                // WaitForExit returns false if the process is still running after 60000 ms (one
                // minute), and the process is left running. Any exception during setup or start
                // returns false through the catch.
                return prInfoLogRunner.WaitForExit(60000);
            }
            catch (Exception ex)
            {
                AddLog("[ERROR]: Failed to launch \"" + execFilename + "\" : " + ex.Message);
                return false;
            }
        }

        private bool IsWindowsStudioEffectsSupported()
        {
            try
            {
                // This returns true only if the type resolves by its assembly-qualified name. A
                // lookup that throws is treated the same as one that finds nothing.
                return Type.GetType("Windows.Graphics.Capture.CaptureManager, Windows.Graphics.Capture, Version=10.0.0.0, Culture=neutral, PublicKeyToken=9f1540aa92c8e8d7") != null;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
