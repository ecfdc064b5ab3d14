/*
 * Holds the data shared between NetworkConnectionHelper's request and read callbacks.
 */
using System.IO;
using System.Net;
using System.Text;

namespace GUI
{
    /// <summary>
    /// State passed along an asynchronous web request.
    /// </summary>
    public class RequestState
    {
        /// <summary>
        /// Matches NetworkConnectionHelper.BUFFER_SIZE, which reads up to this many bytes into
        /// BufferRead at a time.
        /// </summary>
        private const int BufferSize = 1024;

        public bool OperationNotComplete;
        public StringBuilder RequestData;
        public byte[] BufferRead;
        public WebRequest Request;
        public Stream ResponseStream;
        /// <summary>
        /// Stays at its default of 0 until a response is received, and 0 counts as a failed check.
        /// </summary>
        public HttpStatusCode StatusCode;

        public RequestState()
        {
            BufferRead = new byte[BufferSize];
            RequestData = new StringBuilder(string.Empty);
            Request = null;
            ResponseStream = null;
        }
    }
}
