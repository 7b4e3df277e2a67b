using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using BinaryDataManager.Misc;

namespace BinaryDataManager.Util
{
    public enum HttpResponseType
    {
        None,
        Text,
        Json,
        Document,
        RawData
    }

    /// <summary>
    /// Receives control once an HTTP response is ready.
    /// </summary>
    interface OnResponseCallback
    {
        void onHttpResponse();
    }

    /// <summary>
    /// Sends one download request at a time over System.Net.Http and keeps its response.
    /// </summary>
    public class BinaryAsyncHttpClient
    {
        private static readonly HttpClient client = new HttpClient();
        private readonly string blobId;
        private HttpRequestMessage request;
        private byte[] responseBody;

        public BinaryAsyncHttpClient(string blobId)
        {
            this.blobId = blobId;
        }

        /// <summary>
        /// The last response; with no connection its status is 0 and ReasonPhrase holds the failure.
        /// </summary>
        public HttpResponseMessage ResponseMessage { get; private set; }

        public void CreateRequest(string url, string method, string body)
        {
            request = new HttpRequestMessage(new HttpMethod(method.ToUpperInvariant()), url);
            if (body != null)
            {
                request.Content = new StringContent(body);
            }
        }

        /// <summary>
        /// Adds the headers to the request; a header whose value is null is not sent.
        /// </summary>
        public void SetHeaders(Dictionary<string, string> headers)
        {
            foreach (KeyValuePair<string, string> header in headers.Where(header => header.Value != null))
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        /// <summary>
        /// Sends the request and waits for the response.
        /// </summary>
        public void SendRequest()
        {
            responseBody = null;
            try
            {
                ResponseMessage = client.Send(request, HttpCompletionOption.ResponseContentRead);
            }
            catch (HttpRequestException e)
            {
                BinaryLogger.getSharedInstance.LogError("[BinaryAsyncHttpClient] request for blobId " + blobId + " failed: " + e.Message);
                ResponseMessage = new HttpResponseMessage(0) { ReasonPhrase = e.Message.Replace('\r', ' ').Replace('\n', ' ') };
            }
        }

        /// <summary>
        /// The response body's bytes, read once per response.
        /// </summary>
        public byte[] GetResponse()
        {
            if (responseBody == null)
            {
                responseBody = ResponseMessage.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            }
            return responseBody;
        }

        public int GetStatusCode()
        {
            return (int)ResponseMessage.StatusCode;
        }

        /// <summary>
        /// The named response or content header, in any case; null when the response has none.
        /// </summary>
        public string getResponseHeader(string name)
        {
            IEnumerable<string> values;
            if (ResponseMessage.Headers.TryGetValues(name, out values) || ResponseMessage.Content.Headers.TryGetValues(name, out values))
            {
                return string.Join(",", values);
            }
            return null;
        }

        public void Dispose()
        {
            ResponseMessage?.Dispose();
            request?.Dispose();
        }
    }
}
