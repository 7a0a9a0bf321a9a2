/*
 * Exercises the plug-in end to end. Each test starts an EacServer on a free loopback port, calls
 * its Valnebex/Net/Events routes with WebClient, and checks the HTML, JSON or XML answers. It also
 * checks the EventsController's device list and the config file written to the data folder.
 * Creating or updating a device finishes in the background, so Save posts the form and then polls
 * the progress route. Tests that need an event target open their own TcpListener and read the
 * bookmark the plug-in sent to it through ValnebexEventServer.Receive.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Valnebex.Net;
using Xunit;

namespace Garbenia.Tests
{
    /// <summary>
    /// The plug-in as the stand-in EAC server loads and routes it, over HTTP on loopback
    /// </summary>
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder. Every
        /// server it starts shares that folder, which lets a second server read what the first one
        /// saved.
        /// </summary>
        private readonly string _data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// Dispose stops every server in this list, and tests can reach an earlier server by index.
        /// </summary>
        private readonly List<EacServer> _servers = new List<EacServer>();
        /// <summary>
        /// Send builds every request from this value, so Start must run before any Send.
        /// </summary>
        private string _url;

        public PluginTests()
        {
            Directory.CreateDirectory(_data);
        }

        public void Dispose()
        {
            // Each server is stopped before the recursive delete removes the saved config.
            _servers.ForEach(s => s.Stop());
            Directory.Delete(_data, true);
        }

        private EventsController Start()
        {
            EacServer server = new EacServer(typeof(Valnebex.Net.Valnebex).Assembly.Location, _data);
            // Port 0 makes the OS pick a free port. The listener is stopped so the server can bind
            // that same port.
            TcpListener free = ValnebexServer();
            string port = PortOf(free);
            free.Stop();
            server.Start(int.Parse(port));
            _servers.Add(server);
            _url = "http://127.0.0.1:" + port + "/Valnebex/Net/Events/";
            // Single throws unless exactly one EventsController was loaded.
            return server.Controllers.OfType<EventsController>().Single();
        }

        private string Send(string verb, string path, params string[] fields)
        {
            using (WebClient client = new WebClient())
            {
                // GET sends no form, so its data must travel in the path's query string.
                if (verb == "GET")
                    return client.DownloadString(_url + path);

                NameValueCollection form = new NameValueCollection();
                // The fields are flattened name/value pairs and need an even count:
                // ("Port","9500","Id","") posts Port=9500 and an empty Id.
                for (int i = 0; i < fields.Length; i += 2)
                    form.Add(fields[i], fields[i + 1]);
                // The form is sent as the body with the given verb, POST or PUT, and the response
                // bytes are read as UTF-8.
                return Encoding.UTF8.GetString(client.UploadValues(_url + path, verb, form));
            }
        }

        // posts the form, then the progress page until the create thread is done
        private string Save(string port, string id, string create, string address = "127.0.0.1")
        {
            // Create=1 with an empty Id adds a device, while Create=0 with an existing Id updates
            // it.
            string page = Send("POST", "Create", "IPAddress", address, "Port", port, "Id", id, "Create", create);
            // It polls at most 50 times, 100 ms apart, about 5 seconds in all. If the page still
            // says to wait, that page is returned and the caller's assertions fail on it.
            for (int i = 0; i < 50 && page.Contains("Please wait"); i++)
            {
                Thread.Sleep(100);
                page = Send("POST", "Create/Progress", "PendingDeviceId", address);
            }
            return page;
        }

        private static TcpListener ValnebexServer()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        private static string PortOf(TcpListener listener)
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
        }

        [Fact]
        public void StartLoadsThePluginAndItsSavedDevices()
        {
            // The listener must exist before its port is saved on the device, so the later PUT has
            // something to connect to.
            TcpListener valnebex = ValnebexServer();
            EventsController events = Start();
            // The device is created on 9500 and then moved to the listener's port by an update.
            // This way the restart checks that updates persist too.
            Save("9500", "", "1");
            string id = events.DeviceContainer.Devices.Single().Id;
            Save(PortOf(valnebex), id, "0");
            // The first server stops, and the second Start loads the device from the same data
            // folder.
            _servers[0].Stop();

            events = Start();
            // The order is checked as well: DiscoveryController first, then EventsController.
            Assert.Equal(new[] { typeof(DiscoveryController), typeof(EventsController) }, _servers[1].Controllers.Select(c => c.GetType()));
            ServerInstance device = Assert.Single(events.DeviceContainer.Devices);
            Assert.Equal(id, device.Id);
            Assert.Equal("Valnebex Server (127.0.0.1)", device.Name);
            Assert.Contains(id, Send("GET", "Instances/Names"));
            Assert.Contains("name=\"Port\" value=\"" + PortOf(valnebex) + "\"", Send("GET", "Configuration/Page?deviceid=" + id));
            // Sending an event proves the reloaded device still reaches the listener's port.
            Assert.StartsWith("{ success;", Send("PUT", "Item", "deviceId", id, "event", "Restarted"));
            Assert.Contains("<Event>Restarted</Event>", ValnebexEventServer.Receive(valnebex));
            valnebex.Stop();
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
            // Progress is tracked by the address, which the waiting page posts back as
            // PendingDeviceId.
            Assert.Contains("name=\"PendingDeviceId\" value=\"127.0.0.1\"", page);
            Assert.Contains(", 5000)", page);

            // A Port that is not a number, with no Id or Create fields, returns the create error
            // with nothing after the colon.
            Assert.Equal("Error creating new XProtect Server: ", Send("POST", "Create", "IPAddress", "127.0.0.1", "Port", "none"));
        }

        [Fact]
        public void ProgressCompletesAndSavesTheNewDevice()
        {
            EventsController events = Start();
            Assert.Contains("The device was created.", Save("9500", "", "1"));

            ServerInstance device = Assert.Single(events.DeviceContainer.Devices);
            // Parse throws unless the new device's id is a GUID.
            Guid.Parse(device.Id);
            Assert.Equal("Valnebex Server (127.0.0.1)", device.Name);
            Assert.Equal("Bookmark XML", device.DeviceConfiguration.Inputs.Items.Single().Name);
            // The device is written to Valnebex.Config.Xml in the data folder.
            Assert.Contains(device.Id, File.ReadAllText(Path.Combine(_data, "Valnebex.Config.Xml")));

            // An address with no pending create returns an error rather than a waiting page.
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
            // An unknown id returns plain text naming it.
            Assert.Equal("Could not find device nope", Send("GET", "Configuration/Page?deviceid=nope"));

            // The update keeps the same id and replaces the port, both in memory and in the saved
            // XML.
            Assert.Contains("The device was updated.", Save("9600", id, "0"));
            ServerInstance device = Assert.Single(events.DeviceContainer.Devices);
            Assert.Equal(id, device.Id);
            Assert.Equal(9600, device.Port);
            Assert.Contains("<Port>9600</Port>", File.ReadAllText(Path.Combine(_data, "Valnebex.Config.Xml")));
        }

        [Fact]
        public void PutItemSendsTheBookmarkToTheServer()
        {
            TcpListener valnebex = ValnebexServer();
            EventsController events = Start();
            Save(PortOf(valnebex), "", "1");
            string id = events.DeviceContainer.Devices.Single().Id;

            string answer = Send("PUT", "Item", "deviceId", id, "event", "Door forced", "cardNumber", "12345",
                "date", "2026-12-11 10:00", "person", "Ann Lee", "location", "Front Door");
            // The element order is fixed as Event, Person, CardNumber, Location, Date, whatever
            // order the fields were posted in.
            string bookmark = "<Bookmark><Event>Door forced</Event><Person>Ann Lee</Person><CardNumber>12345</CardNumber>" +
                "<Location>Front Door</Location><Date>2026-12-11 10:00</Date></Bookmark>";
            Assert.Equal(bookmark, ValnebexEventServer.Receive(valnebex));
            Assert.Equal("{ success; data=" + bookmark + "}", answer);

            // a card number of one character is left out
            Send("PUT", "Item", "deviceId", id, "event", "Door held", "cardNumber", "7");
            // Missing fields become empty elements, but CardNumber is dropped entirely.
            Assert.Equal("<Bookmark><Event>Door held</Event><Person></Person><Location></Location><Date></Date></Bookmark>", ValnebexEventServer.Receive(valnebex));

            // An unknown deviceId returns an error without contacting any server.
            Assert.Equal("Could not find Valnebex Server Id nope", Send("PUT", "Item", "deviceId", "nope", "event", "x"));
            valnebex.Stop();
            // With the listener stopped, the connection fails and the message starts with the
            // socket error prefix.
            Assert.StartsWith("Socket Exception: ", Send("PUT", "Item", "deviceId", id, "event", "x"));
        }

        [Fact]
        public void InstancesNamesListsTheDevicesPaged()
        {
            EventsController events = Start();
            Save("9500", "", "1");
            Save("9500", "", "1", "127.0.0.2");
            List<ServerInstance> devices = events.DeviceContainer.Devices;

            // Names are listed in the order the devices were added. start=1&pagesize=1 skips the
            // first device and returns one.
            Assert.Equal(string.Format("[{{\"Id\":\"{0}\",\"Name\":\"Valnebex Server (127.0.0.1)\"}},{{\"Id\":\"{1}\",\"Name\":\"Valnebex Server (127.0.0.2)\"}}]",
                devices[0].Id, devices[1].Id), Send("GET", "Instances/Names"));
            Assert.Equal(string.Format("[{{\"Id\":\"{0}\",\"Name\":\"Valnebex Server (127.0.0.2)\"}}]", devices[1].Id),
                Send("GET", "Instances/Names?start=1&pagesize=1"));
        }

        [Fact]
        public void InstancesConfigurationListsTheDeviceInputsAndOutputs()
        {
            EventsController events = Start();
            Save("9500", "", "1");
            string id = events.DeviceContainer.Devices.Single().Id;

            // The single Bookmark XML input has Id 0, and there are no outputs.
            Assert.Equal("{\"Id\":\"" + id + "\",\"Name\":\"Valnebex Server (127.0.0.1)\",\"Inputs\":[{\"Name\":\"Bookmark XML\",\"Id\":0}],\"Outputs\":[]}",
                Send("GET", "Instances/Configuration?deviceid=" + id));
            // start=1 pages past the only input and leaves an empty array.
            Assert.Contains("\"Inputs\":[]", Send("GET", "Instances/Configuration?start=1&deviceid=" + id));
            Assert.Equal("Could not find device nope", Send("GET", "Instances/Configuration?deviceid=nope"));
        }

        [Fact]
        public void RadlDescribesTheAttributedMethods()
        {
            Start();
            XElement radl = XElement.Parse(Send("GET", "Radl"));
            Assert.Equal("Valnebex Event Server", (string)radl.Attribute("name"));
            // The methods are sorted before comparing, so the test does not depend on attribute
            // order. Only methods 0, 1 and 5 are described.
            Assert.Equal(new[] { "0 GET /Valnebex/Net/Events/Instances/Names", "1 GET /Valnebex/Net/Events/Instances/Configuration", "5 PUT /Valnebex/Net/Events/Item" },
                radl.Elements("method").Select(m => m.Attribute("id").Value + " " + m.Attribute("verb").Value + " " + m.Attribute("uri").Value).OrderBy(m => m));

            XElement put = radl.Elements("method").Single(m => m.Attribute("id").Value == "5");
            Assert.Equal("Send a Text Event to a Valnebex Event Server", put.Attribute("description").Value);
            // Only deviceId and event are required; the other PUT arguments are optional.
            Assert.Equal(new[] { "cardNumber False", "date False", "deviceId True", "event True", "location False", "person False" },
                put.Elements("argument").Select(a => a.Attribute("name").Value + " " + (bool)a.Attribute("required")).OrderBy(a => a));
            XElement deviceId = put.Elements("argument").Single(a => a.Attribute("name").Value == "deviceId");
            Assert.Equal("The Device ID, which represents the IP Address of the Valnebex Event Server", deviceId.Attribute("description").Value);
            // The values attribute points deviceId at the route that lists the choices.
            Assert.StartsWith("/devices/names/values?deviceId=", deviceId.Attribute("values").Value);
        }
    }
}
