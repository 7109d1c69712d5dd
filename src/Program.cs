/*
 * Starts the application. The first command-line argument either selects one of seven self tests,
 * which end the process with their integer result as exit code, or the program installs
 * fatal-error logging and runs the main form with all arguments. ClearPdfSelfTest drives the form
 * and its static PDF helpers end to end, then reads the results back through PDFium and PdfSharp
 * to check page counts, text search hits and rotation. Every test returns 0 on success and 1 for
 * an exception printed to standard error, and some return 2 or higher for one specific failed
 * check.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace ClearPdf.Windows
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Set before any branch because both the self tests and the form draw with PdfSharp
            // fonts. The fallback resolver supplies a font when the requested family cannot be
            // resolved.
            PdfSharp.Fonts.GlobalFontSettings.FallbackFontResolver = new PdfSharp.Snippets.Font.FailsafeFontResolver();
            // Only args[0] is compared, ignoring case. Null or empty args fall through to the
            // normal UI start. The self-test branches exit before the handlers below are attached,
            // so each test reports its own exceptions.
            if (args != null && args.Length > 0 && String.Equals(args[0], "--self-test-new-text", StringComparison.OrdinalIgnoreCase))
            {
                Environment.Exit(ClearPdfSelfTest.RunNewText(args));
                return;
            }

            if (args != null && args.Length > 0 && String.Equals(args[0], "--self-test-edit-overlay", StringComparison.OrdinalIgnoreCase))
            {
                // SetCompatibleTextRenderingDefault must run before the first window is created,
                // which is why it comes ahead of RunEditOverlay building its form.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Environment.Exit(ClearPdfSelfTest.RunEditOverlay(args));
                return;
            }

            if (args != null && args.Length > 0 && String.Equals(args[0], "--self-test-link-schemes", StringComparison.OrdinalIgnoreCase))
            {
                Environment.Exit(ClearPdfSelfTest.RunLinkSchemePolicy());
                return;
            }

            if (args != null && args.Length > 0 && String.Equals(args[0], "--self-test-accessibility", StringComparison.OrdinalIgnoreCase))
            {
                Environment.Exit(ClearPdfSelfTest.RunAccessibilityNames());
                return;
            }

            if (args != null && args.Length > 0 && String.Equals(args[0], "--self-test-page-operations", StringComparison.OrdinalIgnoreCase))
            {
                Environment.Exit(ClearPdfSelfTest.RunPageOperations(args));
                return;
            }

            if (args != null && args.Length > 0 && String.Equals(args[0], "--self-test-apryse-dependency", StringComparison.OrdinalIgnoreCase))
            {
                Environment.Exit(ClearPdfSelfTest.RunApryseDependency());
                return;
            }

            if (args != null && args.Length > 0 && String.Equals(args[0], "--self-test-apryse-license", StringComparison.OrdinalIgnoreCase))
            {
                Environment.Exit(ClearPdfSelfTest.RunApryseLicenseGate());
                return;
            }

            // With a handler attached, Windows Forms routes exceptions from the UI message loop
            // here instead of to its default error dialog. The handler only logs, so the window
            // keeps running.
            Application.ThreadException += (sender, eventArgs) =>
            {
                ClearPdfDiagnostics.Log("fatal", "Unhandled UI exception", eventArgs.Exception.ToString());
            };
            // Covers exceptions on other threads. ExceptionObject is typed object and need not be
            // an Exception, hence Convert.ToString.
            AppDomain.CurrentDomain.UnhandledException += (sender, eventArgs) =>
            {
                ClearPdfDiagnostics.Log("fatal", "Unhandled app exception", Convert.ToString(eventArgs.ExceptionObject));
            };

            // This catch only sees failures that escape form construction or Application.Run
            // itself. The user then gets a dialog naming the log file.
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new ClearPdfForm(args));
            }
            catch (Exception ex)
            {
                ClearPdfDiagnostics.Log("fatal", "Clear PDF failed to start", ex.ToString());
                MessageBox.Show("Clear PDF could not start. A local log was written to:" + Environment.NewLine + ClearPdfDiagnostics.LogPath, "Clear PDF", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    static class ClearPdfSelfTest
    {
        /// <summary>
        /// args[1] optionally gives the output path and args[2] the text. The test writes a blank
        /// PDF named self-test-new-blank.pdf beside the output, stamps the text onto it into the
        /// output file, and then checks that PDFium can find the text. It returns 2 when the search
        /// finds nothing.
        /// </summary>
        internal static int RunNewText(string[] args)
        {
            string outputPath = args.Length > 1
                ? Path.GetFullPath(args[1])
                : Path.Combine(ClearPdfDiagnostics.AppDataDir, "self-test-new-text.pdf");
            string text = args.Length > 2 ? args[2] : "Clear PDF self test text";

            try
            {
                // GetDirectoryName of the full path is the parent folder. That folder must exist
                // before the blank PDF is written into it.
                Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
                string blankPath = Path.Combine(Path.GetDirectoryName(outputPath), "self-test-new-blank.pdf");
                ClearPdfForm.CreateBlankPdfFile(blankPath);
                // Stamps in text mode with an empty image path, using the same font, size and
                // color that EditablePdfItem uses by default.
                ClearPdfForm.StampPdf(
                    blankPath,
                    outputPath,
                    0,
                    -1,
                    -1,
                    text,
                    PendingEditMode.Text,
                    "",
                    0,
                    "Segoe UI",
                    12,
                    Color.FromArgb(24, 31, 36));

                using (var document = PdfiumViewer.PdfDocument.Load(outputPath))
                {
                    // PdfiumViewer's Search takes matchCase and wholeWord. Both are false here, so
                    // any case-insensitive occurrence counts.
                    var result = document.Search(text, false, false);
                    if (result == null || result.Items.Count == 0)
                    {
                        Console.Error.WriteLine("Stamped text was not found by PDFium search.");
                        return 2;
                    }
                }

                Console.WriteLine(outputPath);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
                return 1;
            }
        }

        /// <summary>
        /// Plays a short editing session on a real form. It creates a blank PDF, adds a text item
        /// and moves it, adds a generated bitmap and moves it, bakes everything into a PDF and
        /// searches it for the text. Each failed check has its own exit code: 2 no text item, 3 not
        /// visible, 4 no move, 6 no image item, 7 image no move, 5 text missing after baking.
        /// </summary>
        internal static int RunEditOverlay(string[] args)
        {
            string outputPath = args.Length > 1
                ? Path.GetFullPath(args[1])
                : Path.Combine(ClearPdfDiagnostics.AppDataDir, "self-test-edit-overlay.pdf");
            string text = args.Length > 2 ? args[2] : "Clear PDF edit overlay test text";
            // Declared outside the try so the finally block can dispose the form on every return
            // path, including failed checks.
            ClearPdfForm form = null;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
                form = new ClearPdfForm(new string[] { });
                form.StartPosition = FormStartPosition.Manual;
                // Fixed bounds give the renderer a nonzero size, which the width, height and
                // visibility checks below depend on.
                form.Bounds = new Rectangle(0, 0, 1280, 820);
                form.WindowState = FormWindowState.Normal;
                form.Show();
                // No Application.Run loop is active here, so DoEvents is the only thing that
                // processes the window messages that Show and later calls queue.
                Application.DoEvents();

                form.CreateBlankPdf();
                // About one second of message pumping (10 × 100 ms) after CreateBlankPdf, so work
                // it queued on the UI thread can run before items are placed.
                for (int i = 0; i < 10; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(100);
                }

                form.AddEditableItem(PendingEditMode.Text, text, "");
                Application.DoEvents();
                if (form.editableItems.Count != 1 || form.editableItems[0].Control == null)
                {
                    Console.Error.WriteLine("Editable text object was not created.");
                    return 2;
                }

                Control editControl = form.editableItems[0].Control;
                // The item must be a child of the viewer's Renderer, have a positive size and be
                // visible. Any one failure returns 3.
                if (editControl.Parent != form.pdfViewer.Renderer || editControl.Width <= 0 || editControl.Height <= 0 || !editControl.Visible)
                {
                    Console.Error.WriteLine("Editable text object is not visible on the PDF renderer.");
                    return 3;
                }

                // start is a copy of the Point, so the check fails only if the control is back at
                // its old position after the move and the message pump.
                var start = editControl.Location;
                editControl.Location = new Point(start.X + 60, start.Y + 45);
                Application.DoEvents();
                if (editControl.Location == start)
                {
                    Console.Error.WriteLine("Editable text object did not move.");
                    return 4;
                }

                // 32 × 24 test bitmap: a blue fill with a centered white 16 × 12 block, since 8 +
                // 16 + 8 = 32 and 6 + 12 + 6 = 24.
                string imagePath = Path.Combine(Path.GetDirectoryName(outputPath), "self-test-edit-image.bmp");
                using (Bitmap image = new Bitmap(32, 24))
                using (Graphics graphics = Graphics.FromImage(image))
                {
                    graphics.Clear(Color.FromArgb(59, 113, 159));
                    using (SolidBrush whiteBrush = new SolidBrush(Color.White))
                        graphics.FillRectangle(whiteBrush, 8, 6, 16, 12);
                    image.Save(imagePath, System.Drawing.Imaging.ImageFormat.Bmp);
                }

                form.AddEditableItem(PendingEditMode.Image, "", imagePath);
                Application.DoEvents();
                if (form.editableItems.Count != 2 || form.editableItems[1].Control == null || !form.editableItems[1].Control.Visible)
                {
                    Console.Error.WriteLine("Editable image object was not created.");
                    return 6;
                }

                Control imageControl = form.editableItems[1].Control;
                Point imageStart = imageControl.Location;
                imageControl.Location = new Point(imageStart.X + 40, imageStart.Y + 35);
                Application.DoEvents();
                if (imageControl.Location == imageStart)
                {
                    Console.Error.WriteLine("Editable image object did not move.");
                    return 7;
                }

                // The baked PDF is copied over any existing output file. Only the text is checked
                // in it; the image is checked only by being created and moved.
                string saveSourcePath = form.BakeEditableItemsToTemporaryPdf();
                File.Copy(saveSourcePath, outputPath, true);

                using (var document = PdfiumViewer.PdfDocument.Load(outputPath))
                {
                    var result = document.Search(text, false, false);
                    if (result == null || result.Items.Count == 0)
                    {
                        Console.Error.WriteLine("Baked editable text was not found by PDFium search.");
                        return 5;
                    }
                }

                Console.WriteLine(outputPath);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
                return 1;
            }
            finally
            {
                if (form != null)
                    form.Dispose();
            }
        }

        /// <summary>
        /// Every value in the allowed list must parse as an absolute Uri and pass
        /// IsAllowedExternalLinkScheme, else the test returns 2. A value in the blocked list fails
        /// the test (returns 3) only if it both parses and passes the policy.
        /// </summary>
        internal static int RunLinkSchemePolicy()
        {
            try
            {
                string[] allowed = new string[] { "http://example.com", "https://example.com", "mailto:test@example.com" };
                string[] blocked = new string[] { "file:///C:/Windows/win.ini", "cmd://test", "ftp://example.com/file.pdf", "javascript:alert(1)", "ms-appinstaller:?source=https://example.com/a.msix" };

                foreach (string value in allowed)
                {
                    Uri uri;
                    if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || !ClearPdfForm.IsAllowedExternalLinkScheme(uri))
                    {
                        Console.Error.WriteLine("Expected allowed link scheme was blocked: " + value);
                        return 2;
                    }
                }

                foreach (string value in blocked)
                {
                    Uri uri;
                    // A blocked value that Uri.TryCreate cannot parse counts as correctly blocked.
                    if (Uri.TryCreate(value, UriKind.Absolute, out uri) && ClearPdfForm.IsAllowedExternalLinkScheme(uri))
                    {
                        Console.Error.WriteLine("Expected blocked link scheme was allowed: " + value);
                        return 3;
                    }
                }

                Console.WriteLine("External link scheme policy passed.");
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
                return 1;
            }
        }

        /// <summary>
        /// Builds the form without showing it. The test then checks that each control carries the
        /// expected AccessibleName, returning 2 for the first mismatch or null control.
        /// </summary>
        internal static int RunAccessibilityNames()
        {
            ClearPdfForm form = null;
            try
            {
                form = new ClearPdfForm(new string[] { });
                var expected = new Dictionary<string, Control>
                {
                    { "Open PDF", form.openButton },
                    { "New blank PDF", form.newButton },
                    { "Save PDF as", form.saveButton },
                    { "Set edit style", form.styleButton },
                    { "Add text", form.textButton },
                    { "Add signature stamp", form.signButton },
                    { "Add image", form.imageButton },
                    { "Add text field", form.textFieldButton },
                    { "Add check box", form.checkBoxButton },
                    { "Previous page", form.previousButton },
                    { "Next page", form.nextButton },
                    { "Page number", form.pageJumpBox },
                    { "Go to page", form.pageJumpButton },
                    { "Zoom out", form.zoomOutButton },
                    { "Zoom in", form.zoomInButton },
                    { "Fit width", form.fitWidthButton },
                    { "Fit page", form.fitPageButton },
                    { "Rotate right", form.rotateButton },
                    { "Print PDF", form.printButton },
                    { "Close PDF", form.closeButton },
                    { "Find text", form.searchBox },
                    { "Previous search result", form.searchPreviousButton },
                    { "Next search result", form.searchNextButton },
                    { "PDF document viewer", form.pdfViewer }
                };

                foreach (var item in expected)
                {
                    if (item.Value == null || item.Value.AccessibleName != item.Key)
                    {
                        Console.Error.WriteLine("Missing accessible name: " + item.Key);
                        return 2;
                    }
                }

                // searchButton is checked on its own because "Find text" is already the key for
                // searchBox, and a duplicate key in the dictionary initializer would throw.
                if (form.searchButton.AccessibleName != "Find text")
                {
                    Console.Error.WriteLine("Missing accessible name: Find text button");
                    return 3;
                }

                // Reports 24 dictionary entries plus the search button, 25 controls.
                Console.WriteLine("Accessibility names passed: " + (expected.Count + 1) + " controls found.");
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
                return 1;
            }
            finally
            {
                if (form != null)
                    form.Dispose();
            }
        }

        /// <summary>
        /// Builds a three-page and a two-page labeled PDF in root, then checks delete, insert,
        /// duplicate, range parsing, extract, rotate and merge by page count, text search or
        /// rotation. The assert helpers throw, so their failures return 1 with the message. Only
        /// the range-parse check returns 2.
        /// </summary>
        internal static int RunPageOperations(string[] args)
        {
            string root = args.Length > 1
                ? args[1]
                : Path.Combine(ClearPdfDiagnostics.AppDataDir, "self-test-page-operations");

            try
            {
                Directory.CreateDirectory(root);
                string sourcePath = Path.Combine(root, "page-ops-source.pdf");
                string secondPath = Path.Combine(root, "page-ops-second.pdf");
                CreateLabeledPdf(sourcePath, new string[] { "CLEARPDF_PAGE_ONE", "CLEARPDF_PAGE_TWO", "CLEARPDF_PAGE_THREE" });
                CreateLabeledPdf(secondPath, new string[] { "CLEARPDF_PAGE_FOUR", "CLEARPDF_PAGE_FIVE" });

                string deletedPath = Path.Combine(root, "page-ops-deleted.pdf");
                // The predicate receives zero-based indices. Rejecting index 1 keeps pages one and
                // three, so 2 pages are expected and page two's label must be gone.
                ClearPdfForm.CopyPages(sourcePath, deletedPath, new ClearPdfForm.PageSelection(pageIndex => pageIndex != 1), -1, false, -1);
                AssertPageCount(deletedPath, 2, "delete");
                AssertPdfSearch(deletedPath, "CLEARPDF_PAGE_ONE", true, "delete kept page one");
                AssertPdfSearch(deletedPath, "CLEARPDF_PAGE_TWO", false, "delete removed page two");

                string insertedPath = Path.Combine(root, "page-ops-inserted.pdf");
                // With no selection, these arguments must yield one page more than the source: 3
                // becomes 4.
                ClearPdfForm.CopyPages(sourcePath, insertedPath, null, 0, true, -1);
                AssertPageCount(insertedPath, 4, "insert blank");

                string duplicatedPath = Path.Combine(root, "page-ops-duplicated.pdf");
                // These arguments are likewise expected to turn the 3 source pages into 4.
                ClearPdfForm.CopyPages(sourcePath, duplicatedPath, null, 0, false, 0);
                AssertPageCount(duplicatedPath, 4, "duplicate");

                List<int> rangeIndices;
                // One-based "1,3" against 3 pages must parse to the zero-based indices [0, 2] in
                // that order.
                if (!ClearPdfForm.TryParsePageRange("1,3", 3, out rangeIndices) || rangeIndices.Count != 2 || rangeIndices[0] != 0 || rangeIndices[1] != 2)
                {
                    Console.Error.WriteLine("Page range parsing failed.");
                    return 2;
                }

                string extractedPath = Path.Combine(root, "page-ops-extracted.pdf");
                HashSet<int> selected = new HashSet<int>(rangeIndices);
                // Reuses the parsed indices through a HashSet lookup. Keeping indices 0 and 2
                // gives 2 pages without page two's label.
                ClearPdfForm.CopyPages(sourcePath, extractedPath, new ClearPdfForm.PageSelection(pageIndex => selected.Contains(pageIndex)), -1, false, -1);
                AssertPageCount(extractedPath, 2, "extract");
                AssertPdfSearch(extractedPath, "CLEARPDF_PAGE_TWO", false, "extract skipped page two");

                string rotatedPath = Path.Combine(root, "page-ops-rotated.pdf");
                // The seven-argument overload. Afterwards page 0 must carry a Rotate value of 90.
                ClearPdfForm.CopyPages(sourcePath, rotatedPath, null, -1, false, -1, 0);
                AssertPageRotation(rotatedPath, 0, 90, "rotate");

                string mergedPath = Path.Combine(root, "page-ops-merged.pdf");
                // Appends the second file to the source: 3 + 2 = 5 pages, and the last label must
                // be found.
                ClearPdfForm.MergePdfFiles(sourcePath, new string[] { secondPath }, mergedPath);
                AssertPageCount(mergedPath, 5, "merge");
                AssertPdfSearch(mergedPath, "CLEARPDF_PAGE_FIVE", true, "merge added second PDF");

                Console.WriteLine("Page operations passed.");
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
                return 1;
            }
        }

        /// <summary>
        /// DependencyStatus catches its own exceptions, so this prints a status and returns 0 even
        /// when the library is missing.
        /// </summary>
        internal static int RunApryseDependency()
        {
            try
            {
                Console.WriteLine(ClearPdfAdvancedPdf.DependencyStatus());
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
                return 1;
            }
        }

        /// <summary>
        /// Prints whether the license gate passed and returns 0 either way. The licensed state is
        /// reported on the console, not in the exit code.
        /// </summary>
        internal static int RunApryseLicenseGate()
        {
            try
            {
                bool licensed = ClearPdfAdvancedPdf.IsLicensed;
                Console.WriteLine((licensed ? "LICENSED: " : "UNLICENSED: ") + ClearPdfAdvancedPdf.Status);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
                return 1;
            }
        }

        /// <summary>
        /// 612 × 792 points is US Letter at 72 points per inch. Each label goes on its own page,
        /// one inch from the left edge, over a white fill.
        /// </summary>
        static void CreateLabeledPdf(string path, string[] labels)
        {
            using (PdfSharp.Pdf.PdfDocument document = new PdfSharp.Pdf.PdfDocument())
            {
                document.Info.Title = "Clear PDF page operation self test";
                foreach (string label in labels)
                {
                    PdfSharp.Pdf.PdfPage page = document.AddPage();
                    page.Width = PdfSharp.Drawing.XUnit.FromPoint(612);
                    page.Height = PdfSharp.Drawing.XUnit.FromPoint(792);
                    using (PdfSharp.Drawing.XGraphics graphics = PdfSharp.Drawing.XGraphics.FromPdfPage(page))
                    {
                        graphics.DrawRectangle(PdfSharp.Drawing.XBrushes.White, 0, 0, page.Width.Point, page.Height.Point);
                        PdfSharp.Drawing.XFont font = new PdfSharp.Drawing.XFont("Segoe UI", 18, PdfSharp.Drawing.XFontStyleEx.Regular);
                        graphics.DrawString(label, font, PdfSharp.Drawing.XBrushes.Black, new PdfSharp.Drawing.XPoint(72, 120));
                    }
                }
                document.Save(path);
            }
        }

        /// <summary>
        /// Throws with the label on a mismatch, which RunPageOperations turns into exit code 1.
        /// </summary>
        static void AssertPageCount(string path, int expected, string label)
        {
            using (var document = PdfiumViewer.PdfDocument.Load(path))
            {
                if (document.PageCount != expected)
                    throw new InvalidOperationException(label + " expected " + expected + " pages but found " + document.PageCount + ".");
            }
        }

        /// <summary>
        /// Case-insensitive search. It can assert either that text is present or that it is absent.
        /// </summary>
        static void AssertPdfSearch(string path, string text, bool expectedPresent, string label)
        {
            using (var document = PdfiumViewer.PdfDocument.Load(path))
            {
                var result = document.Search(text, false, false);
                bool present = result != null && result.Items.Count > 0;
                if (present != expectedPresent)
                    throw new InvalidOperationException(label + " search result mismatch for " + text + ".");
            }
        }

        /// <summary>
        /// Reads with PdfSharp in Import mode because the PDFium wrapper is used here only for
        /// counts and search. Rotate is the page's stored rotation in degrees.
        /// </summary>
        static void AssertPageRotation(string path, int pageIndex, int expectedRotation, string label)
        {
            using (PdfSharp.Pdf.PdfDocument document = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            {
                int rotation = document.Pages[pageIndex].Rotate;
                if (rotation != expectedRotation)
                    throw new InvalidOperationException(label + " expected rotation " + expectedRotation + " but found " + rotation + ".");
            }
        }
    }
}
