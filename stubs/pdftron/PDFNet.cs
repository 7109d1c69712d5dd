// A stand-in for Apryse PDFNet written for this project. Apryse PDFNet is not served here, so
// PDFNet.Initialize refuses every licence key and each other member throws PDFNetException. The
// program reaches those members only behind its licence check, which this stand-in never passes.
using System;
using System.Collections;

namespace pdftron
{
    public static class PDFNetLoader
    {
        // Nothing native is loaded by the stand-in.
        public static void Instance()
        {
        }
    }

    public static class PDFNet
    {
        public static void Initialize(string licenseKey)
        {
            throw Unavailable();
        }

        /// <summary>
        /// Throws here, where PDFNet itself returns its version text.
        /// </summary>
        public static string GetVersionString()
        {
            throw Unavailable();
        }

        internal static Common.PDFNetException Unavailable()
        {
            return new Common.PDFNetException("Apryse PDFNet is not installed here, so no license can be accepted.");
        }
    }
}

namespace pdftron.Common
{
    public class PDFNetException : Exception
    {
        public PDFNetException(string message) : base(message)
        {
        }
    }
}

namespace pdftron.SDF
{
    public class SDFDoc
    {
        /// <summary>
        /// Only e_remove_unused is declared; PDFNet's SaveOptions has further flags.
        /// </summary>
        public enum SaveOptions { e_remove_unused }
    }
}

namespace pdftron.PDF
{
    using pdftron.SDF;

    public class PDFDoc : IDisposable
    {
        public PDFDoc(string path) { throw PDFNet.Unavailable(); }
        public void InitSecurityHandler() { throw PDFNet.Unavailable(); }
        public FieldIterator GetFieldIterator() { throw PDFNet.Unavailable(); }
        public Field GetField(string name) { throw PDFNet.Unavailable(); }
        public void RefreshFieldAppearances() { throw PDFNet.Unavailable(); }
        public void Save(string path, SDFDoc.SaveOptions options) { throw PDFNet.Unavailable(); }
        public void FlattenAnnotations(bool formsOnly) { throw PDFNet.Unavailable(); }
        public Page GetPage(int pageNumber) { throw PDFNet.Unavailable(); }
        public SDFDoc GetSDFDoc() { throw PDFNet.Unavailable(); }
        public int GetPageCount() { throw PDFNet.Unavailable(); }
        public DigitalSignatureField CreateDigitalSignatureField(string name) { throw PDFNet.Unavailable(); }
        public DigitalSignatureFieldIterator GetDigitalSignatureFieldIterator() { throw PDFNet.Unavailable(); }
        /// <summary>
        /// An empty body here, while PDFNet's Dispose frees the native document.
        /// </summary>
        public void Dispose() { }
    }

    public class Field
    {
        /// <summary>
        /// Only two field types are declared; PDFNet's Field.Type has more.
        /// </summary>
        public enum Type { e_text, e_check }
        public bool IsValid() { throw PDFNet.Unavailable(); }
        public new Type GetType() { throw PDFNet.Unavailable(); }
        public string GetName() { throw PDFNet.Unavailable(); }
        public void SetValue(string value) { throw PDFNet.Unavailable(); }
        public void SetValue(bool value) { throw PDFNet.Unavailable(); }
        public bool GetValueAsBool() { throw PDFNet.Unavailable(); }
        public void RefreshAppearance() { throw PDFNet.Unavailable(); }
    }

    public class FieldIterator
    {
        public bool HasNext() { throw PDFNet.Unavailable(); }
        public Field Current() { throw PDFNet.Unavailable(); }
        public void Next() { throw PDFNet.Unavailable(); }
    }

    public class Page
    {
        public bool IsValid() { throw PDFNet.Unavailable(); }
        public double GetPageWidth() { throw PDFNet.Unavailable(); }
        public double GetPageHeight() { throw PDFNet.Unavailable(); }
        public void AnnotPushBack(Annot annotation) { throw PDFNet.Unavailable(); }
        public int GetNumAnnots() { throw PDFNet.Unavailable(); }
        public Annot GetAnnot(int index) { throw PDFNet.Unavailable(); }
        public void AnnotRemove(int index) { throw PDFNet.Unavailable(); }
    }

    public class Rect
    {
        public Rect(double x1, double y1, double x2, double y2) { throw PDFNet.Unavailable(); }
        public void Normalize() { throw PDFNet.Unavailable(); }
    }

    public class ColorPt
    {
        public ColorPt(double x, double y, double z) { throw PDFNet.Unavailable(); }
    }

    public class Annot
    {
        public enum Flag { e_print }
        public void SetCustomData(string key, string value) { throw PDFNet.Unavailable(); }
        public string GetCustomData(string key) { throw PDFNet.Unavailable(); }
        public void SetFlag(Flag flag, bool value) { throw PDFNet.Unavailable(); }
        public bool IsValid() { throw PDFNet.Unavailable(); }
        public void SetContents(string contents) { throw PDFNet.Unavailable(); }
        public void SetColor(ColorPt color, int components) { throw PDFNet.Unavailable(); }
        public void RefreshAppearance() { throw PDFNet.Unavailable(); }
    }

