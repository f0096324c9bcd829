// Stand-in for Microsoft.Owin.Hosting and the server of Microsoft.Owin.Host.HttpListener, which the NuGet registry
// here does not serve: it builds the application's Startup and serves it with System.Net.HttpListener.
using Microsoft.Owin.Builder;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Owin.Hosting
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public static class WebApp
    {
        // The startup class is the one named Startup in the namespace named after its assembly.
        public static IDisposable Start(string url)
        {
            // Only a Startup in the namespace named after its assembly is found here, and a
            // missing one throws from First, whereas Katana also honours the OwinStartup
            // attribute, the owin:appStartup setting and a Startup in the global namespace.
            Type startup = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(a.GetName().Name + ".Startup")).First(t => t != null);
            var app = new AppBuilder();
            var server = new Server();
            app.Properties["host.OnAppDisposing"] = server.Disposing.Token;
            startup.GetMethod("Configuration").Invoke(Activator.CreateInstance(startup), new object[] { app });
            server.Listen(url.TrimEnd('/') + "/", (AppFunc)app.Build(typeof(AppFunc)));
            return server;
        }
    }

    internal class Server : IDisposable
    {
        public readonly CancellationTokenSource Disposing = new CancellationTokenSource();
        private readonly HttpListener m_Listener = new HttpListener();

        // Starts listening before it returns, so that a port in use fails the start.
        public void Listen(string prefix, AppFunc app)
        {
            m_Listener.Prefixes.Add(prefix);
            m_Listener.Start();
            Accept(new Uri(prefix).AbsolutePath.TrimEnd('/'), app);
        }

        private async void Accept(string pathBase, AppFunc app)
        {
            while (!Disposing.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    context = await m_Listener.GetContextAsync();
                }
                catch (Exception) when (Disposing.IsCancellationRequested)
                {
                    return;
                }
                Serve(context, pathBase, app);
            }
        }

        private async void Serve(HttpListenerContext context, string pathBase, AppFunc app)
        {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            var requestHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in request.Headers)
            {
                requestHeaders[name] = request.Headers.GetValues(name);
            }
            var responseHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            // The environment lacks keys the OWIN spec requires of a server, such as owin.Version,
            // owin.RequestScheme and owin.RequestProtocol, and owin.CallCancelled is the server's
            // shutdown token rather than one tied to this request's connection.
            var env = new Dictionary<string, object>
            {
                ["owin.RequestMethod"] = request.HttpMethod,
                ["owin.RequestPathBase"] = pathBase,
                ["owin.RequestPath"] = request.Url.AbsolutePath.Substring(pathBase.Length),
                ["owin.RequestQueryString"] = request.Url.Query.TrimStart('?'),
                ["owin.RequestHeaders"] = requestHeaders,
                ["owin.RequestBody"] = request.InputStream,
                ["owin.ResponseHeaders"] = responseHeaders,
                ["owin.ResponseStatusCode"] = 200,
                ["owin.CallCancelled"] = Disposing.Token,
            };
            var body = new ResponseBody(response.OutputStream, () =>
            {
                response.StatusCode = (int)env["owin.ResponseStatusCode"];
                response.SendChunked = !responseHeaders.ContainsKey("Content-Length");
                foreach (var header in responseHeaders)
                {
                    switch (header.Key.ToLowerInvariant())
                    {
                        case "content-length":
                            response.ContentLength64 = long.Parse(header.Value[0]);
                            break;
                        case "content-type":
                            response.ContentType = header.Value[0];
                            break;
                        default:
                            Array.ForEach(header.Value, value => response.Headers.Add(header.Key, value));
                            break;
                    }
                }
            });
            env["owin.ResponseBody"] = body;
            try
            {
                await app(env);
            }
            catch (Exception)
            {
                env["owin.ResponseStatusCode"] = 500;
            }
            body.Flush();
            response.Close();
        }

        public void Dispose()
        {
            Disposing.Cancel();
            m_Listener.Close();
        }
    }

    // Sends the status and headers before the first byte of the body.
    internal class ResponseBody : Stream
    {
        private readonly Stream m_Inner;
        private Action m_SendHeaders;

        public ResponseBody(Stream inner, Action sendHeaders)
        {
            m_Inner = inner;
            m_SendHeaders = sendHeaders;
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => Length; set => SetLength(value); }

        public override void Flush()
        {
            SendHeaders();
            m_Inner.Flush();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            SendHeaders();
            m_Inner.Write(buffer, offset, count);
        }

        private void SendHeaders() => Interlocked.Exchange(ref m_SendHeaders, null)?.Invoke();

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
