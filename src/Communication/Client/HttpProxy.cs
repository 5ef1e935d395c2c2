using System;
using System.Net;
using Awesome.Communication.Messages;
using Awesome.Helper;

namespace Awesome.Communication.Client
{
    /// <summary>
    /// Passes an HTTP request from the server on to a local visu URL and hands the response, or the
    /// failure, back to the adapter.
    /// </summary>
    internal class HttpProxy
    {
        private CloudAdapter _adapter;
        private CloudAdapter.PendingHttpRequest _state;
        private HttpWebRequest _request;

        public static void Start(string uri, HttpMessage message, CloudAdapter adapter)
        {
            // As in AdapterSettings.TryParseLocalVisuUrl, a URL without a scheme is taken as http.
            var baseUri = new Uri(uri.StartsWith("http") ? uri : "http://" + uri);

            var proxy = new HttpProxy();
            proxy._adapter = adapter;
            proxy._state.MessageNumber = message.MessageNumber;
            proxy._request = new HttpReader(message.Stream).ReadRequest(baseUri);
            proxy._request.BeginGetResponse(proxy.OnResponse, null);
        }

        private void OnResponse(IAsyncResult result)
        {
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)_request.EndGetResponse(result);
            }
            catch (Exception ex)
            {
                // An error status still comes with a response, which is passed on as it is.
                var webException = ex as WebException;
                response = webException == null ? null : webException.Response as HttpWebResponse;
                if (response == null)
                {
                    Log.Warn("Error sending HttpRequest to {0}", ex, _request.RequestUri);
                    _adapter.SendHttpError(_state, ex);
                    return;
                }
            }

            using (response)
            {
                _adapter.SendHttpResponse(response, _state);
            }
        }
    }
}
