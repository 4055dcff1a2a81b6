namespace TALRORO.DriveMapping.Code
{
    /// <summary>
    /// Puts text on the clipboard, retrying while another program holds it open (WPF's
    /// Clipboard.SetText throws then).
    /// </summary>
    public static class NativeClipboard
    {
        /// <summary>
        /// Retries for about a second; null puts an empty text.
        /// </summary>
        public static void SetText(string text)
        {
            System.Windows.Forms.Clipboard.SetDataObject(text ?? "", true, 10, 100);
        }
    }
}
