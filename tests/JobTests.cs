/*
 * Drives a shown MainForm through the WebView2 control's CoreWebView2: a test calls Play with what
 * the page would do, and reads what the form posts back from captured standard output. Page owns
 * one form, a scratch folder and the console redirect, and polls the form's message loop until an
 * expected post appears. JobTests cover launch arguments, hand-off from a later launch, dialogs,
 * saving, printing, full screen and navigation. JsonRuleTests reach the form's private JSON reader
 * by reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using DiziPDFReader;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiziPDFReader.Tests
{
    /// <summary>
    /// A shown MainForm whose WebView2 stand-in plays the page: the test says what the page does,
    /// and reads what the form posts to it from standard output.
    /// </summary>
    sealed class Page : IDisposable
    {
        /// <summary>
        /// Kept so Dispose can put back the real console after the form is gone.
        /// </summary>
        readonly TextWriter console = Console.Out;
        readonly StringWriter output = new StringWriter();
        public readonly MainForm Form;
        /// <summary>
        /// A fresh folder per Page, so files from one test never collide with another's.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "dizi_test_" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Console.Out is swapped before MainForm is built, so the form's first navigation line is
        /// already captured.
        /// </summary>
        public Page(params string[] args)
        {
            Directory.CreateDirectory(Dir);
            Console.SetOut(output);
            Form = new MainForm(args);
            Form.Show();
        }

        /// <summary>
        /// Assumes the WebView2 is the form's first control.
        /// </summary>
        public CoreWebView2 Core { get { return ((WebView2)Form.Controls[0]).CoreWebView2; } }

        public string[] Lines
        {
            // Drops empty lines and trailing carriage returns, so expected lines compare equal
            // whatever line ending the writer used.
            get { return output.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray(); }
        }

        /// <summary>
        /// Only lines starting with { are messages; navigated, print and script lines are skipped.
        /// Every such line must carry an action key or the lookup throws. MaxJsonLength is raised
        /// so large base64 payloads still deserialize.
        /// </summary>
        public List<Dictionary<string, object>> Posted(string action)
        {
            return Lines.Where(l => l.StartsWith("{"))
                .Select(l => new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(l))
                .Where(m => (string)m["action"] == action).ToList();
        }

        public string File(string name, byte[] bytes = null)
        {
            string path = Path.Combine(Dir, name);
            // The default content ends with the name's length, so differently named files differ:
            // "a.pdf" gets 5 as its fifth byte.
            System.IO.File.WriteAllBytes(path, bytes ?? new byte[] { 37, 80, 68, 70, (byte)name.Length });
            return path;
        }

        /// <summary>Runs the form's message loop until done holds, for ten seconds at most.</summary>
        public void Until(Func<bool> done)
        {
            // The form's work runs on this thread's message loop, so polling must pump it with
            // DoEvents rather than just sleep. The final assert turns a timeout into a failure
            // instead of a hang.
            Stopwatch clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < 10)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(done());
        }

        /// <summary>
        /// Types each entry into the file name box of the dialog that the form opens next, and
        /// accepts it: a folder moves the dialog there, and names are then taken from it.
        /// </summary>
        public void AnswerDialog(params string[] entries)
        {
            // The timer is a WinForms timer, so its ticks are dispatched by whatever message loop
            // is running, a modal dialog's included; it must be started before the call that opens
            // the dialog.
            int next = 0;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                // The dialog is taken to be the first open form other than the main one; ticks
                // before it appears do nothing.
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form);
                if (dialog == null) return;
                // next is advanced before use, so the tick that types the last entry also stops
                // the timer. With two entries, the first tick types entries[0] and the second
                // types entries[1] and disposes.
                if (++next == entries.Length) timer.Dispose();
                // The file name box is the combo box with DropDown style; accepting a folder keeps
                // the dialog open in that folder for the next tick.
                dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = entries[next - 1];
                ((Button)dialog.AcceptButton).PerformClick();
            };
            timer.Start();
        }

        public static object Call(Type type, string method, object target, params object[] args)
        {
            // Finds public-hidden members, static or instance; pass null as target for static
            // ones.
            return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(target, args);
        }

        public void Dispose()
        {
            Form.Dispose();
            Console.SetOut(console);
            Directory.Delete(Dir, true);
        }
    }

    public class JobTests
    {
        /// <summary>
        /// The page's ready message; the form holds files back until it arrives.
        /// </summary>
        const string Ready = "{\"action\":\"ready\"}";

        [Fact]
        public void LaunchWithPdfArgumentOpensItOnceThePageIsReady()
        {
            // The PDF lives outside the Page folder because it must exist before the Page is
            // built.
            string pdf = Path.Combine(Path.GetTempPath(), "dizi_launch_" + Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllBytes(pdf, new byte[] { 37, 80, 68, 70 });
            using (Page page = new Page("notes.txt", pdf))
            {
                // Nothing is posted before ready, and the text argument is never sent.
                Assert.Empty(page.Posted("openFile"));
                page.Core.Play(Ready);
                Dictionary<string, object> open = Assert.Single(page.Posted("openFile"));
                Assert.Equal(Path.GetFileName(pdf), open["fileName"]);
                Assert.Equal(pdf, open["filePath"]);
                // The expected value is the base64 of the four bytes written above.
                Assert.Equal("JVBERg==", open["base64Data"]);
            }
            File.Delete(pdf);
        }

        [Fact]
        public void LaterLaunchHandsItsPdfsToTheRunningWindow()
        {
            using (Page page = new Page())
            {
                int activations = 0;
                MainForm mainForm = page.Form;
                Type program = typeof(MainForm).Assembly.GetType("DiziPDFReader.Program");
                using (new IpcServer(
                    (filePath) => { mainForm.OpenFileFromIPC(filePath); },
                    () => { activations++; mainForm.BringToFrontAndFocus(); }))
                {
                    // c.PDF checks that the extension test ignores case.
                    string a = page.File("a.pdf"), b = page.File("b.pdf"), c = page.File("c.PDF");
                    List<string> pending = (List<string>)typeof(MainForm).GetField("pendingFiles", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mainForm);

                    // Called through reflection with the argument array wrapped, since the method
                    // takes a single string[]. It returns true here because the server above is
                    // listening.
                    Assert.True((bool)Page.Call(program, "TrySendToRunningInstance", null, new object[] { new[] { a } }));
                    // Arriving before ready, the path waits in pendingFiles and is posted only
                    // once ready is played.
                    page.Until(() => pending.Count == 1);
                    Assert.Empty(page.Posted("openFile"));
                    page.Core.Play(Ready);
                    Assert.Equal(a, page.Posted("openFile").Single()["filePath"]);

                    // The text file in the middle is skipped, so a, b and c are the only three
                    // posts, in order.
                    Page.Call(program, "TrySendToRunningInstance", null, new object[] { new[] { b, page.File("notes.txt"), c } });
                    page.Until(() => page.Posted("openFile").Count == 3);
                    Assert.Equal(new[] { a, b, c }, page.Posted("openFile").Select(m => m["filePath"]));

                    // A send with no PDF still reaches the activation callback but posts nothing.
                    Page.Call(program, "TrySendToRunningInstance", null, new object[] { new[] { "notes.txt" } });
                    page.Until(() => activations == 1);
                    Assert.Equal(3, page.Posted("openFile").Count);
                }
            }
        }

        [Fact]
        public void OpenDialogSendsEachPickedPdf()
        {
            using (Page page = new Page())
            {
                page.Core.Play(Ready);
                page.File("a.pdf");
                page.File("b.pdf");
                // The first entry moves the dialog to the scratch folder; the second picks both
                // files in one quoted list.
                page.AnswerDialog(page.Dir, "\"a.pdf\" \"b.pdf\"");
                page.Core.Play("{\"action\":\"openDialog\"}");
                page.Until(() => page.Posted("openFile").Count == 2);
                Assert.Equal(new[] { "a.pdf", "b.pdf" }, page.Posted("openFile").Select(m => m["fileName"]));
            }
        }

        string SaveAs(Page page, string dest, string filePath, string base64, string password = null)
        {
            // Counting earlier saveComplete posts lets the wait below require a new one.
            int before = page.Posted("saveComplete").Count;
            page.AnswerDialog(dest);
            // Doubled braces are literal braces in string.Format. A password adds password and
            // removePassword:true fields.
            page.Core.Play(string.Format("{{\"action\":\"saveAs\",\"fileName\":\"a.pdf\",\"filePath\":\"{0}\",\"base64Data\":\"{1}\"{2}}}",
                filePath, base64, password == null ? "" : ",\"password\":\"" + password + "\",\"removePassword\":true"));
            page.Until(() => page.Posted("saveComplete").Count > before);
            Dictionary<string, object> done = page.Posted("saveComplete").Last();
            Assert.Equal(Path.GetFileName(dest), done["fileName"]);
            Assert.Equal(dest, done["filePath"]);
            return dest;
        }

        static int Qpdf(string args)
        {
            // Runs qpdf from PATH without the shell and returns its exit code.
            using (Process qpdf = Process.Start(new ProcessStartInfo("qpdf", args) { UseShellExecute = false }))
            {
                qpdf.WaitForExit();
                return qpdf.ExitCode;
            }
        }

        [Fact]
        public void SaveAsCopiesWritesOrUnlocksTheDocument()
        {
            using (Page page = new Page())
            {
                page.Core.Play(Ready);
                byte[] bytes = { 37, 80, 68, 70, 45, 49 };
                string onDisk = page.File("a.pdf", bytes);
                // With a path on disk and empty base64, the file is copied byte for byte.
                Assert.Equal(bytes, File.ReadAllBytes(SaveAs(page, Path.Combine(page.Dir, "copy.pdf"), onDisk, "")));
                // With no path, the page's base64 is decoded and written.
                Assert.Equal(bytes, File.ReadAllBytes(SaveAs(page, Path.Combine(page.Dir, "fromPage.pdf"), "", Convert.ToBase64String(bytes))));

                string locked = Path.Combine(page.Dir, "locked.pdf");
                // Builds an empty PDF encrypted with the given user and owner passwords at a
                // 256-bit key length.
                Assert.Equal(0, Qpdf("--empty --encrypt secret secret 256 -- \"" + locked + "\""));
                string unlocked = SaveAs(page, Path.Combine(page.Dir, "unlocked.pdf"), locked, "", "secret");
                // qpdf's --is-encrypted exits with 2 for an unencrypted file, so the right
                // password yields an unlocked copy.
                Assert.Equal(2, Qpdf("--is-encrypted \"" + unlocked + "\""));
                string wrong = SaveAs(page, Path.Combine(page.Dir, "wrong.pdf"), locked, "", "guess");
                // With a wrong password the source is saved unchanged.
                Assert.Equal(File.ReadAllBytes(locked), File.ReadAllBytes(wrong));
            }
        }

        [Fact]
        public void PrintReachesTheBrowser()
        {
            using (Page page = new Page())
            {
                page.Core.Play("{\"action\":\"print\"}");
                // The print message needs no ready and reaches ShowPrintUI with the browser
                // dialog.
                page.Until(() => page.Lines.Contains("print Browser"));
            }
        }

        [Fact]
        public void FullScreenTogglesAndRestoresTheWindow()
        {
            using (Page page = new Page())
            {
                MainForm form = page.Form;
                // Both rectangles are captured before any change, as the targets for full and
                // restored.
                System.Drawing.Rectangle window = form.Bounds, screen = Screen.FromControl(form).Bounds;
                // OnKeyDown is protected on Control, so it is invoked reflectively to simulate a
                // key.
                Action<Keys> press = key => Page.Call(typeof(Control), "OnKeyDown", form, new KeyEventArgs(key));
                Action<bool> expect = full =>
                {
                    page.Until(() => form.Bounds == (full ? screen : window));
                    Assert.Equal(full ? FormBorderStyle.None : FormBorderStyle.Sizable, form.FormBorderStyle);
                    Assert.Equal(full, page.Posted("fullScreenChanged").Last()["isFullScreen"]);
                };

                page.Core.Play("{\"action\":\"toggleFullScreen\"}");
                expect(true);
                press(Keys.F11);
                expect(false);
                press(Keys.Escape);
                // Escape outside full screen posts no extra change: still exactly one false.
                Assert.Single(page.Posted("fullScreenChanged"), m => (bool)m["isFullScreen"] == false);
                press(Keys.F11);
                expect(true);
                press(Keys.Escape);
                expect(false);
                // Lines without braces are the page's own full screen element changes, which drive
                // the window too.
                page.Core.Play("fullscreen on");
                expect(true);
                page.Core.Play("fullscreen off");
                expect(false);
            }
        }

        [Fact]
        public void NavigationStaysInsideTheUiFolder()
        {
            using (Page page = new Page())
            {
                bool handled = false;
                // Added after the form's handler, so it reads the Handled value the form set.
                page.Core.NewWindowRequested += (s, e) => handled = e.Handled;
                page.Core.Play("navigate https://example.com/");
                page.Core.Play("navigate https://dizi.local/User%20Manual.html");
                page.Core.Play("newwindow https://dizi.local/index.html");
                // The outside navigation is cancelled and the new window request loads nothing, so
                // only the startup page and the manual appear; a file missing from the UI folder
                // would show a missing file line instead.
                Assert.Equal(new[] { "navigated https://dizi.local/index.html", "navigated https://dizi.local/User%20Manual.html" }, page.Lines);
                Assert.True(handled);
            }
        }
    }

    public class JsonRuleTests
    {
        static string Extract(string json, string key)
        {
            // Calls the form's private static ExtractJsonString with the JSON text and key.
            return (string)Page.Call(typeof(MainForm), "ExtractJsonString", null, json, key);
        }

        [Fact]
        public void ExtractJsonStringUnescapesAndMissingKeysGiveEmpty()
        {
            // Each JSON escape shown is undone, and reading stops at the closing quote before the
            // next key.
            Assert.Equal("a\"b\\c\nd\re\tf/g", Extract("{\"url\":\"a\\\"b\\\\c\\nd\\re\\tf\\/g\",\"x\":\"y\"}", "url"));
            Assert.Equal("", Extract("{\"action\":\"saveAs\"}", "password"));
            // A non-string value counts as missing.
            Assert.Equal("", Extract("{\"removePassword\":true}", "removePassword"));
            // An unterminated string yields the rest of the text.
            Assert.Equal("open", Extract("{\"url\":\"open", "url"));
        }

        [Fact]
        public void PathWithBackslashesAndQuotesSurvivesIntoJson()
        {
            using (Page page = new Page())
            {
                // Backslashes, quotes and a tab in the name force SendFileToUI to escape them for
                // the message to parse back intact.
                string path = page.File("C:\\docs\\\"q\"\ta.pdf");
                page.Form.SendFileToUI(path);
                Dictionary<string, object> open = page.Posted("openFile").Single();
                Assert.Equal(path, open["filePath"]);
                // The form's own reader must recover the same path as the serializer.
                Assert.Equal(path, Extract(page.Lines.Last(), "filePath"));
            }
        }
    }
}
