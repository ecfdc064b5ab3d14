// Stand-in for the MSHTML interop assembly, which is not served here. It declares only the two
// members that ConnectToMovescountView reads. The interface is IDispatch itself, so the cast from
// the browser's document always succeeds on Windows, and title and url carry no DispId: the
// runtime binds them by name through IDispatch.GetIDsOfNames on the real document.
using System.Runtime.InteropServices;

namespace mshtml
{
    [ComImport]
    [Guid("00020400-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface HTMLDocument
    {
        string title { get; }
        string url { get; }
    }
}
