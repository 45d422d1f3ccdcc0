/*
 * Checks ProcessUtilities.ExecuteWithPolicy against a real HttpListener on a free loopback port.
 * The constructor picks the port, starts the listener and writes a small temporary audio file, and
 * Dispose closes the listener and deletes the file. Each test starts Serve with a script of status
 * codes, sends one multipart upload through the method with a Polly policy, then checks the final
 * response and the request bodies the listener received.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Polly;
using Polly.Retry;
using RestSharp;
using Trunking_Recorder;
using Xunit;

namespace TrunkingRecorder.Tests
{
    /// <summary>
    /// ProcessUtilities.ExecuteWithPolicy, which every call upload request goes through, against a local HTTP listener.
    /// </summary>
    public class CallUploadRetryTests : IDisposable
    {
        private readonly HttpListener Listener = new HttpListener();
        private readonly string URL;
        private readonly string AudioFile = Path.Combine(Path.GetTempPath(), "tr-upload-" + Guid.NewGuid().ToString("N") + ".mp3");
        /// <summary>
        /// Retries only on 503, at most twice with no wait, so there are three attempts at most.
        /// For 503, 503, 200 the third attempt returns 200. For three 503s the last 503 response is
        /// returned rather than an exception.
        /// </summary>
        private readonly RetryPolicy<RestResponse> Policy503 = Policy.HandleResult<RestResponse>(r => r.StatusCode == HttpStatusCode.ServiceUnavailable).WaitAndRetry(2, n => TimeSpan.Zero);

        public CallUploadRetryTests()
        {
            // Binding to port 0 makes the OS choose an unused loopback port, which is read back
            // and released so the HttpListener prefix can use it.
            TcpListener FreePort = new TcpListener(IPAddress.Loopback, 0);
            FreePort.Start();
            URL = $"http://127.0.0.1:{((IPEndPoint)FreePort.LocalEndpoint).Port}/api/callupload/";
            FreePort.Stop();
            Listener.Prefixes.Add(URL);
            Listener.Start();
            File.WriteAllText(AudioFile, "call audio bytes");
        }

        public void Dispose()
        {
            Listener.Close();
            File.Delete(AudioFile);
        }

        // Answers each request with the next status code and returns the bodies received
        private Task<List<string>> Serve(params int[] StatusCodes)
        {
            // Runs on a pool thread because GetContext blocks until a request arrives. The task
            // completes only after one request per status code, so callers race it against a delay
            // rather than waiting on it alone.
            return Task.Run(() =>
            {
                List<string> Bodies = new List<string>();
                foreach (int StatusCode in StatusCodes)
                {
                    HttpListenerContext Context = Listener.GetContext();
                    using (StreamReader Reader = new StreamReader(Context.Request.InputStream))
                    {
                        // The full body of every attempt is kept so the tests can check that the
                        // file content was sent each time.
                        Bodies.Add(Reader.ReadToEnd());
                    }
                    Context.Response.StatusCode = StatusCode;
                    Context.Response.Close();
                }
                return Bodies;
            });
        }

        private RestRequest Upload()
        {
            // Multipart form data is forced so the file field and the key field go in one
            // multipart body, with a 10000 ms timeout.
            RestRequest request = new RestRequest { Timeout = 10000, Method = Method.Post, AlwaysMultipartFormData = true };
            request.AddParameter("key", "secret");
            request.AddFile("audio", AudioFile, null);
            return request;
        }

        [Fact]
        public async Task RetriedRequestSendsTheFileAgainUntilItSucceeds()
        {
            Task<List<string>> Server = Serve(503, 503, 200);

            RestResponse response = ProcessUtilities.ExecuteWithPolicy(new RestClient(URL), Upload(), CancellationToken.None, Policy503);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // If fewer than three requests reached the listener, Server stays blocked and loses
            // the race against the 10 s delay, failing here instead of hanging.
            Assert.Same(Server, await Task.WhenAny(Server, Task.Delay(10000)));
            List<string> Bodies = await Server;
            // Three bodies are the first attempt plus two retries.
            Assert.Equal(3, Bodies.Count);
            Assert.All(Bodies, Body => Assert.Contains("call audio bytes", Body));
        }

        [Fact]
        public async Task GivesTheLastReplyWhenRetriesRunOut()
        {
            Task<List<string>> Server = Serve(503, 503, 503);

            RestResponse response = ProcessUtilities.ExecuteWithPolicy(new RestClient(URL), Upload(), CancellationToken.None, Policy503);

            Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
            // Confirms the listener served all three scripted 503s, so both retries were used.
            Assert.Same(Server, await Task.WhenAny(Server, Task.Delay(10000)));
        }

        [Fact]
        public async Task CancelledTokenSendsNothing()
        {
            CancellationTokenSource tokenSource = new CancellationTokenSource();
            tokenSource.Cancel();
            Task<List<string>> Server = Serve(200);

            // The token is cancelled before the call, so it must throw before any request is sent.
            Assert.ThrowsAny<OperationCanceledException>(() => ProcessUtilities.ExecuteWithPolicy(new RestClient(URL), Upload(), tokenSource.Token, Policy503));
            // After 500 ms the server task must still be waiting for its single request, which
            // shows nothing reached the listener.
            Assert.NotSame(Server, await Task.WhenAny(Server, Task.Delay(500)));
        }
    }
}
