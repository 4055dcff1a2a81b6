/*
 * Handler signature for an HTML document's readystatechange event; the event object arrives as a
 * COM interface.
 */
using System.Runtime.InteropServices;

namespace mshtml
{
    [TypeIdentifier("3050f1c5-98b5-11cf-bb82-00aa00bdce0b", "mshtml.HTMLDocumentEvents2_onreadystatechangeEventHandler")]
    public delegate void HTMLDocumentEvents2_onreadystatechangeEventHandler([In][MarshalAs(UnmanagedType.Interface)] IHTMLEventObj pEvtObj);
}
