/*
 * Stand-in for the WebView2 browser control, whose browser runtime exists only on Windows. It has
 * the types and members the program uses and nothing more. No browser runs: the page's side is
 * this process's standard input and output. Once a page has loaded, each line of standard input
 * goes to CoreWebView2.Play, which raises what the page did on the UI thread; everything handed to
 * the page is written to standard output, a line each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2PrintDialogKind { Browser, System }

    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2
    {
        private static int readingInput;
        private readonly Control host;
        private readonly Dictionary<string, string> hostFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal CoreWebView2(Control host)
        {
            this.host = host;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }
        public bool ContainsFullScreenElement { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            hostFolders[hostName] = folderPath;
        }

        /// <summary>
        /// Raises NavigationStarting and, unless a handler cancels, loads the page: a mapped host
        /// is resolved in its folder. The first page loaded starts reading standard input.
        /// </summary>
        public void Navigate(string uri)
        {
            CoreWebView2NavigationStartingEventArgs args = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, args);
            if (args.Cancel) return;

            Uri target = new Uri(uri);
            string folder;
            if (hostFolders.TryGetValue(target.Host, out folder))
            {
                string path = Path.Combine(folder, Uri.UnescapeDataString(target.AbsolutePath).TrimStart('/'));
                if (!File.Exists(path))
                {
                    Console.WriteLine("navigated " + uri + " (missing file: " + path + ")");
                    return;
                }
            }
            Console.WriteLine("navigated " + uri);
            if (Interlocked.Exchange(ref readingInput, 1) == 0)
            {
                Thread reader = new Thread(() =>
                {
                    string line;
                    while ((line = Console.In.ReadLine()) != null && !host.IsDisposed)
                    {
                        Play(line);
                    }
                });
                reader.IsBackground = true;
                reader.Start();
            }
        }

        /// <summary>
        /// Does what the page does, given as one line of the page's side: a web message (a line
        /// beginning with { or "), navigate URL, newwindow URL, fullscreen on or fullscreen off.
        /// </summary>
        public void Play(string line)
        {
            if (host.InvokeRequired)
            {
                host.Invoke((Action)(() => Play(line)));
                return;
            }
            if (line.StartsWith("{") || line.StartsWith("\""))
            {
                if (WebMessageReceived != null)
                    WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = line });
            }
            else if (line.StartsWith("navigate "))
            {
                Navigate(line.Substring("navigate ".Length));
            }
            else if (line.StartsWith("newwindow "))
            {
                if (NewWindowRequested != null)
                    NewWindowRequested(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = line.Substring("newwindow ".Length) });
            }
            else if (line == "fullscreen on" || line == "fullscreen off")
            {
                ContainsFullScreenElement = line == "fullscreen on";
                if (ContainsFullScreenElementChanged != null) ContainsFullScreenElementChanged(this, null);
            }
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.WriteLine(webMessageAsJson);
        }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            Console.WriteLine(webMessageAsString);
        }

        public void ShowPrintUI(CoreWebView2PrintDialogKind kind)
        {
            Console.WriteLine("print " + kind);
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Console.WriteLine("script " + javaScript);
            return Task.FromResult("null");
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}
