// Example start: plays the SystemLink service host and web server for the service plug-ins beside it.
// Usage: ServiceHost -ai [port]
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.HttpMessages;
using NationalInstruments.Web.ServerConfiguration.Utilities;

// With no arguments the option is "-ai" and the port is 5080. A non-numeric second argument makes
// int.Parse throw before anything starts.
var option = args.Length > 0 ? args[0] : "-ai";
var port = args.Length > 1 ? int.Parse(args[1]) : 5080;
var baseUri = $"http://localhost:{port}/";
WebServerLinkGenerator.WebServerBaseUri = baseUri;

var shutdownEvent = new ManualResetEvent(false);
using var container = new CompositionContainer(new DirectoryCatalog(AppContext.BaseDirectory, "AlarmInstanceService.dll"));
// Registers the shutdown event in the container, so any composed part that imports a
// ManualResetEvent gets this same instance; setting it from anywhere ends the WaitOne below.
container.ComposeExportedValue(shutdownEvent);
// The service is chosen by comparing the "Option" metadata of each exported ManagedServiceBase
// with the option argument, and the first match wins.
var export = container.GetExports<ManagedServiceBase, IDictionary<string, object>>()
    .FirstOrDefault(e => Equals(e.Metadata["Option"], option));
// Exit code 2 means that no export matched the option. Exit code 1, below, means that the service
// was found but reported a configuration error.
if (export == null)
{
    Console.Error.WriteLine($"No service has the option {option}.");
    return 2;
}

var service = export.Value;
// A service that failed to configure is disposed before any listener starts.
if (service.ConfigurationError != null)
{
    Console.Error.WriteLine($"The service could not start: {service.ConfigurationError}");
    service.Dispose();
    return 1;
}

var listener = new HttpListener();
listener.Prefixes.Add(baseUri);
listener.Start();
Console.WriteLine($"Serving {baseUri}nialarm (Ctrl+C stops)");
Console.CancelKeyPress += (sender, e) =>
{
    // Cancelling the default Ctrl+C termination lets the main thread leave WaitOne and run the
    // shutdown steps in order.
    e.Cancel = true;
    shutdownEvent.Set();
};
// Requests are accepted on a background task, and each one is served on its own task, so a slow
// reply does not hold up accepting. The loop ends once the listener stops.
_ = Task.Run(async () =>
{
    while (listener.IsListening)
    {
        var context = await listener.GetContextAsync();
        _ = Task.Run(() => Serve(context));
    }
});

shutdownEvent.WaitOne();
// The listener stops before the service is disposed, so no new request reaches a disposed service.
listener.Stop();
service.Dispose();
return 0;

// Converts the HTTP request into a message-bus HttpRequest and sends it. It waits up to 30 seconds
// and copies the reply's status, headers and body back to the client. The response is closed
// whatever happens.
static void Serve(HttpListenerContext context)
{
    try
    {
        var request = new HttpRequest
        {
            Method = Enum.Parse<HttpMethod>(context.Request.HttpMethod, true),
            Uri = context.Request.Url.PathAndQuery.TrimStart('/'),
            Headers = context.Request.Headers.AllKeys.ToDictionary(k => k, k => context.Request.Headers[k]),
            Body = new StreamReader(context.Request.InputStream).ReadToEnd()
        };
        request.Header.ApiKey = context.Request.Headers["x-ni-api-key"];
        var response = MessageService.Default.Request(request, TimeSpan.FromSeconds(30))?.ToMessage<HttpResponse>();
        // A missing reply, such as after the 30-second timeout, becomes 504 with no headers and an
        // empty body.
        context.Response.StatusCode = (int)(response?.StatusCode ?? HttpStatusCode.GatewayTimeout);
        foreach (var header in response?.Headers ?? new Dictionary<string, string>())
        {
            context.Response.Headers[header.Key] = header.Value;
        }
        var body = Encoding.UTF8.GetBytes(response?.Body ?? string.Empty);
        context.Response.OutputStream.Write(body);
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine($"Could not serve {context.Request.HttpMethod} {context.Request.Url}: {ex.Message}");
        // Any failure, including an HTTP method that Enum.Parse cannot map, is logged and answered
        // with 500.
        context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
    }
    finally
    {
        context.Response.Close();
    }
}
