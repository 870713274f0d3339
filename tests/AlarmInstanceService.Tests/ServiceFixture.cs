using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MongoDB.Driver;
using NationalInstruments.Skyline.Alarms;
using Newtonsoft.Json.Linq;
using Xunit;

// The service, the bus and the notification stand-in are process-wide: run one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlarmInstanceService.Tests
{
    /// <summary>
    /// Starts the MongoDB stand-in on a free port, points the configuration stand-in at a config folder
    /// that names that port and creates the service as the host does.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        private readonly Process _mongod;

        public ServiceFixture()
        {
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "AlarmInstanceService.sln")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar)) ?? throw new InvalidOperationException("No AlarmInstanceService.sln above the test binaries.");
            }

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var listening = new ManualResetEventSlim();
            _mongod = new Process
            {
                StartInfo = new ProcessStartInfo("node") { ArgumentList = { Path.Combine(root, "stubs", "mongod", "server.js"), Port.ToString() }, RedirectStandardOutput = true, UseShellExecute = false }
            };
            _mongod.OutputDataReceived += (sender, e) =>
            {
                if (e.Data?.Contains("listening") == true)
                {
                    listening.Set();
                }
            };
            _mongod.Start();
            _mongod.BeginOutputReadLine();
            Assert.True(listening.Wait(TimeSpan.FromSeconds(20)), "The MongoDB stand-in did not start.");

            var config = JObject.Parse(File.ReadAllText(Path.Combine(root, "src", "Config", "AlarmInstance.json")));
            config["AlarmInstance"]["Mongo.Port"] = Port.ToString();
            ConfigDir = Directory.CreateTempSubdirectory("alarm-tests-").FullName;
            File.WriteAllText(Path.Combine(ConfigDir, "AlarmInstance.json"), config.ToString());
            Environment.SetEnvironmentVariable("SKYLINE_CONFIG_DIR", ConfigDir);

            Mongo = new MongoClient($"mongodb://nialarms:nialarms-password@127.0.0.1:{Port}");
            Restart();
        }

        public int Port { get; }

        public string ConfigDir { get; }

        public MongoClient Mongo { get; }

        public NationalInstruments.Skyline.Alarms.AlarmInstanceService Service { get; private set; }

        /// <summary>
        /// Disposes the running service (if any) and starts a new one on the same database.
        /// </summary>
        public void Restart()
        {
            Service?.Dispose();
            Service = new NationalInstruments.Skyline.Alarms.AlarmInstanceService(new ManualResetEvent(false));
            Assert.Null(Service.ConfigurationError);
        }

        public void Dispose()
        {
            Service?.Dispose();
            _mongod.Kill(true);
            _mongod.WaitForExit();
            Directory.Delete(ConfigDir, true);
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
