using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Stubs;
using Xunit;

namespace JalneLin.Tests
{
    /// <summary>
    /// Starts the tag service stand-in on a free port and points the service address and the
    /// cover archive's proxy at it.
    /// </summary>
    public class TagServiceFixture : IDisposable
    {
        private readonly StringWriter log = new StringWriter();
        private readonly TagService tagService;

        public TagServiceFixture()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            tagService = new TagService(port, TextWriter.Synchronized(log));
            Environment.SetEnvironmentVariable("TAGSERVICE_URL", string.Format("http://127.0.0.1:{0}/tagman/v3/", port));
            WebRequest.DefaultWebProxy = new WebProxy(string.Format("http://127.0.0.1:{0}", port));
        }

        /// <summary>
        /// The stand-in's line for the last request it answered.
        /// </summary>
        public string LastRequest
        {
            get
            {
                string[] lines = log.ToString().Trim().Split('\n');
                return lines[lines.Length - 1];
            }
        }

        public void Dispose()
        {
            tagService.Dispose();
        }
    }

    [CollectionDefinition("TagService")]
    public class TagServiceCollection : ICollectionFixture<TagServiceFixture>
    {
    }
}
