// Shared HTTP loop of the stand-ins: a loopback HttpListener answering JSON from a handler.
using System.Net;
using System.Text;
using System.Text.Json;

namespace EvleVex.Stubs;

public static class HttpStub
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static IDisposable Serve(string prefix, Func<HttpListenerRequest, string, (int Status, object Body)> handle)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                using var reader = new StreamReader(context.Request.InputStream);
                (int status, object body) = handle(context.Request, await reader.ReadToEndAsync());
                byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body, Json));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
        return listener;
    }
}
