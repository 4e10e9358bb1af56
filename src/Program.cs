/*
 * Decides at startup whether this process is the first instance by taking a named mutex, trying
 * the global namespace first and the session-local one after. A later instance forwards its
 * arguments over the pipe to the running one and exits; if forwarding fails, it carries on and
 * opens its own window. The first instance opens the main form, keeps the pipe listener alive for
 * the form's lifetime, and calls MainForm.ShutdownPdfium after the message loop ends. Startup
 * exceptions are written to a log under local application data and shown in a message box.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DiziPDFReader
{
    static class Program
    {
        const string GlobalMutexName = "Global\\DiziPDFReader_SingleInstance_AppMutex";
        const string LocalMutexName = "Local\\DiziPDFReader_SingleInstance_AppMutex";

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        /// <summary>
        /// Returns true once the message is written, and false if no server answers within 1500 ms
        /// or the write throws. Only arguments that exist and end in .pdf, ignoring case, are sent;
        /// when none qualify, an activation line is sent instead, so a launch with only non-PDF
        /// arguments still brings the running window forward.
        /// </summary>
        private static bool TrySendToRunningInstance(string[] args)
        {
            try
            {
                using (NamedPipeClientStream clientStream = new NamedPipeClientStream(
                    ".",
                    IpcServer.PipeName,
                    PipeDirection.Out))
                {
                    clientStream.Connect(1500);
                    using (StreamWriter writer = new StreamWriter(clientStream, Encoding.UTF8))
                    {
                        writer.AutoFlush = true;
                        if (args != null && args.Length > 0)
                        {
                            bool anySent = false;
                            foreach (string arg in args)
                            {
                                if (!string.IsNullOrEmpty(arg) &&
                                    File.Exists(arg) &&
                                    arg.ToLower().EndsWith(".pdf"))
                                {
                                    // The running process has its own working directory, so a
                                    // relative path would resolve differently there; sending the
                                    // full path avoids that.
                                    writer.WriteLine(Path.GetFullPath(arg));
                                    anySent = true;
                                }
                            }
                            if (!anySent)
                            {
                                writer.WriteLine("__ACTIVATE__");
                            }
                        }
                        else
                        {
                            writer.WriteLine("__ACTIVATE__");
                        }
                    }
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        [STAThread]
        static void Main(string[] args)
        {
            bool createdNew = false;
            Mutex appMutex = null;
            try
            {
                // Asks for initial ownership, and createdNew reports whether this call created the
                // mutex; if the Global name throws, the Local name is tried.
                appMutex = new Mutex(true, GlobalMutexName, out createdNew);
            }
            catch
            {
                // If both names fail, the process treats itself as the first instance and starts
                // normally.
                try { appMutex = new Mutex(true, LocalMutexName, out createdNew); }
                catch { createdNew = true; }
            }

            if (!createdNew)
            {
                if (TrySendToRunningInstance(args))
                {
                    return;
                }
            }

            try
            {
                // Set before any window is created; any failure here is ignored.
                try { SetProcessDPIAware(); } catch {}
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                MainForm mainForm = new MainForm(args);
                // The callbacks capture mainForm, so the form must exist first. The listener is
                // disposed only after Application.Run returns.
                using (IpcServer ipcServer = new IpcServer(
                    (filePath) => { mainForm.OpenFileFromIPC(filePath); },
                    () => { mainForm.BringToFrontAndFocus(); }))
                {
                    try
                    {
                        Application.Run(mainForm);
                    }
                    finally
                    {
                        // Runs even if the message loop throws, and it runs before the listener is
                        // disposed.
                        MainForm.ShutdownPdfium();
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    string logDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "DiziPDFReader");
                    string logPath = Path.Combine(logDir, "startup_error.log");
                    if (!Directory.Exists(logDir))
                        Directory.CreateDirectory(logDir);
                    // Overwrites any earlier log, so only the latest startup error is kept.
                    File.WriteAllText(logPath, ex.ToString());
                }
                catch {}

                // Shown even if writing the log failed.
                MessageBox.Show(ex.Message, "Dizi PDF Reader Startup Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Only the creator releases the mutex. createdNew is also true when both creations
                // failed, which is why appMutex is checked for null.
                if (appMutex != null && createdNew)
                {
                    try { appMutex.ReleaseMutex(); appMutex.Dispose(); } catch {}
                }
            }
        }
    }
}
