/*
 * Decides whether a server is reachable in two stages. First, wininet's offline flag is checked.
 * Then an asynchronous request goes to the scheme and authority of the given URL, and
 * CheckIfServerRespondsOK blocks on the static allDone event until a callback sets it or the
 * request's timeout passes. RespCallback records the HTTP status and starts reading the body, and
 * ReadCallBack keeps reading until the end of the stream before setting the event. The event and
 * State are static, so each call replaces the ones used by the previous call.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace GUI
{
    /// <summary>
    /// Checks whether the machine is online and whether a server answers with a good HTTP status.
    /// </summary>
    public class NetworkConnectionHelper
    {
        private const int BUFFER_SIZE = 1024;

        /// <summary>
        /// Set by the callbacks when a response fails or its body has been fully read.
        /// CheckIfServerRespondsOK waits on it.
        /// </summary>
        private static ManualResetEvent allDone = new ManualResetEvent(false);

        /// <summary>
        /// Has the same shape as CheckIfServerRespondsOK.
        /// </summary>
        public delegate bool AsyncMethodCaller(string server);

        [Flags]
        private enum ConnectionStatusEnum : int
        {
            INTERNET_CONNECTION_MODEM = 1,
            INTERNET_CONNECTION_LAN = 2,
            INTERNET_CONNECTION_PROXY = 4,
            INTERNET_RAS_INSTALLED = 16,
            INTERNET_CONNECTION_OFFLINE = 32,
            INTERNET_CONNECTION_CONFIGURED = 64,
        }

        [DllImport("wininet", EntryPoint = "InternetGetConnectedState", CharSet = CharSet.Auto)]
        private static extern bool InternetGetConnectedState(ref ConnectionStatusEnum flags, int dw);

        public static RequestState State { get; private set; }

        private static bool IsNetworkConnected()
        {
            ConnectionStatusEnum flags = 0;
            InternetGetConnectedState(ref flags, 0);
            // Only the offline bit is tested, and the API's return value is ignored. If the call
            // leaves the flags at 0, the machine counts as connected.
            return (flags & ConnectionStatusEnum.INTERNET_CONNECTION_OFFLINE) == 0;
        }

        /// <summary>
        /// Only 200, 301 and 302 are good. Every other code, including 0, is not.
        /// </summary>
        private static bool IsHttpStatusCodeGood(int statusCode)
        {
            switch (statusCode)
            {
                case 200:
                case 301:
                case 302:
                    return true;
                case 404:
                case 410:
                case 503:
                    return false;
                default:
                    return false;
            }
        }

        public bool CheckIfServerRespondsOK(string server)
        {
            if (server == null)
            {
                throw new ArgumentNullException("server");
            }

            // A fresh, unsignalled event is created on each call, before the offline early return.
            allDone = new ManualResetEvent(false);

            if (!IsNetworkConnected())
            {
                return false;
            }

            try
            {
                Uri serverUri = new Uri(server);
                string authority = serverUri.GetLeftPart(UriPartial.Authority);
                WebRequest request = WebRequest.Create(authority);
                // The state is created before BeginGetResponse so that RespCallback receives it
                // through AsyncState.
                State = new RequestState { Request = request, OperationNotComplete = true };
                request.BeginGetResponse(RespCallback, State);
                // The asynchronous request ignores its Timeout, so the wait applies it.
                if (!allDone.WaitOne(request.Timeout))
                {
                    request.Abort();
                }
                // The operation is marked finished whether the wait succeeded or timed out.
                State.OperationNotComplete = false;
            }
            catch (Exception)
            {
                // This catch handles exceptions from parsing the URI, creating the request or
                // starting it.
                if (State != null)
                {
                    State.OperationNotComplete = false;
                }
                return false;
            }

            // If the request failed, StatusCode is still its default of 0, which counts as not
            // good.
            return IsHttpStatusCodeGood((int)State.StatusCode);
        }

        /// <summary>
        /// EndGetResponse throws for HTTP error statuses such as 404. In that case StatusCode stays
        /// 0 and the check reports false. A non-HTTP response also fails the cast and takes the
        /// same path.
        /// </summary>
        private static void RespCallback(IAsyncResult ar)
        {
            RequestState state = (RequestState)ar.AsyncState;
            WebRequest request = state.Request;
            WebResponse response = null;

            try
            {
                response = request.EndGetResponse(ar);
                state.StatusCode = ((HttpWebResponse)response).StatusCode;
            }
            catch (Exception)
            {
                allDone.Set();
            }

            if (response != null)
            {
                // After a successful response, the event is set only once the body has been read
                // to its end, not here.
                Stream responseStream = response.GetResponseStream();
                state.ResponseStream = responseStream;
                if (responseStream != null)
                {
                    responseStream.BeginRead(state.BufferRead, 0, BUFFER_SIZE, ReadCallBack, state);
                }
            }
        }

        private static void ReadCallBack(IAsyncResult asyncResult)
        {
            RequestState state = (RequestState)asyncResult.AsyncState;
            Stream responseStream = state.ResponseStream;
            int bytesRead;
            try
            {
                bytesRead = responseStream.EndRead(asyncResult);
            }
            catch (Exception)
            {
                // A dropped connection ends the check with the status that came with the headers.
                responseStream.Close();
                allDone.Set();
                return;
            }

            // Keeps reading in chunks of up to 1024 bytes until end of stream; bytes are decoded
            // as ASCII into RequestData. The status was taken with the headers in RespCallback.
            if (bytesRead > 0)
            {
                state.RequestData.Append(Encoding.ASCII.GetString(state.BufferRead, 0, bytesRead));
                responseStream.BeginRead(state.BufferRead, 0, BUFFER_SIZE, ReadCallBack, state);
                return;
            }

            // When the stream is exhausted, it is closed and the waiting CheckIfServerRespondsOK
            // is released.
            responseStream.Close();
            allDone.Set();
        }
    }
}