    public class DigitalSignatureField
    {
        public void SetReason(string reason) { throw PDFNet.Unavailable(); }
        public void SetLocation(string location) { throw PDFNet.Unavailable(); }
        public void SetContactInfo(string contactInfo) { throw PDFNet.Unavailable(); }
        public void SignOnNextSave(string pfxPath, string password) { throw PDFNet.Unavailable(); }
        public string GetSignatureName() { throw PDFNet.Unavailable(); }
        public string GetReason() { throw PDFNet.Unavailable(); }
        public bool HasCryptographicSignature() { throw PDFNet.Unavailable(); }
        public VerificationResult Verify(VerificationOptions options) { throw PDFNet.Unavailable(); }
    }

    public class DigitalSignatureFieldIterator
    {
        public bool HasNext() { throw PDFNet.Unavailable(); }
        public DigitalSignatureField Current() { throw PDFNet.Unavailable(); }
        public void Next() { throw PDFNet.Unavailable(); }
    }

    public class VerificationOptions
    {
        public enum SignatureVerificationSecurityLevel { e_maximum }
        public VerificationOptions(SignatureVerificationSecurityLevel level) { throw PDFNet.Unavailable(); }
    }

    public class VerificationResult
    {
        public bool GetVerificationStatus() { throw PDFNet.Unavailable(); }
        public string GetDigestStatusAsString() { throw PDFNet.Unavailable(); }
        public string GetTrustStatusAsString() { throw PDFNet.Unavailable(); }
        public string GetDocumentStatusAsString() { throw PDFNet.Unavailable(); }
    }

    public class TextSearch : IDisposable
    {
        public enum SearchMode { e_highlight }
        public enum ResultCode { e_found }
        public TextSearch() { throw PDFNet.Unavailable(); }
        public bool Begin(PDFDoc document, string pattern, int mode, int startPage, int endPage) { throw PDFNet.Unavailable(); }
        public ResultCode Run(ref int pageNumber, ref string resultString, ref string ambientString, Highlights highlights) { throw PDFNet.Unavailable(); }
        /// <summary>
        /// As with the other Dispose methods here, nothing is freed, unlike PDFNet, where these
        /// wrap native objects.
        /// </summary>
        public void Dispose() { }
    }

    public class Highlights : IDisposable
    {
        public Highlights() { throw PDFNet.Unavailable(); }
        public void Begin(PDFDoc document) { throw PDFNet.Unavailable(); }
        public bool HasNext() { throw PDFNet.Unavailable(); }
        public int GetCurrentPageNumber() { throw PDFNet.Unavailable(); }
        public double[] GetCurrentQuads() { throw PDFNet.Unavailable(); }
        public void Next() { throw PDFNet.Unavailable(); }
        public void Dispose() { }
    }

    public static class Redactor
    {
        public class Redaction
        {
            public Redaction(int pageNumber, Rect area, bool negative, string text) { throw PDFNet.Unavailable(); }
        }

        public class Appearance
        {
            public bool UseOverlayText;
            public bool RedactionOverlay;
            public Appearance() { throw PDFNet.Unavailable(); }
        }

        public static void Redact(PDFDoc document, ArrayList redactions, Appearance appearance) { throw PDFNet.Unavailable(); }
    }

    public class Font
    {
        public enum StandardType1Font { e_helvetica }
        public static Font Create(PDFDoc document, StandardType1Font type) { throw PDFNet.Unavailable(); }
    }

    public class ElementBuilder : IDisposable
    {
        public ElementBuilder() { throw PDFNet.Unavailable(); }
        public Element CreateTextBegin(Font font, double fontSize) { throw PDFNet.Unavailable(); }
        public Element CreateUnicodeTextRun(string text) { throw PDFNet.Unavailable(); }
        public Element CreateTextEnd() { throw PDFNet.Unavailable(); }
        public void Dispose() { }
    }

    public class ElementWriter : IDisposable
    {
        public enum WriteMode { e_overlay }
        public ElementWriter() { throw PDFNet.Unavailable(); }
        public void Begin(Page page, WriteMode mode, bool flatten) { throw PDFNet.Unavailable(); }
        public void WriteElement(Element element) { throw PDFNet.Unavailable(); }
        public void End() { throw PDFNet.Unavailable(); }
        public void Dispose() { }
    }

    public class Element
    {
        public void SetTextMatrix(double a, double b, double c, double d, double h, double v) { throw PDFNet.Unavailable(); }
        public GState GetGState() { throw PDFNet.Unavailable(); }
    }

    public class GState
    {
        public void SetFillColor(ColorPt color) { throw PDFNet.Unavailable(); }
    }
}

namespace pdftron.PDF.Annots
{
    using pdftron.SDF;

    public class Text : Annot
    {
        public enum Icon { e_Note }
        public static Text Create(SDFDoc document, Rect position, string contents) { throw PDFNet.Unavailable(); }
        public void SetIcon(Icon icon) { throw PDFNet.Unavailable(); }
        public void SetOpen(bool open) { throw PDFNet.Unavailable(); }
    }

    public class FreeText : Annot
    {
        public static FreeText Create(SDFDoc document, Rect position) { throw PDFNet.Unavailable(); }
        public void SetInteriorColor(ColorPt color, int components) { throw PDFNet.Unavailable(); }
        public void SetFontSize(double size) { throw PDFNet.Unavailable(); }
    }

    public class RubberStamp : Annot
    {
        public enum Icon { e_Draft }
        public static RubberStamp Create(SDFDoc document, Rect position, Icon icon) { throw PDFNet.Unavailable(); }
    }

    public class SignatureWidget : Annot
    {
        public static SignatureWidget Create(PDFDoc document, Rect position, DigitalSignatureField field) { throw PDFNet.Unavailable(); }
    }
}
