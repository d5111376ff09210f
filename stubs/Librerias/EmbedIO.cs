// Stand-in for the EmbedIO web server library (not served by NuGet): only the members the service
// calls. It serves on System.Net.HttpListener, runs the POST handler for each request, then answers it.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace EmbedIO
{
    public enum HttpListenerMode { EmbedIO, Microsoft }

    public interface IHttpContext
    {
        TextReader OpenRequestText();
    }

    public class WebServerOptions
    {
        internal string UrlPrefix;

        public WebServerOptions WithUrlPrefix(string urlPrefix) { UrlPrefix = urlPrefix; return this; }

        /// <summary>
        /// The mode is ignored: this stub always serves on System.Net.HttpListener, whereas EmbedIO
        /// uses the mode to choose between its own listener and Microsoft's.
        /// </summary>
        public WebServerOptions WithMode(HttpListenerMode mode) { return this; }
    }

    public class WebServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private Func<IHttpContext, Task> postHandler;

        public WebServer(Func<WebServerOptions, WebServerOptions> configure)
        {
            listener.Prefixes.Add(configure(new WebServerOptions()).UrlPrefix);
        }

        public WebServer OnPost(Func<IHttpContext, Task> handler) { postHandler = handler; return this; }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync().ConfigureAwait(false); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Answer(context));
                }
            });
        }

        private async Task Answer(HttpListenerContext context)
        {
            try
            {
                if (context.Request.HttpMethod == "POST" && postHandler != null)
                    await postHandler(new Context(context)).ConfigureAwait(false);
                context.Response.StatusCode = 200;
            }
            catch (Exception e)
            {
                Console.WriteLine("EmbedIO: " + e.Message);
                context.Response.StatusCode = 500;
            }
            context.Response.Close();
        }

        public void Dispose()
        {
            if (listener.IsListening) listener.Stop();
            listener.Close();
        }

        private class Context : IHttpContext
        {
            private readonly HttpListenerContext context;
            public Context(HttpListenerContext context) { this.context = context; }
            public TextReader OpenRequestText() => new StreamReader(context.Request.InputStream, context.Request.ContentEncoding);
        }
    }
}

namespace EmbedIO.Routing
{
    /// <summary>The service imports this namespace but routes nothing: only a placeholder so the namespace exists.</summary>
    public enum HttpVerbs { Post }
}
