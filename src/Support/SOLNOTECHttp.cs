/*
 * A small synchronous HTTP client over HttpClient. Link sets the base address, the try time (the
 * whole request's timeout) and the content type the server is asked to answer in. postString
 * posts a text body to a path under the base and returns the reply's text; afterwards Answered,
 * Status, Succeeded and NoAnswerReason tell what happened. AddBearerAuthentication makes later
 * posts carry an Authorization: Bearer header.
 */
#region using

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

#endregion

namespace SOLNOTEC.Support
{
    // SOLNOTECHttp - posts text to one server and reads the answer
    public class SOLNOTECHttp : IDisposable
    {
        #region Properties

        // onConsole - progress messages
        public Action<string> onConsole;

        // onException - a failure that is not a plain missing answer
        public Action<string, Exception> onException;

        // Answered - the last post got an HTTP answer, whatever its status
        public bool Answered { get; private set; }

        // Status - the HTTP status of the last answer; 0 when there was none
        public int Status { get; private set; }

        // Succeeded - the last answer had a 2xx status
        public bool Succeeded { get; private set; }

        // NoAnswerReason - why the last post got no answer (e.g. ConnectionRefused, timed out)
        public string NoAnswerReason { get; private set; } = string.Empty;

        private readonly bool _useCookies;
        private readonly bool _keepAlive;
        private HttpClient _client;

        /// <summary>
        /// Read by each post, so a token set from another thread applies to the next request.
        /// </summary>
        private volatile string _bearer;

        // useCookies - keep cookies the server sets and send them back
        // keepAlive - keep the connection open between posts
        public SOLNOTECHttp(bool useCookies, bool keepAlive)
        {
            _useCookies = useCookies;
            _keepAlive = keepAlive;
        }

        #endregion
        #region Methods

        // Link - set the server, the try time in seconds and the content type to accept
        public void Link(string baseAddress, int tryTimeSeconds, string contentType)
        {
            onConsole?.Invoke( "[SOLNOTECHttp] -- Link: " + baseAddress );

            _client?.Dispose();
            _client = new HttpClient( new SocketsHttpHandler { UseCookies = _useCookies } );
            _client.BaseAddress = new Uri( baseAddress );
            _client.Timeout = TimeSpan.FromSeconds( tryTimeSeconds );
            _client.DefaultRequestHeaders.Accept.ParseAdd( contentType );
        }

        // AddBearerAuthentication - later posts send Authorization: Bearer token
        public void AddBearerAuthentication(string token)
        {
            onConsole?.Invoke( "[SOLNOTECHttp] -- AddBearerAuthentication" );

            _bearer = token;
        }

        // postString - post body to path and return the answer's text, or null without an answer
        //   headers - extra request headers, may be null
        public string postString(string path, string body, IDictionary<string, string> headers, string contentType)
        {
            onConsole?.Invoke( "[SOLNOTECHttp] -- postString: " + path );

            Answered = false;
            Status = 0;
            Succeeded = false;
            NoAnswerReason = string.Empty;
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage( HttpMethod.Post, path ))
                {
                    request.Content = new StringContent( body, Encoding.UTF8, contentType );
                    request.Headers.ConnectionClose = !_keepAlive;
                    string bearer = _bearer;
                    if (bearer != null) { request.Headers.Authorization = new AuthenticationHeaderValue( "Bearer", bearer ); }
                    if (headers != null)
                    {
                        foreach (KeyValuePair<string, string> header in headers) { request.Headers.TryAddWithoutValidation( header.Key, header.Value ); }
                    }

                    using (HttpResponseMessage response = _client.Send( request ))
                    {
                        Answered = true;
                        Status = (int)response.StatusCode;
                        Succeeded = response.IsSuccessStatusCode;
                        // The body was already read within the try time, so this does not block.
                        string reply = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        onConsole?.Invoke( "[SOLNOTECHttp] -- postString: " + Status + " " + reply );
                        return reply;
                    }
                }
            }
            catch (TaskCanceledException)
            {
                NoAnswerReason = "timed out";
            }
            catch (HttpRequestException e)
            {
                NoAnswerReason = (e.InnerException as SocketException)?.SocketErrorCode.ToString() ?? e.Message;
            }
            catch (Exception e)
            {
                NoAnswerReason = e.Message;
                onException?.Invoke( "[SOLNOTECHttp] -- postString", e );
            }
            onConsole?.Invoke( "[SOLNOTECHttp] -- postString: no answer, " + NoAnswerReason );
            return null;
        }

        // Dispose - close the connections
        public void Dispose()
        {
            onConsole?.Invoke( "[SOLNOTECHttp] -- Dispose" );

            _client?.Dispose();
        }

        #endregion
    }
}
