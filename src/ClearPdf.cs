/*
 * Holds the record for one overlay item placed over a PDF page, an append-only text log under the
 * user's local application data folder, and a lazy, process-wide gate for the pdftron PDFNet
 * library. Log and the license reader share AppDataDir. EnsureInitialized loads the native
 * library, reads a key from the environment or a file, and caches the outcome. The Status and
 * IsLicensed properties both trigger it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using PdfiumViewer;

namespace ClearPdf.Windows
{
    /// <summary>
    /// One item placed on the PDF renderer. Text and ImagePath start empty rather than null, and
    /// the font, size and color defaults match what the new-text self test passes to StampPdf.
    /// </summary>
    sealed class EditablePdfItem
    {
        internal PendingEditMode Mode;
        internal Control Control;
        internal string Text = "";
        internal string ImagePath = "";
        internal string FontFamily = "Segoe UI";
        internal double FontSize = 12.0;
        internal Color Color = Color.FromArgb(24, 31, 36);
    }

    static class ClearPdfDiagnostics
    {
        /// <summary>
        /// Root folder under LocalApplicationData. Logs, the license file and self-test output
        /// default to this folder.
        /// </summary>
        internal static readonly string AppDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClearPDF");
        internal static readonly string LogDir = Path.Combine(AppDataDir, "logs");
        internal static readonly string LogPath = Path.Combine(LogDir, "ClearPDF.log");
        static readonly object Sync = new object();

        internal static void Log(string level, string message, string detail = "")
        {
            // Every failure, including an unwritable folder, is swallowed, so logging never throws
            // into the caller.
            try
            {
                Directory.CreateDirectory(LogDir);
                string line = DateTimeOffset.Now.ToString("u") + " [" + level + "] " + message;
                if (!String.IsNullOrWhiteSpace(detail))
                    line += Environment.NewLine + detail;
                lock (Sync)
                {
                    File.AppendAllText(LogPath, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
            }
        }
    }

    static class ClearPdfAdvancedPdf
    {
        /// <summary>
        /// Guards initialized, attempted and status, which all callers share for the whole process.
        /// </summary>
        static readonly object Sync = new object();
        static bool initialized;
        static bool attempted;
        static string status = "Apryse PDFNet dependency present; license not checked.";

        internal static readonly string LicensePath = Path.Combine(ClearPdfDiagnostics.AppDataDir, "apryse-license.txt");

        internal static string Status
        {
            get
            {
                EnsureInitialized();
                return status;
            }
        }

        internal static bool IsLicensed
        {
            get { return EnsureInitialized(); }
        }

        /// <summary>
        /// Returns true once initialized. Only the first call tries, so after a missing key or an
        /// exception every later call returns false without retrying, and Status keeps the first
        /// outcome.
        /// </summary>
        internal static bool EnsureInitialized()
        {
            lock (Sync)
            {
                if (initialized)
                    return true;
                if (attempted)
                    return false;
                attempted = true;

                try
                {
                    // Loads the native library before the key is read, so a missing dependency
                    // lands in the catch with the "unavailable" status rather than the no-license
                    // one.
                    pdftron.PDFNetLoader.Instance();
                    string licenseKey = ReadLicenseKey();
                    if (String.IsNullOrWhiteSpace(licenseKey))
                    {
                        status = "Apryse PDFNet dependency present; no license configured.";
                        return false;
                    }

                    // Trim drops surrounding whitespace, such as a newline at the end of the key
                    // file.
                    pdftron.PDFNet.Initialize(licenseKey.Trim());
                    initialized = true;
                    status = "Apryse PDFNet licensed: " + pdftron.PDFNet.GetVersionString();
                    return true;
                }
                catch (Exception ex)
                {
                    status = "Apryse PDFNet license unavailable: " + ex.Message;
                    ClearPdfDiagnostics.Log("warn", "Apryse PDFNet initialization failed", ex.ToString());
                    return false;
                }
            }
        }

        /// <summary>
        /// Checks only that the library loads and reports its version. It leaves the initialized
        /// and attempted flags untouched.
        /// </summary>
        internal static string DependencyStatus()
        {
            try
            {
                pdftron.PDFNetLoader.Instance();
                return "Apryse PDFNet dependency present: " + pdftron.PDFNet.GetVersionString();
            }
            catch (Exception ex)
            {
                return "Apryse PDFNet dependency unavailable: " + ex.Message;
            }
        }

        /// <summary>
        /// The environment variable wins over the file. The key comes back untrimmed, and empty
        /// when neither source has one.
        /// </summary>
        internal static string ReadLicenseKey()
        {
            string fromEnvironment = Environment.GetEnvironmentVariable("CLEARPDF_APRYSE_LICENSE");
            if (!String.IsNullOrWhiteSpace(fromEnvironment))
                return fromEnvironment;
            if (File.Exists(LicensePath))
                return File.ReadAllText(LicensePath, Encoding.UTF8);
            return "";
        }
    }
}
