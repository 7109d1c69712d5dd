using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ClearPdf.Windows.Tests
{
    /// <summary>
    /// Jobs 18-24: each self-test switch of Program.Main, run as a user runs it, with mono and the
    /// built ClearPdf.exe, in an app-data folder of the test's own.
    /// </summary>
    public class SelfTestSwitchTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh folder.
        /// </summary>
        readonly string folder = TestPdfs.Folder();

        string Run(int expectedExitCode, string licenseKey, params string[] args)
        {
            // Each argument is quoted so that paths and texts with spaces stay one argument.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClearPdf.exe") + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // This points the app-data folder of the child process at the test's own folder.
            start.EnvironmentVariables["XDG_DATA_HOME"] = folder;
            // Removed so that a key in the runner's environment never reaches the child; only
            // licenseKey sets it.
            start.EnvironmentVariables.Remove("CLEARPDF_APRYSE_LICENSE");
            if (licenseKey != null)
                start.EnvironmentVariables["CLEARPDF_APRYSE_LICENSE"] = licenseKey;
            using (Process process = Process.Start(start))
            {
                string error = process.StandardError.ReadToEndAsync().Result;
                string output = process.StandardOutput.ReadToEnd();
                // Allows the child process two minutes.
                Assert.True(process.WaitForExit(120000), "the switch did not end");
                Assert.True(expectedExitCode == process.ExitCode, "exit code " + process.ExitCode + ": " + output + error);
                return output.Trim();
            }
        }

        [Fact]
        public void NewTextStampsSearchableText()
        {
            string output = Path.Combine(folder, "new-text.pdf");
            // On success the switch prints the path it wrote.
            Assert.Equal(output, Run(0, null, "--self-test-new-text", output, "Switch stamped words"));
            Assert.Single(TestPdfs.PagesWith(output, "Switch stamped words"));
        }

        [Fact]
        public void EditOverlayBakesTheMovedObjects()
        {
            string output = Path.Combine(folder, "edit-overlay.pdf");
            Assert.Equal(output, Run(0, null, "--self-test-edit-overlay", output, "Overlay baked words"));
            Assert.Single(TestPdfs.PagesWith(output, "Overlay baked words"));
        }

        [Fact]
        public void LinkSchemesPolicyPasses()
        {
            Assert.Equal("External link scheme policy passed.", Run(0, null, "--self-test-link-schemes"));
        }

        [Fact]
        public void AccessibilityNamesPass()
        {
            Assert.Equal("Accessibility names passed: 25 controls found.", Run(0, null, "--self-test-accessibility"));
        }

        [Fact]
        public void PageOperationsPass()
        {
            string root = Path.Combine(folder, "page-operations");
            Assert.Equal("Page operations passed.", Run(0, null, "--self-test-page-operations", root));
            // The merged file holds five labelled pages, found on pages 0 to 4.
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, TestPdfs.PagesWith(Path.Combine(root, "page-ops-merged.pdf"), "CLEARPDF_PAGE"));
        }

        [Fact]
        public void ApryseDependencyIsReportedUnavailable()
        {
            Assert.StartsWith("Apryse PDFNet dependency unavailable: ", Run(0, null, "--self-test-apryse-dependency"));
        }

        [Fact]
        public void ApryseLicenseStaysUnlicensed()
        {
            Assert.Equal("UNLICENSED: Apryse PDFNet dependency present; no license configured.", Run(0, null, "--self-test-apryse-license"));
            Assert.StartsWith("UNLICENSED: Apryse PDFNet license unavailable: ", Run(0, "any-key", "--self-test-apryse-license"));
        }
    }
}
