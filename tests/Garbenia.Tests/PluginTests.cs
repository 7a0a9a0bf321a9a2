using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Valnebex.Net;
using Xunit;

namespace Garbenia.Tests
{
    /// <summary>
    /// The plug-in as the stand-in EAC server loads and routes it, over HTTP on loopback
    /// </summary>
    public class PluginTests : IDisposable
    {
        private readonly string _data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly List<EacServer> _servers = new List<EacServer>();
        private string _url;

        public PluginTests()
        {
            Directory.CreateDirectory(_data);
        }

        public void Dispose()
        {
            _servers.ForEach(s => s.Stop());
            Directory.Delete(_data, true);
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private EventsController Start()
        {
            EacServer server = new EacServer(typeof(Valnebex.Net.Valnebex).Assembly.Location, _data);
            int port = FreePort();
            server.Start(port);
            _servers.Add(server);
            _url = "http://127.0.0.1:" + port + "/Valnebex/Net/Events/";
            return server.Controllers.OfType<EventsController>().Single();
        }

        private string Send(string verb, string path, params string[] fields)
        {
            using (WebClient client = new WebClient())
            {
                if (verb == "GET")
                    return client.DownloadString(_url + path);

                NameValueCollection form = new NameValueCollection();
                for (int i = 0; i < fields.Length; i += 2)
                    form.Add(fields[i], fields[i + 1]);
                return Encoding.UTF8.GetString(client.UploadValues(_url + path, verb, form));
            }
        }

        // posts the form, then the progress page until the create thread is done
        private string Save(string port, string id, string create)
        {
            string page = Send("POST", "Create", "IPAddress", "127.0.0.1", "Port", port, "Id", id, "Create", create);
            for (int i = 0; i < 50 && page.Contains("Please wait"); i++)
            {
                Thread.Sleep(100);
                page = Send("POST", "Create/Progress", "PendingDeviceId", "127.0.0.1");
            }
            return page;
        }

        [Fact]
        public void StartLoadsThePluginAndItsSavedDevices()
        {
            Start();
            Save("9500", "", "1");
            _servers[0].Stop();

            EventsController events = Start();
            Assert.Equal(new[] { typeof(DiscoveryController), typeof(EventsController) }, _servers[1].Controllers.Select(c => c.GetType()));
            ServerInstance device = Assert.Single(events.DeviceContainer.Devices);
            Assert.Equal("Valnebex Server (127.0.0.1)", device.Name);
            Assert.Equal(9500, device.Port);
        }

        [Fact]
        public void CreatePageOffersTheDefaultAddressAndPort()
        {
            Start();
            string page = Send("GET", "Create/Page");
            Assert.Contains("action=\"/Valnebex/Net/Events/Create\"", page);
            Assert.Contains("name=\"IPAddress\" value=\"169.254.1.2\"", page);
            Assert.Contains("name=\"Port\" value=\"9999\"", page);
            Assert.Contains("name=\"Create\" value=\"1\"", page);
        }

        [Fact]
        public void CreateAnswersTheWaitingPage()
        {
            Start();
            string page = Send("POST", "Create", "IPAddress", "127.0.0.1", "Port", "9500", "Id", "", "Create", "1");
            Assert.Contains("Connecting to 127.0.0.1.  Please wait...", page);
            Assert.Contains("action=\"/Valnebex/Net/Events/Create/Progress\"", page);
            Assert.Contains("name=\"PendingDeviceId\" value=\"127.0.0.1\"", page);
            Assert.Contains(", 5000)", page);

            Assert.Equal("Error creating new XProtect Server: ", Send("POST", "Create", "IPAddress", "127.0.0.1", "Port", "none"));
        }

        [Fact]
        public void ProgressCompletesAndSavesTheNewDevice()
        {
            EventsController events = Start();
            Assert.Contains("The device was created.", Save("9500", "", "1"));

            ServerInstance device = Assert.Single(events.DeviceContainer.Devices);
            Guid.Parse(device.Id);
            Assert.Equal("Valnebex Server (127.0.0.1)", device.Name);
            Assert.Equal("Bookmark XML", device.DeviceConfiguration.Inputs.Items.Single().Name);
            Assert.Contains(device.Id, File.ReadAllText(Path.Combine(_data, "Valnebex.Config.Xml")));

            Assert.Equal("Error obtaining create data", Send("POST", "Create/Progress", "PendingDeviceId", "127.0.0.2"));
        }

        [Fact]
        public void ConfigurationPageUpdatesTheSameDevice()
        {
            EventsController events = Start();
            Save("9500", "", "1");
            string id = events.DeviceContainer.Devices.Single().Id;

            string page = Send("GET", "Configuration/Page?deviceid=" + id);
            Assert.Contains("name=\"Id\" value=\"" + id + "\"", page);
            Assert.Contains("name=\"IPAddress\" value=\"127.0.0.1\"", page);
            Assert.Contains("name=\"Create\" value=\"0\"", page);
            Assert.Equal("Could not find device nope", Send("GET", "Configuration/Page?deviceid=nope"));

            Assert.Contains("The device was updated.", Save("9600", id, "0"));
            ServerInstance device = Assert.Single(events.DeviceContainer.Devices);
            Assert.Equal(id, device.Id);
            Assert.Equal(9600, device.Port);
            Assert.Contains("<Port>9600</Port>", File.ReadAllText(Path.Combine(_data, "Valnebex.Config.Xml")));
        }
    }
}
