/*
 * Six values naming pending edit kinds; None is zero, the default.
 */
namespace ClearPdf.Windows {
    internal enum PendingEditMode {
        None,
        Text,
        Signature,
        Image,
        TextField,
        CheckBox
    }
}
