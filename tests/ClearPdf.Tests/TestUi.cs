using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClearPdf.Windows.Tests
{
    /// <summary>
    /// Runs each window test on one long-lived UI thread with a ClearPdfForm built as Program.Main
    /// builds it, and answers the modal windows the form opens.
    /// </summary>
    static class TestUi
    {
        /// <summary>
        /// Work for the UI thread, run one item at a time in the order added.
        /// </summary>
        static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

        static TestUi()
        {
            Thread thread = new Thread(delegate()
            {
                // TestPdfs sets the same fallback resolver, whichever of the two static
                // constructors runs first.
                PdfSharp.Fonts.GlobalFontSettings.FallbackFontResolver = new PdfSharp.Snippets.Font.FailsafeFontResolver();
                // Both calls must come before the first window is created;
                // SetCompatibleTextRenderingDefault throws after that.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                foreach (Action action in Work.GetConsumingEnumerable())
                    action();
            });
            // A background thread, so this endless loop does not keep the test process alive.
            thread.IsBackground = true;
            // WinForms windows and their file dialogs need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        internal static void Run(Action<ClearPdfForm> body, params string[] args)
        {
            Exception error = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            Work.Add(delegate
            {
                ClearPdfForm form = null;
                try
                {
                    form = new ClearPdfForm(args);
                    form.StartPosition = FormStartPosition.Manual;
                    form.WindowState = FormWindowState.Normal;
                    // Fixed bounds give the same layout on every run.
                    form.Bounds = new Rectangle(0, 0, 1280, 820);
                    form.Show();
                    // Pumping messages for 400 ms lets the form finish loading before the body
                    // runs.
                    Pump(400);
                    body(form);
                }
                catch (Exception exception)
                {
                    // The error is kept here and rethrown on the test thread, where
                    // ExceptionDispatchInfo keeps its original stack trace.
                    error = exception;
                }
                finally
                {
                    // Answer timers are disposed so they cannot answer windows of the next test.
                    Answering.ForEach(t => t.Dispose());
                    Answering.Clear();
                    if (form != null && !form.IsDisposed)
                        form.Dispose();
                    done.Set();
                }
            });
            done.Wait();
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        internal static void Pump(int milliseconds)
        {
            // Messages are handled at least once, even for 0 ms.
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            do
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            while (DateTime.Now < end);
        }

        internal static void Menu(Form form, string top, string item)
        {
            // "&" marks a mnemonic, so it is stripped before texts are compared. First throws if
            // no item matches.
            ToolStripMenuItem menu = (ToolStripMenuItem)form.MainMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text.Replace("&", "") == top);
            menu.DropDownItems.Cast<ToolStripItem>().First(i => i.Text.Replace("&", "") == item).PerformClick();
            Pump(100);
        }

        internal static void Click(Button button)
        {
            button.PerformClick();
            Pump(100);
        }

        /// <summary>Sends a key through the control's KeyDown handling.</summary>
        internal static void Key(Control control, Keys keys)
        {
            Protected(control, "OnKeyDown", new KeyEventArgs(keys));
            Pump(100);
        }

        /// <summary>Sends a key down as the message loop does: the form's command keys first, then the control.</summary>
        internal static void KeyMessage(Control control, Keys key)
        {
            // 0x100 is WM_KEYDOWN. PreProcessMessage gives the form its command keys first, and
            // only an unhandled key reaches the control's WndProc.
            Message message = Message.Create(control.Handle, 0x100, (IntPtr)key, IntPtr.Zero);
            if (!control.PreProcessMessage(ref message))
                typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { message });
            Pump(100);
        }

        internal static void Protected(Control control, string method, EventArgs args)
        {
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { args });
        }

        internal static string Status(Form form)
        {
            // The status text is the first item of the first StatusStrip.
            return form.Controls.OfType<StatusStrip>().First().Items[0].Text;
        }

        internal static string PageLabel(ClearPdfForm form)
        {
            // The page label, as in "1 / 3", is the label beside the open button whose text holds
            // " / ".
            return form.openButton.Parent.Controls.OfType<Label>().First(l => l.Text.Contains(" / ")).Text;
        }

        static readonly System.Collections.Generic.List<Timer> Answering = new System.Collections.Generic.List<Timer>();

        /// <summary>The next modal windows that open are handed to the answers, one each, in order.</summary>
        internal static void Answer(Form main, params Action<Form>[] answers)
        {
            int next = 0;
            Form answered = null;
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                // The timer polls every 100 ms. Skipping the window answered last keeps it from
                // being answered twice while it closes.
                Form modal = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != main && f != answered && f.Visible);
                if (modal == null)
                    return;
                answered = modal;
                // The timer stops once the last answer is handed out. next is raised first, so
                // answers[next - 1] is the current one.
                if (++next == answers.Length)
                    timer.Stop();
                answers[next - 1](modal);
            };
            Answering.Add(timer);
            timer.Start();
        }

        /// <summary>The texts a message box holds: its message and caption.</summary>
        internal static string Texts(Form box)
        {
            // Joins every non-public string field of the window, one per line.
            return string.Join("\n", box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Select(f => f.GetValue(box)).OfType<string>());
        }

        internal static Action<Form> Reply(DialogResult result)
        {
            return form => form.DialogResult = result;
        }

        /// <summary>Presses the window's button with this text, as a user would to close it.</summary>
        internal static Action<Form> Press(string text)
        {
            return form => form.Controls.OfType<Button>().First(b => b.Text == text).PerformClick();
        }

        /// <summary>A file dialog is answered with a full path typed as the file name, then Open or Save.</summary>
        internal static Action<Form> Choose(string path)
        {
            return delegate(Form form)
            {
                // The editable combo box is taken as the file-name box.
                form.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                form.Controls.OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
            };
        }

        /// <summary>
        /// Puts a desktop opener of the test's own first on PATH; it writes down what it is handed
        /// in the returned file.
        /// </summary>
        internal static string RecordingOpener()
        {
            string folder = TestPdfs.Folder();
            string record = Path.Combine(folder, "opened.txt");
            string opener = Path.Combine(folder, "xdg-open");
            // The script appends each first argument it receives to the record file, one line per
            // call.
            File.WriteAllText(opener, "#!/bin/sh\necho \"$1\" >> '" + record + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x " + opener).WaitForExit();
            // The folder goes first on PATH so this xdg-open is found before any other. The change
            // lasts for the rest of the process.
            Environment.SetEnvironmentVariable("PATH", folder + ":" + Environment.GetEnvironmentVariable("PATH"));
            return record;
        }

        internal static string WaitForFile(string path)
        {
            // Waits up to 100 × 100 ms, about 10 seconds, and gives "" if the file never appears.
            for (int attempt = 0; attempt < 100 && !File.Exists(path); attempt++)
                Pump(100);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }

        internal static Action<Form> Type(string text)
        {
            return delegate(Form form)
            {
                form.Controls.OfType<TextBox>().First().Text = text;
                form.DialogResult = DialogResult.OK;
            };
        }
    }

    /// <summary>PDFs of the test's own, written with PDFsharp in a temporary folder.</summary>
    static class TestPdfs
    {
        static TestPdfs()
        {
            PdfSharp.Fonts.GlobalFontSettings.FallbackFontResolver = new PdfSharp.Snippets.Font.FailsafeFontResolver();
        }

        internal static string Folder()
        {
            // A unique folder for each call, left in place afterwards.
            string folder = Path.Combine(Path.GetTempPath(), "clearpdf-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// US Letter pages, each with its label as real text. A link given for a page covers it
        /// whole: a number goes to that 1-based page, any other text is a URI.
        /// </summary>
        internal static string Labeled(string path, string[] labels, string[] links = null)
        {
            using (PdfSharp.Pdf.PdfDocument document = new PdfSharp.Pdf.PdfDocument())
            {
                for (int index = 0; index < labels.Length; index++)
                {
                    PdfSharp.Pdf.PdfPage page = document.AddPage();
                    // 612 × 792 points is 8.5 × 11 inches.
                    page.Width = PdfSharp.Drawing.XUnit.FromPoint(612);
                    page.Height = PdfSharp.Drawing.XUnit.FromPoint(792);
                    using (PdfSharp.Drawing.XGraphics graphics = PdfSharp.Drawing.XGraphics.FromPdfPage(page))
                        graphics.DrawString(labels[index], new PdfSharp.Drawing.XFont("Segoe UI", 18), PdfSharp.Drawing.XBrushes.Black, new PdfSharp.Drawing.XPoint(72, 120));
                    string link = links == null ? null : links[index];
                    PdfSharp.Pdf.PdfRectangle area = new PdfSharp.Pdf.PdfRectangle(new PdfSharp.Drawing.XRect(0, 0, 612, 792));
                    int target;
                    if (link != null && int.TryParse(link, out target))
                        page.AddDocumentLink(area, target);
                    else if (link != null)
                        page.AddWebLink(area, link);
                }
                document.Save(path);
            }
            return path;
        }

        internal static string Labeled(params string[] labels)
        {
            return Labeled(Path.Combine(Folder(), "labeled.pdf"), labels);
        }

        /// <summary>The 0-based pages on which the text is found, in document order.</summary>
        internal static int[] PagesWith(PdfiumViewer.PdfDocument document, string text)
        {
            // The search ignores case and whole words. A page appears once for each match on it.
            return document.Search(text, false, false).Items.Select(m => m.Page).ToArray();
        }

        internal static int[] PagesWith(string path, string text)
        {
            using (PdfiumViewer.PdfDocument document = PdfiumViewer.PdfDocument.Load(path))
                return PagesWith(document, text);
        }
    }
}
