/*
 * Drives the main window end to end the way a user would: it clicks buttons, sends keys, picks
 * menu items and raises protected mouse and drag events. Each check then reads back the page
 * label, status text, window title or document state. TestUi.Run starts the form, on a PDF path
 * when one is given, and TestPdfs builds labelled PDFs and reports which pages contain a given
 * text. Any dialog an action opens is answered by a handler registered with TestUi.Answer before
 * that action, because a modal dialog blocks the thread that shows it until it closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PdfiumViewer;
using Xunit;

namespace ClearPdf.Windows.Tests
{
    /// <summary>
    /// Jobs 1-17: the main window, driven through its buttons, menus, keys and dialogs.
    /// </summary>
    public class WindowJobTests
    {
        /// <summary>
        /// Labels for the usual three-page PDF. They share the CLEARPDF_PAGE prefix, so one search
        /// finds all three, while a full label such as CLEARPDF_PAGE_TWO picks out a single page.
        /// </summary>
        static readonly string[] Three = { "CLEARPDF_PAGE_ONE", "CLEARPDF_PAGE_TWO", "CLEARPDF_PAGE_THREE" };

        /// <summary>The control a user sees in the middle of the content area.</summary>
        static Control Shown(ClearPdfForm form)
        {
            // The viewer's parent is the content area that holds both the welcome zone and the
            // viewer, so hit-testing its centre returns whichever child lies under that point
            // rather than relying on a Visible flag.
            Control content = form.pdfViewer.Parent;
            return content.GetChildAtPoint(new Point(content.Width / 2, content.Height / 2));
        }

        static Button ChoosePdfButton(ClearPdfForm form)
        {
            // The button sits one level below the shown zone's direct children, so the search goes
            // through grandchildren. Single throws, failing the test, if the shown control holds
            // none or several such buttons.
            return Shown(form).Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<Button>()).Single(b => b.Text == "Choose PDF");
        }

        [Fact]
        public void StartsOnTheWelcomeZoneOrTheLaunchPdfAndExits()
        {
            // With no path the window opens empty, so the welcome zone's Choose PDF button must be
            // what is shown.
            TestUi.Run(delegate(ClearPdfForm form)
            {
                Assert.True(ChoosePdfButton(form).Visible);
                // The brand label must be visible and end at or before the Open button's left
                // edge, so the two never overlap.
                Label brand = form.openButton.Parent.Controls.OfType<Label>().Single(l => l.Text == "Clear PDF");
                Assert.True(brand.Visible && brand.Right <= form.openButton.Left);
            });
            string path = TestPdfs.Labeled(Three);
            // Passing a path starts the window already showing that PDF, with the viewer as the
            // centre control.
            TestUi.Run(delegate(ClearPdfForm form)
            {
                Assert.Same(form.pdfViewer, Shown(form));
                Assert.Equal("1 / 3", TestUi.PageLabel(form));
                // The title is "Clear PDF - " followed by the file name that TestPdfs.Labeled gave
                // the file.
                Assert.Equal("Clear PDF - labeled.pdf", form.Text);
                TestUi.Menu(form, "File", "Exit");
                // Exit from the File menu disposes the form itself.
                Assert.True(form.IsDisposed);
            }, path);
        }

        [Fact]
        public void OpensAChosenOrDroppedPdfAndRefusesOtherFiles()
        {
            string first = TestPdfs.Labeled(Three);
            string second = TestPdfs.Labeled("DROPPED_ONE", "DROPPED_TWO");
            string notes = Path.Combine(TestPdfs.Folder(), "notes.txt");
            // A text file and a non-PDF saved with a .pdf name produce different messages: the
            // first "Select one PDF file.", the second "Open failed." plus an error box.
            File.WriteAllText(notes, "not a PDF");
            string broken = Path.Combine(TestPdfs.Folder(), "broken.pdf");
            File.WriteAllText(broken, "not a PDF either");
            TestUi.Run(delegate(ClearPdfForm form)
            {
                Assert.Equal("- / -", TestUi.PageLabel(form));
                // The file dialog's answer is arranged before the click that opens it.
                TestUi.Answer(form, TestUi.Choose(first));
                TestUi.Click(ChoosePdfButton(form));
                Assert.Equal("1 / 3", TestUi.PageLabel(form));

                TestUi.Answer(form, TestUi.Choose(notes));
                // Ctrl+O opens the same file dialog as the Choose PDF button.
                TestUi.Key(form, Keys.Control | Keys.O);
                Assert.Equal("Select one PDF file.", TestUi.Status(form));

                DataObject data = new DataObject(DataFormats.FileDrop, new[] { second });
                // Dropped files arrive at the renderer. OnDragDrop is protected, so it is invoked
                // through TestUi.Protected with a FileDrop payload holding the second PDF.
                TestUi.Protected(form.pdfViewer.Renderer, "OnDragDrop", new DragEventArgs(data, 0, 10, 10, DragDropEffects.Copy, DragDropEffects.Copy));
                Assert.Equal("1 / 2", TestUi.PageLabel(form));

                // The error box's texts are captured, and setting its DialogResult closes it so
                // the menu action can return.
                string message = "";
                TestUi.Answer(form, TestUi.Choose(broken), delegate(Form box)
                {
                    message = TestUi.Texts(box);
                    box.DialogResult = DialogResult.OK;
                });
                TestUi.Menu(form, "File", "Open PDF...");
                Assert.Equal("Open failed.", TestUi.Status(form));
                Assert.Contains("This PDF could not be opened.", message);
                Assert.Contains("not a PDF or is damaged", message);
            });
        }

        [Fact]
        public void CreatesABlankLetterPage()
        {
            TestUi.Run(delegate(ClearPdfForm form)
            {
                TestUi.Click(form.newButton);
                Assert.Equal("1 / 1", TestUi.PageLabel(form));
                // A new blank page is US Letter: 8.5 × 72 by 11 × 72 gives 612 by 792 points.
                Assert.Equal(new SizeF(612, 792), form.pdfViewer.Document.PageSizes[0]);
                // After closing, Ctrl+N must still create a page from the empty window.
                TestUi.Click(form.closeButton);
                TestUi.Key(form, Keys.Control | Keys.N);
                Assert.Equal("1 / 1", TestUi.PageLabel(form));
            });
        }

        [Fact]
        public void SaveAsStampsCreatedObjectsAndReopens()
        {
            string output = Path.Combine(TestPdfs.Folder(), "saved.pdf");
            TestUi.Run(delegate(ClearPdfForm form)
            {
                // The typed text answers the prompt that Ctrl+T opens, and the new object is
                // placed over the open document.
                TestUi.Answer(form, TestUi.Type("Saved stamp words"));
                TestUi.Key(form, Keys.Control | Keys.T);
                // The created object is a control over the renderer, so its bounds and the page's
                // outer bounds share the renderer's pixel coordinates.
                Rectangle placed = form.editableItems[0].Control.Bounds;
                Rectangle page = form.pdfViewer.Renderer.GetOuterBounds(0);
                // Converts the object's centre from pixels to page points: offset from the page's
                // top-left, then scaled by 612 over page width and 792 over page height. A centre
                // 150 pixels right of a 918-pixel-wide page gives 150 × 612 / 918 = 100 points.
                PointF spot = new PointF((placed.X + placed.Width / 2 - page.X) * 612f / page.Width, (placed.Y + placed.Height / 2 - page.Y) * 792f / page.Height);
                TestUi.Answer(form, TestUi.Choose(output));
                TestUi.Click(form.saveButton);
                Assert.Equal("Saved saved.pdf", TestUi.Status(form));
                Assert.Equal("Clear PDF - saved.pdf", form.Text);
                // Saving writes the pending objects into the PDF and empties the list of editable
                // items.
                Assert.Empty(form.editableItems);
                // The stamp is on the first page only, and all three original labels survive the
                // save.
                Assert.Equal(new[] { 0 }, TestPdfs.PagesWith(output, "Saved stamp words"));
                Assert.Equal(new[] { 0, 1, 2 }, TestPdfs.PagesWith(output, "CLEARPDF_PAGE"));

                // The stamp starts where the object's centre sat over the page, with its baseline there.
                PdfMatch match = form.pdfViewer.Document.Search("Saved stamp words", false, false).Items[0];
                RectangleF stamped = form.pdfViewer.Document.GetTextBounds(match.TextSpan)[0].Bounds;
                Assert.InRange(stamped.Left - spot.X, -2f, 2f);
                // A looser allowance downward lets the text bounds reach a few points below the
                // baseline.
                Assert.InRange(stamped.Bottom - spot.Y, -1f, 5f);
            }, TestPdfs.Labeled(Three));
        }

        [Fact]
        public void ClosesBackToTheWelcomeZone()
        {
            TestUi.Run(delegate(ClearPdfForm form)
            {
                // Closing returns every display to its empty state: no page label, a Ready status,
                // a bare title and no document.
                TestUi.Click(form.closeButton);
                Assert.Equal("- / -", TestUi.PageLabel(form));
                Assert.Equal("Ready", TestUi.Status(form));
                Assert.Equal("Clear PDF", form.Text);
                Assert.Null(form.pdfViewer.Document);
            }, TestPdfs.Labeled(Three));
        }

        [Fact]
        public void NavigatesPagesByButtonsKeysPageBoxAndScrolling()
        {
            TestUi.Run(delegate(ClearPdfForm form)
            {
                TestUi.Click(form.nextButton);
                Assert.Equal("2 / 3", TestUi.PageLabel(form));
                TestUi.Key(form, Keys.PageDown);
                Assert.Equal("3 / 3", TestUi.PageLabel(form));
                // From page 3, PageUp and then Previous together step back two pages to page 1.
                TestUi.Key(form, Keys.PageUp);
                TestUi.Click(form.previousButton);
                Assert.Equal("1 / 3", TestUi.PageLabel(form));

                // The box is focused first, as a user would before typing into it.
                form.pageJumpBox.Focus();
                form.pageJumpBox.Text = "3";
                TestUi.Click(form.pageJumpButton);
                Assert.Equal("3 / 3", TestUi.PageLabel(form));
                form.pageJumpBox.Text = "9";
                // Page 9 is outside 1 to 3, so Enter yields a range message instead of a jump.
                TestUi.Key(form.pageJumpBox, Keys.Enter);
                Assert.Equal("Enter a page from 1 to 3.", TestUi.Status(form));

                form.pageJumpBox.Text = "1";
                TestUi.Key(form.pageJumpBox, Keys.Enter);
                // A delta of -120 is one notch scrolling down. Up to 40 notches are sent until the
                // label leaves page 1, so the test does not depend on how far one notch moves at
                // the current zoom.
                for (int turn = 0; turn < 40 && TestUi.PageLabel(form) == "1 / 3"; turn++)
                    TestUi.Protected(form.pdfViewer.Renderer, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 100, 100, -120));
                // The label must land on page 2, not skip past it.
                Assert.Equal("2 / 3", TestUi.PageLabel(form));
            }, TestPdfs.Labeled(Three));
        }

        [Fact]
        public void ZoomsInStepsFitsAndRefitsOnResize()
        {
            TestUi.Run(delegate(ClearPdfForm form)
            {
                PdfRenderer renderer = form.pdfViewer.Renderer;
                // The viewer starts in FitWidth, and after the resize to 1280 by 1000 settles it
                // is in FitBest.
                Assert.Equal(PdfViewerZoomMode.FitWidth, form.pdfViewer.ZoomMode);
                form.Bounds = new Rectangle(0, 0, 1280, 1000);
                TestUi.Pump(600);
                Assert.Equal(PdfViewerZoomMode.FitBest, form.pdfViewer.ZoomMode);

                int fittedWidth = renderer.GetOuterBounds(0).Width;
                TestUi.Click(form.zoomInButton);
                // The first zoom step reports 115% and leaves the fit mode for FitWidth, making
                // the page wider than the fitted one.
                Assert.Equal("Zoom 115%.", TestUi.Status(form));
                Assert.Equal(PdfViewerZoomMode.FitWidth, form.pdfViewer.ZoomMode);
                Assert.True(renderer.GetOuterBounds(0).Width > fittedWidth);
                // Thirty presses go past the top of the range, so zoom clamps at 4.0, compared to
                // three decimals. Thirty presses outward likewise clamp at 25%.
                for (int press = 0; press < 30; press++)
                    form.zoomInButton.PerformClick();
                Assert.Equal(4.0, renderer.Zoom, 3);
                for (int press = 0; press < 30; press++)
                    form.zoomOutButton.PerformClick();
                Assert.Equal("Zoom 25%.", TestUi.Status(form));

                TestUi.Click(form.fitPageButton);
                Assert.Equal("Fit page.", TestUi.Status(form));
                // Fit page resets the renderer's Zoom to exactly 1.0 and selects FitBest.
                Assert.Equal(1.0, renderer.Zoom);
                Assert.Equal(PdfViewerZoomMode.FitBest, form.pdfViewer.ZoomMode);
                TestUi.Menu(form, "View", "Fit Width");
                Assert.Equal(PdfViewerZoomMode.FitWidth, form.pdfViewer.ZoomMode);
                // In FitWidth the page spans the renderer's client width less 15 to 17 pixels, a
                // one-pixel allowance either side of 16.
                Assert.InRange(renderer.GetOuterBounds(0).Width, renderer.ClientSize.Width - 17, renderer.ClientSize.Width - 15);
            }, TestPdfs.Labeled(Three));
        }

        [Fact]
        public void RotatesTheViewRight()
        {
            TestUi.Run(delegate(ClearPdfForm form)
            {
                Rectangle upright = form.pdfViewer.Renderer.GetOuterBounds(0);
                TestUi.Click(form.rotateButton);
                Assert.Equal("Rotated right.", TestUi.Status(form));
                Rectangle turned = form.pdfViewer.Renderer.GetOuterBounds(0);
                // One right turn makes the portrait page wider than tall. A second turn, 180
                // degrees in all, makes it portrait again.
                Assert.True(upright.Height > upright.Width && turned.Width > turned.Height);
                TestUi.Menu(form, "View", "Rotate Right");
                Rectangle upsideDown = form.pdfViewer.Renderer.GetOuterBounds(0);
                Assert.True(upsideDown.Height > upsideDown.Width);
            }, TestPdfs.Labeled(Three));
        }

        [Fact]
        public void FindsHighlightsAndStepsThroughMatches()
        {
            TestUi.Run(delegate(ClearPdfForm form)
            {
                // Ctrl+F moves focus to the Find box.
                TestUi.Key(form, Keys.Control | Keys.F);
                Assert.True(form.searchBox.Focused);
                form.searchBox.Text = "CLEARPDF_PAGE";
                TestUi.Click(form.searchButton);
                Assert.Equal("Match 1 of 3", TestUi.Status(form));
                // There is one marker for each match across all three pages, not only on the
                // current page.
                Assert.Equal(3, form.pdfViewer.Renderer.Markers.Count);
                RectangleF marked = form.pdfViewer.Renderer.Markers[0].Bounds;
                // Marker bounds are in page points. The first label must sit within 2 points of x
                // 72 and within 6 points of y 120, and on failure the assertion message prints the
                // actual bounds.
                Assert.True(Math.Abs(marked.Left - 72) < 2 && Math.Abs(marked.Bottom - 120) < 6, "marker at " + marked);
                TestUi.Click(form.searchNextButton);
                Assert.Equal("Match 2 of 3", TestUi.Status(form));
                // Stepping to the second match also turns the view to the page that holds it.
                Assert.Equal("2 / 3", TestUi.PageLabel(form));
                // Enter in the Find box steps to the next match like the Next button.
                TestUi.Key(form.searchBox, Keys.Enter);
                Assert.Equal("Match 3 of 3", TestUi.Status(form));

                form.searchBox.Text = "NOWHERE_IN_IT";
                TestUi.Click(form.searchButton);
                Assert.Equal("No matches.", TestUi.Status(form));
                // A search with no hits clears the markers left by the earlier search.
                Assert.Empty(form.pdfViewer.Renderer.Markers);
            }, TestPdfs.Labeled(Three));
        }

        [Fact]
        public void PrintsEveryPageToTheChosenPrinter()
        {
            // The test expects the printer confirmed in the print dialog to write its output into
            // this folder under the user's documents folder.
            string printed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PDF");
            Directory.CreateDirectory(printed);
            // Files already present are remembered so that only new output is examined.
            string[] before = Directory.GetFiles(printed);
            TestUi.Run(delegate(ClearPdfForm form)
            {
                TestUi.Answer(form, TestUi.Press("OK"));
                TestUi.Click(form.printButton);
            }, TestPdfs.Labeled(Three));

            // Polls up to 120 times at 500 ms, about 60 seconds, because the printed file appears
            // after the window has closed and may still be written.
            for (int attempt = 0; attempt < 120; attempt++)
            {
                foreach (string path in Directory.GetFiles(printed).Except(before))
                {
                    try
                    {
                        // An IOException while loading, as for a file still being written, is
                        // swallowed, and the file is tried again on the next round.
                        using (PdfDocument document = PdfDocument.Load(path))
                        {
                            // Only a file with all three pages counts, and returning ends the test
                            // as a pass.
                            if (document.PageCount == 3)
                                return;
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
                System.Threading.Thread.Sleep(500);
            }
            Assert.Fail("No printed PDF of 3 pages appeared in " + printed + ".");
        }

        [Fact]
        public void AddsEachKindOfCreatedObject()
        {
            string image = Path.Combine(TestPdfs.Folder(), "picture.png");
            // A blank 32 by 24 PNG is enough input for the image tools and for the later drop.
            using (Bitmap bitmap = new Bitmap(32, 24))
                bitmap.Save(image, System.Drawing.Imaging.ImageFormat.Png);
            TestUi.Run(delegate(ClearPdfForm form)
            {
                // Empty text from the prompt creates nothing.
                TestUi.Answer(form, TestUi.Type(""));
                TestUi.Key(form, Keys.Control | Keys.T);
                Assert.Empty(form.editableItems);

                TestUi.Answer(form, TestUi.Type("Placed words"));
                TestUi.Key(form, Keys.Control | Keys.T);
                TestUi.Answer(form, TestUi.Type("Ada"));
                // Ctrl+Shift+T creates a signature, whose label reads "Signed by " followed by the
                // typed name.
                TestUi.Key(form, Keys.Control | Keys.Shift | Keys.T);
                TestUi.Answer(form, TestUi.Choose(image));
                TestUi.Click(form.imageButton);
                TestUi.Answer(form, TestUi.Type("Name"));
                TestUi.Click(form.textFieldButton);
                TestUi.Answer(form, TestUi.Type("Agree"));
                TestUi.Click(form.checkBoxButton);
                DataObject data = new DataObject(DataFormats.FileDrop, new[] { image });
                // Drag events carry screen coordinates, so renderer point (300, 200) is converted
                // first. The dropped image is expected to land exactly there.
                Point drop = form.pdfViewer.Renderer.PointToScreen(new Point(300, 200));
                TestUi.Protected(form.pdfViewer.Renderer, "OnDragDrop", new DragEventArgs(data, 0, drop.X, drop.Y, DragDropEffects.Copy, DragDropEffects.Copy));

                // Items keep their creation order, and the drop adds a second image at the end.
                Assert.Equal(new[] { PendingEditMode.Text, PendingEditMode.Signature, PendingEditMode.Image, PendingEditMode.TextField, PendingEditMode.CheckBox, PendingEditMode.Image }, form.editableItems.Select(i => i.Mode).ToArray());
                Assert.Equal("Signed by Ada", form.editableItems[1].Control.Text);
                // Text and signature labels must actually paint their text, more than 20 dark
                // pixels each. For the check box the ink is counted on its second child control.
                Assert.True(InkInside(form.editableItems[0].Control) > 20 && InkInside(form.editableItems[1].Control) > 20);
                Assert.True(InkInside(form.editableItems[4].Control.Controls[1]) > 20);
                // Every created object is parented to the renderer.
                Assert.All(form.editableItems, i => Assert.Same(form.pdfViewer.Renderer, i.Control.Parent));
                Assert.Equal(new Point(300, 200), form.editableItems[5].Control.Location);
                Assert.Equal("Image added. Drag it into position, then Save As.", TestUi.Status(form));
            }, TestPdfs.Labeled(Three));
        }

        /// <summary>The dark pixels a control paints inside its border: its text, for a label.</summary>
        static int InkInside(Control control)
        {
            using (Bitmap bitmap = new Bitmap(control.Width, control.Height))
            {
                control.DrawToBitmap(bitmap, new Rectangle(Point.Empty, control.Size));
                int ink = 0;
                // A 3-pixel margin is skipped on every side so the border is not counted. A
                // control 6 pixels or smaller in either direction therefore returns 0, and a zero
                // width or height makes the Bitmap constructor throw.
                for (int x = 3; x < bitmap.Width - 3; x++)
                    for (int y = 3; y < bitmap.Height - 3; y++)
                        if (bitmap.GetPixel(x, y).GetBrightness() < 0.5f)
                            ink++;
                return ink;
            }
        }

        [Fact]
        public void DragsACreatedObjectWithTheMouse()
        {
            TestUi.Run(delegate(ClearPdfForm form)
            {
                TestUi.Answer(form, TestUi.Type("Dragged words"));
                TestUi.Click(form.textButton);
                Control label = form.editableItems[0].Control;
                Point start = label.Location;
                // A press at (5, 5) and a move to (65, 45), both in label coordinates, make a drag
                // of 60 right and 40 down.
                TestUi.Protected(label, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
                TestUi.Protected(label, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 65, 45, 0));
                TestUi.Protected(label, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 65, 45, 0));
                // The grab point is taken inside the label's border, so the move can differ by a pixel.
                Assert.InRange(label.Left - start.X, 59, 61);
                Assert.InRange(label.Top - start.Y, 39, 41);
            }, TestPdfs.Labeled(Three));
        }

        [Fact]
        public void GrowsShrinksStylesAndDeletesTheSelectedObject()
        {
            TestUi.Run(delegate(ClearPdfForm form)
            {
                TestUi.Answer(form, TestUi.Type("Styled words"));
                TestUi.Click(form.textButton);
                EditablePdfItem item = form.editableItems[0];
                float size = item.Control.Font.Size;
                TestUi.Menu(form, "Edit", "Grow Selected Created Object");
                // Grow then Shrink should bring the font back to about its first size. The 1%
                // allowance covers rounding of font sizes.
                Assert.True(item.Control.Font.Size > size);
                TestUi.Menu(form, "Edit", "Shrink Selected Created Object");
                Assert.True(item.Control.Font.Size < size * 1.01);

                // The style button opens two dialogs, and each is answered with OK.
                TestUi.Answer(form, TestUi.Press("OK"), TestUi.Press("OK"));
                TestUi.Click(form.styleButton);
                Assert.Equal("Selected item style changed.", TestUi.Status(form));
                // The chosen family is applied to the object's control font.
                Assert.Equal(item.FontFamily, item.Control.Font.Name);

                // Delete typed in the Find box deletes a character there, not the selected object.
                form.searchBox.Text = "abcd";
                form.searchBox.Focus();
                form.searchBox.Select(0, 0);
                TestUi.KeyMessage(form.searchBox, Keys.Delete);
                Assert.Equal("bcd", form.searchBox.Text);
                Assert.Single(form.editableItems);

                // A press on the object takes the keys back, and Delete deletes it.
                TestUi.Protected(item.Control, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
                TestUi.Protected(item.Control, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
                // After the press the focused control is the one that receives Delete.
                TestUi.KeyMessage(form.ActiveControl, Keys.Delete);
                Assert.Empty(form.editableItems);
                // Deleting removes the item from the list and disposes its control.
                Assert.True(item.Control.IsDisposed);
                TestUi.Menu(form, "Edit", "Delete Selected Created Object");
                // Repeating the delete with nothing selected only reports that no object is
                // selected.
                Assert.Equal("No created object is selected.", TestUi.Status(form));
            }, TestPdfs.Labeled(Three));
        }

        [Fact]
        public void InsertsDuplicatesDeletesAndRotatesPages()
        {
            TestUi.Run(delegate(ClearPdfForm form)
            {
                // A blank page inserted after page 1 pushes the labels to pages 0, 2 and 3.
                TestUi.Menu(form, "Pages", "Insert Blank Page After Current");
                Assert.Equal(new[] { 0, 2, 3 }, TestPdfs.PagesWith(form.pdfViewer.Document, "CLEARPDF_PAGE"));
                TestUi.Menu(form, "Pages", "Duplicate Current Page");
                // Duplicating page 1 puts its label on pages 0 and 1, giving five pages.
                Assert.Equal(new[] { 0, 1 }, TestPdfs.PagesWith(form.pdfViewer.Document, "CLEARPDF_PAGE_ONE"));
                // Yes confirms the deletion, taking five pages down to four.
                TestUi.Answer(form, TestUi.Reply(DialogResult.Yes));
                TestUi.Menu(form, "Pages", "Delete Current Page");
                Assert.Equal("1 / 4", TestUi.PageLabel(form));
                TestUi.Menu(form, "Pages", "Rotate Current Page Right And Keep");
                // Rotating the page itself swaps its stored size to 792 by 612.
                Assert.Equal(new SizeF(792, 612), form.pdfViewer.Document.PageSizes[0]);
                Assert.Equal("Rotated page 1 right. Save As to keep the edited PDF.", TestUi.Status(form));
            }, TestPdfs.Labeled(Three));

            TestUi.Run(delegate(ClearPdfForm form)
            {
                // The only page of a one-page PDF is not removed: the dialog is answered with OK
                // and one page remains.
                TestUi.Answer(form, TestUi.Reply(DialogResult.OK));
                TestUi.Menu(form, "Pages", "Delete Current Page");
                Assert.Equal("1 / 1", TestUi.PageLabel(form));
            }, TestPdfs.Labeled("ONLY_PAGE"));
        }

        [Fact]
        public void ExtractsARangeAndMergesSelectedPdfs()
        {
            string other = TestPdfs.Labeled("MERGED_FOUR", "MERGED_FIVE");
            TestUi.Run(delegate(ClearPdfForm form)
            {
                // The reversed range "3-1" is refused with a dialog answered OK, and the document
                // keeps its three pages.
                TestUi.Answer(form, TestUi.Type("3-1"), TestUi.Reply(DialogResult.OK));
                TestUi.Menu(form, "Pages", "Extract Pages...");
                Assert.Equal("1 / 3", TestUi.PageLabel(form));

                // "1,3" keeps the first and third pages, now at indexes 0 and 1, with the second
                // label gone.
                TestUi.Answer(form, TestUi.Type("1,3"));
                TestUi.Menu(form, "Pages", "Extract Pages...");
                Assert.Equal("Extracted 2 page(s). Save As to keep this PDF.", TestUi.Status(form));
                Assert.Equal(new[] { 0, 1 }, TestPdfs.PagesWith(form.pdfViewer.Document, "CLEARPDF_PAGE"));
                Assert.Empty(TestPdfs.PagesWith(form.pdfViewer.Document, "CLEARPDF_PAGE_TWO"));

                // Merging appends the chosen PDF's two pages after the current two, at indexes 2
                // and 3.
                TestUi.Answer(form, TestUi.Choose(other));
                TestUi.Menu(form, "Pages", "Merge Selected PDFs...");
                Assert.Equal("1 / 4", TestUi.PageLabel(form));
                Assert.Equal(new[] { 2, 3 }, TestPdfs.PagesWith(form.pdfViewer.Document, "MERGED_"));
            }, TestPdfs.Labeled(Three));
        }

        [Fact]
        public void UndoesAndRedoesDocumentChanges()
        {
            TestUi.Run(delegate(ClearPdfForm form)
            {
                TestUi.Answer(form, TestUi.Reply(DialogResult.Yes));
                // Deleting a page drops the count from three to two, and undo brings it back.
                TestUi.Menu(form, "Pages", "Delete Current Page");
                Assert.Equal("1 / 2", TestUi.PageLabel(form));
                TestUi.Menu(form, "Edit", "Undo Document Change");
                Assert.Equal("1 / 3", TestUi.PageLabel(form));
                Assert.Equal("Undid document change.", TestUi.Status(form));
                // Ctrl+Y redoes the deletion and Ctrl+Z undoes it again.
                TestUi.Key(form, Keys.Control | Keys.Y);
                Assert.Equal("1 / 2", TestUi.PageLabel(form));
                TestUi.Key(form, Keys.Control | Keys.Z);
                Assert.Equal("1 / 3", TestUi.PageLabel(form));
            }, TestPdfs.Labeled(Three));
        }

        [Fact]
        public void FollowsPageLinksAndGuardsExternalOnes()
        {
            // Builds links.pdf whose three pages carry, in order, a link to page 3, a web link and
            // a link with an unsupported scheme.
            string path = TestPdfs.Labeled(Path.Combine(TestPdfs.Folder(), "links.pdf"), Three, new[] { "3", "https://example.com/clear", "javascript:alert(1)" });
            // The returned path names the file that TestUi.WaitForFile later reads to see which
            // target was handed to the desktop opener.
            string record = TestUi.RecordingOpener();
            TestUi.Run(delegate(ClearPdfForm form)
            {
                PdfRenderer renderer = form.pdfViewer.Renderer;
                // Each click lands 50 pixels inside a page's top-left corner, where its link is
                // expected.
                Func<int, MouseEventArgs> clickOnPage = page => new MouseEventArgs(MouseButtons.Left, 1, renderer.GetOuterBounds(page).X + 50, renderer.GetOuterBounds(page).Y + 50, 0);
                TestUi.Protected(renderer, "OnMouseClick", clickOnPage(0));
                Assert.Equal("3 / 3", TestUi.PageLabel(form));

                // The unsupported link is blocked with a status message and no question to the
                // user.
                TestUi.Protected(renderer, "OnMouseClick", clickOnPage(2));
                Assert.Equal("Blocked unsupported external link.", TestUi.Status(form));

                // The web link asks first, and Yes lets it reach the opener.
                TestUi.Answer(form, TestUi.Reply(DialogResult.Yes));
                TestUi.Protected(renderer, "OnMouseClick", clickOnPage(1));
                Assert.Equal("https://example.com/clear", TestUi.WaitForFile(record));
            }, path);
        }

        [Fact]
        public void AdvancedItemsEndInTheLicenceMessage()
        {
            TestUi.Run(delegate(ClearPdfForm form)
            {
                // The Advanced menu is found by its text, which includes the & accelerator marker.
                ToolStripMenuItem advanced = (ToolStripMenuItem)form.MainMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "&Advanced");
                // The first drop-down item is skipped, and every other item must end with the
                // licence message.
                foreach (ToolStripMenuItem item in advanced.DropDownItems.OfType<ToolStripMenuItem>().Skip(1))
                {
                    // The status text is cleared first so each assertion sees only this item's
                    // message.
                    form.Controls.OfType<StatusStrip>().First().Items[0].Text = "";
                    TestUi.Answer(form, TestUi.Reply(DialogResult.OK));
                    item.PerformClick();
                    // Messages are pumped so work the click queued can finish before the status is
                    // read.
                    TestUi.Pump(100);
                    Assert.Equal("Advanced PDF editing is unavailable until Apryse is licensed.", TestUi.Status(form));
                }

                string shown = "";
                TestUi.Answer(form, delegate(Form box)
                {
                    shown = TestUi.Texts(box);
                    box.DialogResult = DialogResult.OK;
                });
                TestUi.Menu(form, "Advanced", "Apryse License Status");
                // The licence status dialog shows the current status, the named setting and the
                // licence path.
                Assert.Contains(ClearPdfAdvancedPdf.Status, shown);
                Assert.Contains("CLEARPDF_APRYSE_LICENSE", shown);
                Assert.Contains(ClearPdfAdvancedPdf.LicensePath, shown);
            }, TestPdfs.Labeled(Three));
        }

        [Fact]
        public void OpensTheLogsFolderWithTheDesktopOpener()
        {
            string record = TestUi.RecordingOpener();
            TestUi.Run(delegate(ClearPdfForm form)
            {
                TestUi.Menu(form, "Tools", "Open Local Logs Folder");
                // Opening the logs folder hands the log directory to the desktop opener, and that
                // folder exists afterwards.
                Assert.Equal(ClearPdfDiagnostics.LogDir, TestUi.WaitForFile(record));
                Assert.True(Directory.Exists(ClearPdfDiagnostics.LogDir));
            });
        }

        [Fact]
        public void ShowsAbout()
        {
            TestUi.Run(delegate(ClearPdfForm form)
            {
                string title = "";
                // Captures the dialog's title, then closes it with OK.
                TestUi.Answer(form, delegate(Form box)
                {
                    title = box.Text;
                    box.DialogResult = DialogResult.OK;
                });
                TestUi.Menu(form, "Help", "About Clear PDF");
                Assert.Equal("About Clear PDF", title);
            });
        }
    }
}
