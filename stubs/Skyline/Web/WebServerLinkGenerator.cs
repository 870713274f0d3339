// Stand-in for the SystemLink platform (web server configuration); written from this project's callers.
using System;
using System.Threading.Tasks;

namespace NationalInstruments.Web.ServerConfiguration.Utilities
{
    public interface IWebServerLinkGenerator
    {
        Task<string> GetWebServerBaseUriAsync();
    }

    public class WebServerLinkGenerator : IWebServerLinkGenerator, IDisposable
    {
        /// <summary>
        /// The address the web server (the example host) serves, e.g. "http://localhost:5080/"; null when none runs.
        /// </summary>
        public static string WebServerBaseUri { get; set; }

        public Task<string> GetWebServerBaseUriAsync() => Task.FromResult(WebServerBaseUri);

        public void Dispose()
        {
        }
    }
}
