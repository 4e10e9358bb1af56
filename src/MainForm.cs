/*
 * Hosts a browser control that loads a local HTML interface from the program's "ui" folder and
 * talks to it only through JSON web messages. The form posts openFile, saveComplete and
 * fullScreenChanged messages to the page, and the page sends actions such as ready, openDialog,
 * print, saveAs, toggleFullScreen, openManual and openUrl back. Files that arrive from launch
 * arguments or from another instance are held until the page reports ready. Then they are read
 * whole and sent as Base64. Saving writes either the file on disk or the page's Base64 bytes. When
 * a password is supplied, it first tries an unlocked copy through PDFium. The pdfium state is
 * static and shared by every form in the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DiziPDFReader
{
    /// <summary>
    /// Every browser message handler except the ready check is deferred with BeginInvoke, so
    /// dialogs and file work run after the message callback has returned.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Created in the constructor, but its CoreWebView2 is only usable after the awaits in
        /// MainForm_Load finish. Calls made before then throw, and the surrounding catch blocks
        /// swallow them.
        /// </summary>
        private WebView2 webView;
        /// <summary>
        /// Launch arguments are kept until the first ready message. Only the first one that names
        /// an existing .pdf file is opened.
        /// </summary>
        private string[] startArgs;
        /// <summary>
        /// Passed to ShowWindow to un-minimize the window before SetForegroundWindow raises it.
        /// </summary>
        public const int SW_RESTORE = 9;

        /// <summary>
        /// Set to true by the ready message and never reset. It is read and written only under
        /// pendingLock.
        /// </summary>
        private bool isEngineReady = false;
        /// <summary>
        /// Paths handed over by OpenFileFromIPC before the page was ready. They are sent in arrival
        /// order and then cleared by the ready handler.
        /// </summary>
        private List<string> pendingFiles = new List<string>();
        /// <summary>
        /// Guards isEngineReady and pendingFiles together, so checking the flag and queueing a path
        /// happen as one step.
        /// </summary>
        private readonly object pendingLock = new object();

        /// <summary>
        /// Used by BringToFrontAndFocus after an optional restore.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        // ---- Pdfium P/Invoke declarations ----
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDF_InitLibrary();
        /// <summary>
        /// Releases what FPDF_InitLibrary set up. It is only called from ShutdownPdfium.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDF_DestroyLibrary();
        /// <summary>
        /// Both the path and the password are marshaled as narrow strings in the system ANSI code
        /// page.
        /// </summary>
        [DllImport("pdfium.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FPDF_LoadDocument(string file_path, string password);
        /// <summary>
        /// Every non-zero handle from FPDF_LoadDocument is closed here in
        /// RemovePdfPasswordWithPdfium's finally block.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDF_CloseDocument(IntPtr document);

        /// <summary>
        /// Native signature of the block writer that PDFium calls repeatedly during a save. The
        /// handler below always returns 1.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int FPDF_WriteBlockCallback(IntPtr param, IntPtr data, uint size);
        /// <summary>
        /// Sequential layout makes this match the native struct: an int version followed by a
        /// function pointer, which the delegate field is marshaled into.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FPDF_FILEWRITE
        {
            public int version;
            public FPDF_WriteBlockCallback WriteBlock;
        }
        /// <summary>
        /// Streams the document's bytes through fileWrite.WriteBlock. A non-zero result is treated
        /// as success.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDF_SaveAsCopy(IntPtr document, ref FPDF_FILEWRITE fileWrite, uint flags);

        /// <summary>
        /// Process-wide flag, so the library is initialized once no matter how many saves run.
        /// </summary>
        private static bool pdfiumInitialized = false;
        private static readonly object pdfiumLock = new object();

        /// <summary>
        /// Initialized lazily on first use. If FPDF_InitLibrary throws, for example because
        /// pdfium.dll cannot be loaded, the flag stays false and the next call tries again. The
        /// following FPDF_LoadDocument call then throws, and its caller turns that into a false
        /// result.
        /// </summary>
        private static void EnsurePdfiumInit()
        {
            lock (pdfiumLock)
            {
                if (!pdfiumInitialized)
                {
                    try
                    {
                        FPDF_InitLibrary();
                        pdfiumInitialized = true;
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Clears the flag even when destroy throws, so a later EnsurePdfiumInit will initialize
        /// again.
        /// </summary>
        public static void ShutdownPdfium()
        {
            lock (pdfiumLock)
            {
                if (pdfiumInitialized)
                {
                    try
                    {
                        FPDF_DestroyLibrary();
                    }
                    catch { }
                    pdfiumInitialized = false;
                }
            }
        }

        /// <summary>
        /// Opens srcPath with the password, saves a copy into a temporary file through the write
        /// callback, and only then copies that file over destPath. It returns false on a zero
        /// document handle, a failed save or any exception. In those cases destPath is left as it
        /// was, because only a finished temporary file is ever copied to it.
        /// </summary>
        private static bool RemovePdfPasswordWithPdfium(string srcPath, string destPath, string password)
        {
            EnsurePdfiumInit();
            IntPtr doc = IntPtr.Zero;
            string tempOut = null;
            try
            {
                doc = FPDF_LoadDocument(srcPath, password);
                if (doc == IntPtr.Zero)
                {
                    // A zero handle means no document was opened. doc stays zero, so the finally
                    // block has nothing to close.
                    return false; // Invalid password or corrupted file
                }

                // The GUID in "N" format is 32 hex digits without hyphens. This keeps concurrent
                // saves from sharing a temporary file.
                tempOut = Path.Combine(Path.GetTempPath(), "dizi_unlock_" + Guid.NewGuid().ToString("N") + ".pdf");
                bool success = false;
                // The using block closes and flushes the stream before File.Copy reads the
                // temporary file below.
                using (FileStream fs = new FileStream(tempOut, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // Captures fs, so every block PDFium hands over goes into the same stream in
                    // call order. Each block is copied from native memory into a managed array
                    // before it is written. The param argument is ignored.
                    FPDF_WriteBlockCallback callback = delegate (IntPtr param, IntPtr data, uint size) {
                        byte[] buffer = new byte[size];
                        Marshal.Copy(data, buffer, 0, (int)size);
                        fs.Write(buffer, 0, (int)size);
                        return 1;
                    };
                    FPDF_FILEWRITE fw = new FPDF_FILEWRITE();
                    fw.version = 1;
                    fw.WriteBlock = callback;
                    // The flags value is passed to PDFium unchanged. Only the result's zero or
                    // non-zero state is used.
                    success = FPDF_SaveAsCopy(doc, ref fw, 0x04) != 0;
                }

                // Overwrite is true, so an existing file at destPath is replaced.
                if (success && File.Exists(tempOut))
                {
                    File.Copy(tempOut, destPath, true);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Runs on every exit path, including exceptions thrown after the document was
                // opened.
                if (doc != IntPtr.Zero)
                {
                    try { FPDF_CloseDocument(doc); } catch { }
                }
                // The temporary copy is removed even on success, since destPath already holds its
                // own copy by then.
                if (!string.IsNullOrEmpty(tempOut) && File.Exists(tempOut))
                {
                    try { File.Delete(tempOut); } catch { }
                }
            }
        }

        // Custom window placement fields
        private FormWindowState previousWindowState = FormWindowState.Normal;
        /// <summary>
        /// These three values are captured when entering full screen and read back when leaving it.
        /// </summary>
        private FormBorderStyle previousBorderStyle = FormBorderStyle.Sizable;
        /// <summary>
        /// Stays Empty until the first entry into full screen.
        /// </summary>
        private Rectangle previousBounds = Rectangle.Empty;
        /// <summary>
        /// Tracks only this form's own full-screen mode. The page is told about changes through
        /// fullScreenChanged messages.
        /// </summary>
        private bool isFullScreen = false;

        /// <summary>
        /// Sets up the window, shortcuts, icon and an empty browser control. The browser engine
        /// itself is started asynchronously by the Load handler, because it needs the window to
        /// exist.
        /// </summary>
        public MainForm(string[] args)
        {
            startArgs = args;
            this.Text = "Dizi PDF Reader v2.4.0 (64-bit)";
            this.Width = 1280;
            this.Height = 820;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MinimumSize = new Size(800, 600);

            // Register global shortcuts
            this.KeyPreview = true;
            // KeyPreview lets the form see these keys before the focused child control does. F11
            // toggles full screen in both directions, while Escape only leaves it.
            this.KeyDown += (s, ke) =>
            {
                if (ke.KeyCode == Keys.F11)
                {
                    ke.Handled = true;
                    ToggleFullScreen();
                }
                else if (ke.KeyCode == Keys.Escape && isFullScreen)
                {
                    ke.Handled = true;
                    ToggleFullScreen();
                }
            };

            // Safely load app icon
            string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico");
            // A missing or unreadable icon leaves the default form icon in place.
            if (File.Exists(iconPath))
            {
                try
                {
                    this.Icon = new Icon(iconPath);
                }
                catch { }
            }

            // Initialize the webview
            webView = new WebView2();
            webView.Dock = DockStyle.Fill;
            // Docked to fill, so the page always covers the whole client area, including in full
            // screen.
            this.Controls.Add(webView);

            // Engine start-up waits for Load, when the form's handle exists.
            this.Load += MainForm_Load;
        }

        /// <summary>
        /// May be called from any thread. Off the UI thread it re-posts itself without waiting. A
        /// minimized window is restored first, because SetForegroundWindow alone does not restore
        /// it.
        /// </summary>
        public void BringToFrontAndFocus()
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke((Action)(() => BringToFrontAndFocus()));
            }
            else
            {
                if (this.WindowState == FormWindowState.Minimized)
                {
                    ShowWindow(this.Handle, SW_RESTORE);
                }
                SetForegroundWindow(this.Handle);
                this.Activate();
            }
        }

        /// <summary>
        /// Re-posts itself to the UI thread, raises the window, then either queues the path or
        /// sends it at once, depending on whether the page has said it is ready.
        /// </summary>
        public void OpenFileFromIPC(string filePath)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke((Action)(() => OpenFileFromIPC(filePath)));
                return;
            }

            BringToFrontAndFocus();

            // The window is raised even when the path is empty or missing, because the focus call
            // comes before this check.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return;

            // The ready handler sets the flag and flushes the queue under the same lock. So a path
            // is either queued before that flush or sent directly, and never dropped between the
            // two.
            lock (pendingLock)
            {
                if (!isEngineReady)
                {
                    pendingFiles.Add(filePath);
                }
                else
                {
                    SendFileToUI(filePath);
                }
            }
        }

        /// <summary>
        /// Order matters here. The environment is created first, then settings and event handlers
        /// are attached, and navigation comes last. That way the page's ready message cannot arrive
        /// before WebMessageReceived is subscribed. Any failure that escapes the inner steps ends
        /// in the error box at the bottom.
        /// </summary>
        private async void MainForm_Load(object sender, EventArgs e)
        {
            try
            {
                // Use a writable user data folder in LocalAppData
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string userDataFolder = Path.Combine(localAppData, "DiziPDFReader", "UserData");
                try
                {
                    // If this fails, CreateAsync below is likely to fail as well, and the
                    // per-process fallback folder is used instead.
                    Directory.CreateDirectory(userDataFolder);
                }
                catch { }

                // Try to initialize WebView2 environment with this custom user data folder
                CoreWebView2Environment env = null;
                bool initSuccess = false;
                try
                {
                    // A null browser folder makes WebView2 use the installed runtime. The folder
                    // holds the browser profile.
                    env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, new CoreWebView2EnvironmentOptions());
                    await webView.EnsureCoreWebView2Async(env);
                    initSuccess = true;
                }
                catch
                {
                    // Fallback: try creating with a unique folder
                    initSuccess = false;
                }

                // The fallback folder name carries the process id, so each process gets its own
                // profile. If this attempt also throws, the outer catch reports it.
                if (!initSuccess)
                {
                    // Unique fallback folder
                    string fallbackFolder = Path.Combine(localAppData, "DiziPDFReader", "UserData_" + Process.GetCurrentProcess().Id);
                    Directory.CreateDirectory(fallbackFolder);
                    env = await CoreWebView2Environment.CreateAsync(null, fallbackFolder, new CoreWebView2EnvironmentOptions());
                    await webView.EnsureCoreWebView2Async(env);
                }

                // Configure settings
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                // Developer tools are turned off, while the default context menu and zoom control
                // stay on.
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                webView.CoreWebView2.Settings.IsZoomControlEnabled = true;

                // Intercept navigation so no external links open
                webView.CoreWebView2.NavigationStarting += (s, ne) =>
                {
                    // Navigation inside the virtual host is allowed. Everything else is cancelled,
                    // and only http and https addresses are then handed to the system browser, so
                    // other schemes are dropped. A null Uri is not cancelled.
                    if (ne.Uri != null && !ne.Uri.StartsWith("https://dizi.local/", StringComparison.OrdinalIgnoreCase))
                    {
                        ne.Cancel = true;
                        // Open external links in browser safely
                        if (ne.Uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || ne.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        {
                            SafeOpenExternalUrl(ne.Uri);
                        }
                    }
                };

                // Prevent any native popups or opening windows
                webView.CoreWebView2.NewWindowRequested += (s, nwe) =>
                {
                    // Marking the request handled stops the browser from ever opening its own
                    // window, whatever the address.
                    nwe.Handled = true;
                    if (nwe.Uri != null && (nwe.Uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || nwe.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                    {
                        SafeOpenExternalUrl(nwe.Uri);
                    }
                };

                // Sync fullscreen with native browser fullscreen elements
                webView.CoreWebView2.ContainsFullScreenElementChanged += (s, args) =>
                {
                    // The toggle runs only when the page's full-screen element state differs from
                    // isFullScreen. So when the form itself toggles to match, this does not toggle
                    // it back.
                    this.BeginInvoke((Action)(() =>
                    {
                        bool containsFullScreenElement = webView.CoreWebView2.ContainsFullScreenElement;
                        if (containsFullScreenElement != isFullScreen)
                        {
                            ToggleFullScreen();
                        }
                    }));
                };

                // Register C# messages handler
                webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;

                // Map virtual host dizi.local to local UI folder
                string uiDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui");
                // Without the ui folder nothing is navigated, no ready message ever comes, and IPC
                // paths stay queued.
                if (Directory.Exists(uiDir))
                {
                    // Serves files from uiDir under the virtual host name, with resource access
                    // allowed.
                    webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                        "dizi.local",
                        uiDir,
                        CoreWebView2HostResourceAccessKind.Allow
                    );
                    // The page loaded here must post a ready message before any launch or queued
                    // file is sent to it.
                    webView.CoreWebView2.Navigate("https://dizi.local/index.html");
                }
                else
                {
                    MessageBox.Show("UI engine files not found at:\n" + uiDir, "Dizi PDF Reader Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to initialize PDF engine:\n" + ex.Message, "Dizi PDF Reader Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Dispatches on substring matches in the raw JSON text instead of parsing it, so key order
        /// and whitespace must match exactly. Branches are tested in order and the first match
        /// wins. Exceptions raised during dispatch are swallowed.
        /// </summary>
        private void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                string json = e.WebMessageAsJson;

                // Ready check
                if (json.Contains("\"action\":\"ready\"") || json.Contains("\"ready\""))
                {
                    // Nothing limits this to one ready message. Each one sends the launch file
                    // again, while the queue is already empty after the first.
                    lock (pendingLock)
                    {
                        isEngineReady = true;
                        // 1. If file was specified as launch argument, open it first
                        if (startArgs != null && startArgs.Length > 0)
                        {
                            foreach (string arg in startArgs)
                            {
                                // Only the first argument that exists and ends in .pdf, in any
                                // case, is opened. For example, with the arguments notes.txt,
                                // a.PDF and b.pdf, only a.PDF is sent.
                                if (!string.IsNullOrEmpty(arg) && File.Exists(arg) && arg.ToLower().EndsWith(".pdf"))
                                {
                                    SendFileToUI(arg);
                                    break;
                                }
                            }
                        }

                        // 2. Flush all pending files received from IPC while UI was loading
                        foreach (string file in pendingFiles)
                        {
                            // Queued paths are sent after the launch file, in arrival order. No
                            // extension check is made here.
                            SendFileToUI(file);
                        }
                        pendingFiles.Clear();
                    }
                }
                else if (json.Contains("\"action\":\"openDialog\""))
                {
                    // Each selected file becomes its own openFile message. SendFileToUI reports
                    // errors per file, so one bad file does not stop the rest.
                    this.BeginInvoke((Action)(() =>
                    {
                        using (OpenFileDialog ofd = new OpenFileDialog())
                        {
                            ofd.Title = "Select PDF Document - Dizi PDF Reader";
                            ofd.Filter = "PDF Files (*.pdf)|*.pdf|All Files (*.*)|*.*";
                            ofd.Multiselect = true;
                            if (ofd.ShowDialog(this) == DialogResult.OK)
                            {
                                foreach (string file in ofd.FileNames)
                                {
                                    SendFileToUI(file);
                                }
                            }
                        }
                    }));
                }
                else if (json.Contains("\"action\":\"print\""))
                {
                    this.BeginInvoke((Action)(() =>
                    {
                        // Show native print dialog
                        try
                        {
                            // Opens the browser's print dialog. If that throws, the page's own
                            // print is triggered through script instead, and the result is not
                            // awaited.
                            webView.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
                        }
                        catch
                        {
                            webView.CoreWebView2.ExecuteScriptAsync("window.print();");
                        }
                    }));
                }
                else if (json.Contains("\"action\":\"saveAs\""))
                {
                    this.BeginInvoke((Action)(() =>
                    {
                        try
                        {
                            // Extract fileName and base64Data from message
                            string fileName = ExtractJsonString(json, "fileName");
                            // ExtractJsonString returns "" when the key is missing, so a message
                            // without fileName still offers a usable name.
                            if (string.IsNullOrEmpty(fileName)) fileName = "Document.pdf";
                            
                            string currentFilePath = ExtractJsonString(json, "filePath");
                            string base64Data = ExtractJsonString(json, "base64Data");
                            string password = ExtractJsonString(json, "password");
                            // The flag may arrive either as a JSON boolean or as the string
                            // "true". Anything else counts as false.
                            bool shouldRemovePassword = json.Contains("\"removePassword\":true") || json.Contains("\"removePassword\":\"true\"");

                            using (SaveFileDialog sfd = new SaveFileDialog())
                            {
                                sfd.Title = "Save As PDF - Dizi PDF Reader";
                                sfd.Filter = "PDF Document (*.pdf)|*.pdf|All Files (*.*)|*.*";
                                sfd.FileName = fileName;
                                sfd.DefaultExt = "pdf";
                                sfd.AddExtension = true;

                                // Set initial directory to current document folder if valid
                                if (!string.IsNullOrEmpty(currentFilePath) && File.Exists(currentFilePath))
                                {
                                    try
                                    {
                                        // Only applied when the document's file still exists. A
                                        // bad path leaves the dialog's own default folder.
                                        sfd.InitialDirectory = Path.GetDirectoryName(currentFilePath);
                                    }
                                    catch { }
                                }

                                if (sfd.ShowDialog(this) == DialogResult.OK)
                                {
                                    // Normalized so that the same-file comparison below compares
                                    // full paths.
                                    string destPath = Path.GetFullPath(sfd.FileName);
                                    bool saveSuccess = false;

                                    // The unlocking route is tried only when the page asks for it
                                    // and also supplies a non-empty password.
                                    if (shouldRemovePassword && !string.IsNullOrEmpty(password))
                                    {
                                        // Resolve source path for unlocking
                                        string srcUnlock = currentFilePath;
                                        string tempSrc = null;
                                        // The file on disk is preferred. When there is none, for
                                        // example for a document the page holds only as bytes, the
                                        // page's Base64 data is written to a temporary file and
                                        // unlocked from there.
                                        if (string.IsNullOrEmpty(srcUnlock) || !File.Exists(srcUnlock))
                                        {
                                            if (!string.IsNullOrEmpty(base64Data))
                                            {
                                                tempSrc = Path.Combine(Path.GetTempPath(), "dizi_enc_" + Guid.NewGuid().ToString("N") + ".pdf");
                                                File.WriteAllBytes(tempSrc, Convert.FromBase64String(base64Data));
                                                srcUnlock = tempSrc;
                                            }
                                        }

                                        if (!string.IsNullOrEmpty(srcUnlock) && File.Exists(srcUnlock))
                                        {
                                            // A false result, for example from a wrong password,
                                            // falls through to the plain save below, which writes
                                            // the document as it was.
                                            saveSuccess = RemovePdfPasswordWithPdfium(srcUnlock, destPath, password);
                                        }

                                        // The temporary encrypted copy is removed whatever the
                                        // unlock result was.
                                        if (!string.IsNullOrEmpty(tempSrc) && File.Exists(tempSrc))
                                        {
                                            try { File.Delete(tempSrc); } catch { }
                                        }
                                    }

                                    if (!saveSuccess)
                                    {
                                        // Copy original file directly if source path exists
                                        if (File.Exists(currentFilePath) && !string.Equals(currentFilePath, destPath, StringComparison.OrdinalIgnoreCase))
                                        {
                                            File.Copy(currentFilePath, destPath, true);
                                            saveSuccess = true;
                                        }
                                        else if (!string.IsNullOrEmpty(base64Data))
                                        {
                                            // Write pristine decoded bytes from Base64
                                            File.WriteAllBytes(destPath, Convert.FromBase64String(base64Data));
                                            saveSuccess = true;
                                        }
                                    }

                                    if (saveSuccess)
                                    {
                                        // Notify UI
                                        string savedName = Path.GetFileName(destPath);
                                        // The doubled braces produce literal braces in the format
                                        // string. The name and path are escaped, so backslashes in
                                        // Windows paths stay valid JSON.
                                        string resJson = string.Format("{{\"action\":\"saveComplete\",\"fileName\":\"{0}\",\"filePath\":\"{1}\"}}",
                                            EscapeJsonString(savedName), EscapeJsonString(destPath));
                                        try
                                        {
                                            webView.CoreWebView2.PostWebMessageAsJson(resJson);
                                        }
                                        catch
                                        {
                                            // If the JSON post throws, the same text is sent as a
                                            // plain string message instead.
                                            webView.CoreWebView2.PostWebMessageAsString(resJson);
                                        }
                                    }
                                    else
                                    {
                                        // Reached when neither the unlock, the file copy nor the
                                        // Base64 data wrote anything.
                                        MessageBox.Show(
                                            "Could not save the PDF document. Please ensure the file is accessible and try again.", 
                                            "Save Failed", 
                                            MessageBoxButtons.OK, 
                                            MessageBoxIcon.Warning);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Error saving PDF file:\n" + ex.Message, "Save As Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }));
                }
                else if (json.Contains("\"action\":\"toggleFullScreen\""))
                {
                    this.BeginInvoke((Action)(() =>
                    {
                        // Runs on the UI thread, as the form property changes inside
                        // ToggleFullScreen need.
                        ToggleFullScreen();
                    }));
                }
                else if (json.Contains("\"action\":\"openManual\""))
                {
                    this.BeginInvoke((Action)(() =>
                    {
                        try
                        {
                            // Locate User Manual.html relative to application executable
                            string manualPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "User Manual.html");
                            if (!File.Exists(manualPath))
                            {
                                manualPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui", "User Manual.html");
                            }
                            if (!File.Exists(manualPath))
                            {
                                manualPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "User Manual.html");
                            }

                            if (File.Exists(manualPath))
                            {
                                Process.Start(new ProcessStartInfo { FileName = manualPath, UseShellExecute = true });
                            }
                        }
                        catch { }
                    }));
                }
                else if (json.Contains("\"action\":\"openUrl\""))
                {
                    this.BeginInvoke((Action)(() => {
                        try
                        {
                            // Schemes other than http and https are filtered out inside
                            // SafeOpenExternalUrl, so the page cannot launch anything else through
                            // this action.
                            string url = ExtractJsonString(json, "url");
                            if (!string.IsNullOrEmpty(url))
                            {
                                SafeOpenExternalUrl(url);
                            }
                        }
                        catch { }
                    }));
                }
            }
            catch { }
        }

        /// <summary>
        /// Switches between a borderless window that covers one screen and the saved window state,
        /// then reports the new state to the page. An exception anywhere is swallowed after the
        /// state may already have changed. For example, pressing F11 before the browser is ready
        /// still toggles the window, but the notification is lost.
        /// </summary>
        public void ToggleFullScreen()
        {
            try
            {
                if (!isFullScreen)
                {
                    // Save current state
                    previousWindowState = this.WindowState;
                    previousBorderStyle = this.FormBorderStyle;
                    previousBounds = this.Bounds;

                    // Forced to Normal first, so that the screen-sized Bounds below set the
                    // visible size of the window instead of a maximized layout.
                    this.WindowState = FormWindowState.Normal;
                    this.FormBorderStyle = FormBorderStyle.None;

                    // Expand to cover the entire screen
                    Screen currentScreen = Screen.FromControl(this);
                    // Screen.FromControl picks the monitor that holds most of the form, so only
                    // that monitor is covered.
                    this.Bounds = currentScreen.Bounds;
                    this.TopMost = false; // keep standard behavior

                    isFullScreen = true;
                }
                else
                {
                    // Restore state
                    this.FormBorderStyle = previousBorderStyle;
                    // The border is restored before the state, so a maximized window is laid out
                    // with its frame.
                    this.WindowState = previousWindowState;

                    // Saved bounds are reapplied only for a Normal window, because a maximized or
                    // minimized state sets the size by itself.
                    if (previousWindowState == FormWindowState.Normal && !previousBounds.IsEmpty)
                    {
                        this.Bounds = previousBounds;
                    }

                    isFullScreen = false;
                }

                // Notify UI
                string resJson = string.Format("{{\"action\":\"fullScreenChanged\",\"isFullScreen\":{0}}}", isFullScreen ? "true" : "false");
                try
                {
                    webView.CoreWebView2.PostWebMessageAsJson(resJson);
                }
                catch
                {
                    webView.CoreWebView2.PostWebMessageAsString(resJson);
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads the whole file, Base64-encodes it and posts one openFile message with the name,
        /// full path and data. Missing files are ignored silently, and other errors are shown in a
        /// warning box.
        /// </summary>
        public void SendFileToUI(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return;

            try
            {
                string fullPath = Path.GetFullPath(filePath);
                FileInfo info = new FileInfo(fullPath);
                // The limit is 524,288,000 bytes. This keeps the int capacity cast below
                // int.MaxValue. It also caps the Base64 text at 699,050,668 characters, since
                // every 3 bytes become 4 characters, rounded up.
                if (info.Length > 500L * 1024 * 1024)
                {
                    MessageBox.Show("The document exceeds the 500MB safety threshold.", "File Too Large", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                byte[] fileBytes;
                // FileShare.ReadWrite allows reading a file that another process still has open
                // for writing.
                using (FileStream fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The capacity is preset to the file length, so the stream does not grow while
                    // copying. ToArray then returns an exact-size copy.
                    using (MemoryStream ms = new MemoryStream((int)fs.Length))
                    {
                        fs.CopyTo(ms);
                        fileBytes = ms.ToArray();
                    }
                }

                // Inserted unescaped, because the Base64 alphabet contains no quotes or
                // backslashes.
                string base64Data = Convert.ToBase64String(fileBytes);
                string fileName = Path.GetFileName(fullPath);
                string resJson = string.Format("{{\"action\":\"openFile\",\"fileName\":\"{0}\",\"filePath\":\"{1}\",\"base64Data\":\"{2}\"}}",
                    EscapeJsonString(fileName), EscapeJsonString(fullPath), base64Data);
                try
                {
                    webView.CoreWebView2.PostWebMessageAsJson(resJson);
                }
                catch
                {
                    webView.CoreWebView2.PostWebMessageAsString(resJson);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error opening PDF file:\n" + ex.Message, "Document Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Launches only absolute http or https addresses, passing the normalized AbsoluteUri to
        /// the shell. Anything else, as well as any launch error, is dropped without a message.
        /// </summary>
        private static void SafeOpenExternalUrl(string url)
        {
            try
            {
                if (string.IsNullOrEmpty(url)) return;
                
                // Validate URL scheme to ensure only safe external links are launched
                Uri uri;
                if (Uri.TryCreate(url, UriKind.Absolute, out uri))
                {
                    if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                    {
                        Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
                    }
                }
            }
            catch { }
        }

        // ---- JSON utilities ----
        private static string EscapeJsonString(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Backslashes are doubled first, so the backslashes added by the later replacements
            // are not doubled again. For example, C:\a "b" becomes C:\\a \"b\". Other control
            // characters pass through unchanged.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        }

        /// <summary>
        /// Finds the first occurrence of "key":" with no space allowed after the colon, even inside
        /// another value or a nested object. It then reads up to the next unescaped quote. It
        /// returns "" when the key is missing or its value is not a string, and the rest of the
        /// text when no closing quote follows.
        /// </summary>
        private static string ExtractJsonString(string json, string key)
        {
            try
            {
                // For the key url this searches for "url":" and starts reading right after that
                // opening quote.
                string search = "\"" + key + "\":\"";
                int idx = json.IndexOf(search);
                if (idx < 0) return "";

                int start = idx + search.Length;
                StringBuilder sb = new StringBuilder();
                int i = start;
                while (i < json.Length)
                {
                    char c = json[i];
                    if (c == '\\' && i + 1 < json.Length)
                    {
                        char next = json[i + 1];
                        if (next == '"') { sb.Append('"'); i++; }
                        else if (next == '\\') { sb.Append('\\'); i++; }
                        else if (next == 'n') { sb.Append('\n'); i++; }
                        else if (next == 'r') { sb.Append('\r'); i++; }
                        else if (next == 't') { sb.Append('\t'); i++; }
                        else { sb.Append(next); i++; }
                    }
                    else if (c == '"')
                    {
                        // An unescaped quote ends the value. Escaped quotes were already consumed
                        // above.
                        break;
                    }
                    else
                    {
                        sb.Append(c);
                    }
                    i++;
                }
                return sb.ToString();
            }
            catch { }
            // Reached only when the search throws, for example on a null json argument.
            return "";
        }
    }
}
