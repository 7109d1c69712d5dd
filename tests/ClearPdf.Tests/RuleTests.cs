using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace ClearPdf.Windows.Tests
{
    /// <summary>
    /// The rules the jobs rest on: page ranges, redaction rectangles, page copying and merging,
    /// link schemes, the licence key, undo and redo, and stepping through search results.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Each page carries its own label as text, so PagesWith shows where a source page ended
        /// up.
        /// </summary>
        static readonly string[] Three = { "CLEARPDF_PAGE_ONE", "CLEARPDF_PAGE_TWO", "CLEARPDF_PAGE_THREE" };

        [Fact]
        public void PageRangesKeepFirstSeenOrderAndRejectAnyBadPart()
        {
            List<int> pages;
            // With 10 pages, " 1-3, 5,2 " gives 0,1,2,4. Numbers are 1-based in and 0-based out,
            // spaces are ignored, and the 2 already taken by 1-3 is not added again.
            Assert.True(ClearPdfForm.TryParsePageRange(" 1-3, 5,2 ", 10, out pages));
            Assert.Equal(new[] { 0, 1, 2, 4 }, pages);
            // In order: blank, below 1, above the page count, a reversed range, a range ending
            // past the count, an empty part, a missing range start, and non-numbers.
            foreach (string bad in new[] { " ", "0", "11", "1,3-1", "2-11", "1,,2", "-3", "2-x", "five" })
                Assert.False(ClearPdfForm.TryParsePageRange(bad, 10, out pages), bad);
            // A document with no pages accepts no range at all.
            Assert.False(ClearPdfForm.TryParsePageRange("1", 0, out pages));
        }

        [Fact]
        public void PdfRectanglesNeedFourNumbersAndSomeArea()
        {
            double x1, y1, x2, y2;
            Assert.True(ClearPdfForm.TryParsePdfRectangle("300, 140,72 ,72", out x1, out y1, out x2, out y2));
            // The corners come back as typed, so x1 may exceed x2.
            Assert.Equal(new[] { 300.0, 140, 72, 72 }, new[] { x1, y1, x2, y2 });
            // A width of 0.005 and a height of 0 both count as having no area.
            foreach (string bad in new[] { " ", "1,2,3", "1,2,3,4,5", "1,2,x,4", "72,72,72.005,140", "72,72,300,72" })
                Assert.False(ClearPdfForm.TryParsePdfRectangle(bad, out x1, out y1, out x2, out y2), bad);
        }

        [Fact]
        public void CopiedPagesKeepSourceOrderWithBlankAndDuplicateRightAfterTheirPage()
        {
            string folder = TestPdfs.Folder();
            string source = TestPdfs.Labeled(Path.Combine(folder, "source.pdf"), Three);
            string output = Path.Combine(folder, "copied.pdf");
            // Page 0 is filtered out and the other arguments name source index 1. The expected
            // output is TWO, an unlabelled page, TWO again, then THREE.
            ClearPdfForm.CopyPages(source, output, index => index != 0, 1, true, 1);
            Assert.Equal(new[] { 0, 2 }, TestPdfs.PagesWith(output, "CLEARPDF_PAGE_TWO"));
            Assert.Equal(new[] { 3 }, TestPdfs.PagesWith(output, "CLEARPDF_PAGE_THREE"));
            Assert.Empty(TestPdfs.PagesWith(output, "CLEARPDF_PAGE_ONE"));
            Assert.Equal(4, Rotations(output).Length);

            // Keeping no page and adding none throws rather than giving an empty document.
            Assert.Throws<InvalidOperationException>(() => ClearPdfForm.CopyPages(source, output, index => false, -1, false, -1));
        }

        [Fact]
        public void RotatingAPageAddsAQuarterTurnAndWraps()
        {
            string folder = TestPdfs.Folder();
            string source = TestPdfs.Labeled(Path.Combine(folder, "source.pdf"), Three);
            using (PdfSharp.Pdf.PdfDocument document = PdfSharp.Pdf.IO.PdfReader.Open(source, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify))
            {
                // A page already at 270 shows the wrap: 270 + 90 = 360, which reads as 0.
                document.Pages[1].Rotate = 270;
                document.Save(source);
            }
            string output = Path.Combine(folder, "rotated.pdf");
            ClearPdfForm.CopyPages(source, output, null, -1, false, -1, 1);
            Assert.Equal(new[] { 0, 0, 0 }, Rotations(output));
            // Each call starts again from the source, so page 1 still reads 270 while page 0 goes
            // from 0 to 90.
            ClearPdfForm.CopyPages(source, output, null, -1, false, -1, 0);
            Assert.Equal(new[] { 90, 270, 0 }, Rotations(output));
        }

        /// <summary>
        /// The /Rotate value of each page, in page order.
        /// </summary>
        static int[] Rotations(string path)
        {
            using (PdfSharp.Pdf.PdfDocument document = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            {
                int[] rotations = new int[document.PageCount];
                for (int index = 0; index < rotations.Length; index++)
                    rotations[index] = document.Pages[index].Rotate;
                return rotations;
            }
        }

        [Fact]
        public void MergeRefusesAFileThatIsNotAPdf()
        {
            string folder = TestPdfs.Folder();
            string source = TestPdfs.Labeled(Path.Combine(folder, "source.pdf"), Three);
            string notes = Path.Combine(folder, "notes.txt");
            File.WriteAllText(notes, "not a PDF");
            string output = Path.Combine(folder, "merged.pdf");
            // A file that is not a PDF and a missing file give the same message.
            foreach (string bad in new[] { notes, Path.Combine(folder, "missing.pdf") })
            {
                InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => ClearPdfForm.MergePdfFiles(source, new[] { bad }, output));
                Assert.Equal("Selected merge file is not a PDF: " + bad, error.Message);
            }
            // A refused merge file leaves no output behind.
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void OnlyWebAndMailLinkSchemesAreAllowed()
        {
            // The scheme check ignores case.
            Assert.True(ClearPdfForm.IsAllowedExternalLinkScheme(new Uri("HTTPS://Example.com/page")));
            Assert.True(ClearPdfForm.IsAllowedExternalLinkScheme(new Uri("mailto:someone@example.com")));
            Assert.False(ClearPdfForm.IsAllowedExternalLinkScheme(new Uri("news:comp.lang.csharp")));
            Assert.False(ClearPdfForm.IsAllowedExternalLinkScheme(new Uri("file:///etc/passwd")));
        }

        [Fact]
        public void LicenseKeyComesFromTheVariableBeforeTheFile()
        {
            // The test deletes both the key file and the variable, so both are saved here and put
            // back in finally.
            string savedFile = File.Exists(ClearPdfAdvancedPdf.LicensePath) ? File.ReadAllText(ClearPdfAdvancedPdf.LicensePath) : null;
            string savedVariable = Environment.GetEnvironmentVariable("CLEARPDF_APRYSE_LICENSE");
            try
            {
                Environment.SetEnvironmentVariable("CLEARPDF_APRYSE_LICENSE", null);
                File.Delete(ClearPdfAdvancedPdf.LicensePath);
                Assert.Equal("", ClearPdfAdvancedPdf.ReadLicenseKey());

                Directory.CreateDirectory(Path.GetDirectoryName(ClearPdfAdvancedPdf.LicensePath));
                File.WriteAllText(ClearPdfAdvancedPdf.LicensePath, "file-key\n");
                // A variable holding only spaces counts as unset. The file text is returned
                // untrimmed, newline included.
                Environment.SetEnvironmentVariable("CLEARPDF_APRYSE_LICENSE", "  ");
                Assert.Equal("file-key\n", ClearPdfAdvancedPdf.ReadLicenseKey());

                Environment.SetEnvironmentVariable("CLEARPDF_APRYSE_LICENSE", "variable-key");
                // A non-blank variable wins over the file.
                Assert.Equal("variable-key", ClearPdfAdvancedPdf.ReadLicenseKey());
            }
            finally
            {
                Environment.SetEnvironmentVariable("CLEARPDF_APRYSE_LICENSE", savedVariable);
                File.Delete(ClearPdfAdvancedPdf.LicensePath);
                if (savedFile != null)
                    File.WriteAllText(ClearPdfAdvancedPdf.LicensePath, savedFile);
            }
        }

        [Fact]
        public void LicenseInitialisationIsTriedOnceOnly()
        {
            string savedVariable = Environment.GetEnvironmentVariable("CLEARPDF_APRYSE_LICENSE");
            try
            {
                Assert.False(ClearPdfAdvancedPdf.IsLicensed);
                string status = ClearPdfAdvancedPdf.Status;
                Assert.StartsWith("Apryse PDFNet ", status);
                // A key added after the first attempt changes neither the result nor Status, so
                // the first outcome holds for the process.
                Environment.SetEnvironmentVariable("CLEARPDF_APRYSE_LICENSE", "key-added-later");
                Assert.False(ClearPdfAdvancedPdf.EnsureInitialized());
                Assert.Equal(status, ClearPdfAdvancedPdf.Status);
            }
            finally
            {
                Environment.SetEnvironmentVariable("CLEARPDF_APRYSE_LICENSE", savedVariable);
            }
        }

        [Fact]
        public void UndoAndRedoFollowStackOrderAndANewChangeDropsRedo()
        {
            TestUi.Run(delegate(ClearPdfForm form)
            {
                // Two Yes replies, one for each delete confirmation.
                TestUi.Answer(form, TestUi.Reply(DialogResult.Yes), TestUi.Reply(DialogResult.Yes));
                TestUi.Menu(form, "Pages", "Delete Current Page");
                TestUi.Menu(form, "Pages", "Delete Current Page");
                Assert.Equal("1 / 1", TestUi.PageLabel(form));
                TestUi.Menu(form, "Edit", "Undo Document Change");
                TestUi.Menu(form, "Edit", "Undo Document Change");
                Assert.Equal("1 / 3", TestUi.PageLabel(form));
                TestUi.Menu(form, "Edit", "Undo Document Change");
                Assert.Equal("Nothing to undo.", TestUi.Status(form));
                TestUi.Menu(form, "Edit", "Redo Document Change");
                // Redo reapplies the first deletion, which was the last one undone, so three pages
                // become two.
                Assert.Equal("1 / 2", TestUi.PageLabel(form));

                // A new change clears the redo stack, so the second deletion can no longer be
                // redone.
                TestUi.Menu(form, "Pages", "Duplicate Current Page");
                Assert.Equal("1 / 3", TestUi.PageLabel(form));
                TestUi.Menu(form, "Edit", "Redo Document Change");
                Assert.Equal("Nothing to redo.", TestUi.Status(form));
                TestUi.Menu(form, "Edit", "Undo Document Change");
                Assert.Equal("1 / 2", TestUi.PageLabel(form));
            }, TestPdfs.Labeled(Three));
        }

        [Fact]
        public void SearchStepsWrapAroundInBothDirections()
        {
            TestUi.Run(delegate(ClearPdfForm form)
            {
                form.searchBox.Text = "CLEARPDF_PAGE";
                TestUi.Click(form.searchButton);
                // Going back from the first match wraps to the last, and going forward from the
                // last wraps to the first. The three labels give one match per page.
                TestUi.Click(form.searchPreviousButton);
                Assert.Equal("Match 3 of 3", TestUi.Status(form));
                Assert.Equal("3 / 3", TestUi.PageLabel(form));
                TestUi.Click(form.searchNextButton);
                Assert.Equal("Match 1 of 3", TestUi.Status(form));
                Assert.Equal("1 / 3", TestUi.PageLabel(form));
            }, TestPdfs.Labeled(Three));
        }
    }
}
