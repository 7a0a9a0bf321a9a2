using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using System.Reflection;
using Garbenia.EAC.RuleAction.Discovery;
using HttpServer;
using Garbenia.EAC.RuleAction.WebServerPlugin;
using System.Net;
using System.Net.Sockets;
using System.Xml;

namespace Valnebex.Net
{
    /// <summary>
    /// Controller for event server devices. It creates and persists server instances from browser
    /// forms and relays posted events to them as bookmark XML over TCP.
    /// </summary>
    public class EventsController: DevicesControllerBase<EventsController, ServerInstance>
    {
        const string _configPageUri = "/Valnebex/Net/Events/Configuration/Page";
        const string _progressPageUri = "/Valnebex/Net/Events/Create/Progress";
        /// <summary>
        /// Template used to re-render a form that failed validation. It matches the DefaultHtmlPage
        /// set by ServerInstanceContract.
        /// </summary>
        const string _configFile = "ValnebexEventConfig.st";
        const string _createUIPath = "/Valnebex/Net/Events/Create/Page";

        /// <summary>
        /// This dictionary is used to store all the devices that are currently
        /// being created.
        /// 
        /// The device being created is added to the dictionary, and the (browser)
        /// "Please wait" page shows the progressPageUri in an iframe to do
        /// the progress updates.  When the thread is done, it's removed from
        /// the dictionary.
        /// 
        /// Key: the device id (IP address) of the device being created.
        /// Value: a CreatePendingContract object used to store the state of what
        /// is going on with the creation process.
        /// </summary>
        private Dictionary<string, CreatePendingContractContainer<ServerInstanceContract>> _deviceCreateDictionary;

        /// <summary>
        /// default ctor
        /// </summary>
        public EventsController() : base()
        {
            Name = "Valnebex Event Server";
            CreateUIPath = _createUIPath;

            // initialize the configuration object to point to a new file
            this.DeviceConfiguration = new Configuration(this, "Valnebex.Config.Xml");

            // load the create device thread dictionary
            _deviceCreateDictionary = new Dictionary<string, CreatePendingContractContainer<ServerInstanceContract>>();
        }

        /// <summary>
        /// Copy ctor
        /// </summary>
        /// <param name="controller"></param>
        public EventsController(EventsController controller) : base(controller)
        {
            // copy properties
            _deviceCreateDictionary = controller._deviceCreateDictionary;
        }

        /// <summary>
        /// Load the persisted server instances.
        /// </summary>
        public override void BeginDiscoverDevices()
        {
            // Stays null only if the loop never succeeds. The loop does not exit until
            // GetPersistentData returns without throwing.
            List<ServerInstance> contracts = null;

            // retrieve the servers from data store
            while (true)
            {
                try
                {
                    contracts = GetPersistentData<List<ServerInstance>>();
                    break;
                }
                catch (Exception e)
                {
                    // LoginRetryDelay is in seconds and Thread.Sleep takes milliseconds, so a
                    // delay of 30 sleeps for 30000 ms. The loop has no retry limit, so discovery
                    // blocks until the data store can be read.
                    int retryDelay = LoginRetryDelay;
                    Logfile.ErrorFormat("Error retrieving configuration from database.  Trying again in {0} seconds. Error: {1}", retryDelay, e.Message);
                    Thread.Sleep(retryDelay * 1000);
                }
            }

            // if no devices are available then we are finished with discovery
            if (contracts == null || contracts.Count == 0) return;

            // otherwise let's add our persisted device instances to the in memory collection
            foreach (ServerInstance instance in contracts)
            {
                // Each persisted instance is added as loaded, with no duplicate check here.
                DeviceContainer.Devices.Add(instance);
            }
        }

        /// <summary>
        /// End of device discovery.
        /// </summary>
        public override void EndDiscoverDevices()
        {
            
        }

///
/// Overrides and such for the base class (IEACExtension implementation)
///

        /// <summary>
        /// Clone the current object to a new object, used by RadlBuilder and such.
        /// </summary>
        /// <returns></returns>
        public override object Clone()
        {
            // The clone shares the pending-create dictionary by reference, so a create started
            // through one copy can be polled through another.
            return new EventsController(this);
        }



///
/// Methods called from the URI
/// 

        /// <summary>
        /// Gets the RADL for this controller
        /// </summary>
        /// <returns></returns>
        public string GetEventsRadl()
        {
            return GetRadl();
        }

        /// <summary>
        /// Enumerates the device instances in memory
        /// </summary>
        /// <returns></returns>
        [RadlMethod(0, "Get a list of all discovered device instance names and their respective Ids")]
        [RealizedArgument(0, "Start Value (when acquiring names using paging)", "start", false, false,
            "The device number that represents the first device in a paged list.  Default is zero.")]
        [RealizedArgument(0, "Page Size", "pagesize", false, false,
            "Specify the number of devices you want returned in each call.  Default is 100.")]
        public string GetEventsInstancesNames()
        {
            // Passes this method's metadata, which carries the start and pagesize arguments
            // declared on it.
            return GetDevicesInstancesNames(MethodInfo.GetCurrentMethod());
        }

        /// <summary>
        /// Enumerates the configuration for the specified device
        /// </summary>
        /// <returns></returns>
        [RadlMethod(1, "Get a list of the device's input names and output names, along with their respective Ids")]
        [RealizedArgument(1, "Device Instance Id", "deviceid", true, false,
            "The Id of the device instance returned from GetInstancesNames")]
        [RealizedArgument(1, "Start Value (when acquiring names using paging)", "start", false, false,
            "The device number that represents the first device in a paged list.  Default is zero.")]
        [RealizedArgument(1, "Page Size", "pagesize", false, false,
            "Specify the number of devices you want returned in each call.  Default is 100.")]
        public string GetEventsInstancesConfiguration()
        {
            return GetDevicesInstancesConfiguration();
        }

        /// <summary>
        /// Sends the posted event to the specified server instance
        /// </summary>
        /// <returns></returns>
        [UnrealizedArgument(5, "Server Instance", "deviceId", true, false,
            "The Device ID, which represents the IP Address of the Valnebex Event Server",
            "/devices/names/values?deviceId={DeviceInstance}&start=0&pagesize=100&format=json")]
        [RadlMethod(5, "Send a Text Event to a Valnebex Event Server")]
        [RealizedArgument(5, "Event Text", "event", true, false, "The Event that occurred")]
        [RealizedArgument(5, "Card Number", "cardNumber", false, false, "The card number involved in the Event")]
        [RealizedArgument(5, "Date Event occurred", "date", false, false, "The time and date that the Event occurred")]
        [RealizedArgument(5, "Person generating Event", "person", false, false, "The Person that generated the Event")]
        [RealizedArgument(5, "Location of Event", "location", false, false, "The location (e.g. door) where the event occurred")]
        public string PutEventsItem()
        {
            // convert the request from the web page into the object to send
            string json = Request.Form.ToString(true);
            // The form is turned into JSON before deserializing. Optional fields that were not
            // posted stay null.
            EventFormData relayData = _serializer.Deserialize<EventFormData>(json, Garbenia.EAC.WebSerializer.SerializeFormat.Simple);

            // find the device to set
            ServerInstance server = GetDeviceFromId(relayData.DeviceId);
            // An unknown or missing device id returns a message string instead of throwing, and
            // nothing is sent.
            if (server == null)
            {
                return String.Format("Could not find Valnebex Server Id {0}",relayData.DeviceId);
            }

            // Send the bookmark to the server
            return TcpSendMessage(server.IPAddress, server.Port, ToXml(server,relayData));
        }

        /// <summary>
        /// Converts relayData into a bookmark xml document
        /// </summary>
        /// <param name="server"></param>
        /// <param name="relayData"></param>
        /// <returns></returns>
        private string ToXml(ServerInstance server, EventFormData relayData)
        {
            // Builds a Bookmark root whose children are, in order: Event, Person, optional
            // CardNumber, Location and Date.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<Bookmark></Bookmark>");

            XmlElement root = doc.DocumentElement;
            XmlNode bookmarkNode = root.AppendChild(doc.CreateElement("Event"));
            // Event, Person, Location and Date are always written, whether or not the field was
            // posted.
            bookmarkNode.InnerText = relayData.Event;

            bookmarkNode = root.AppendChild(doc.CreateElement("Person"));
            bookmarkNode.InnerText = relayData.Person;

            // CardNumber is added only when it is longer than one character. A value such as "0"
            // is dropped along with null and empty values.
            if (relayData.CardNumber != null && relayData.CardNumber.Length > 1)
            {
                bookmarkNode = root.AppendChild(doc.CreateElement("CardNumber"));
                bookmarkNode.InnerText = relayData.CardNumber;
            }

            bookmarkNode = root.AppendChild(doc.CreateElement("Location"));
            bookmarkNode.InnerText = relayData.Location;

            bookmarkNode = root.AppendChild(doc.CreateElement("Date"));
            bookmarkNode.InnerText = relayData.Date;

            // The source had no XML declaration and the writer uses no indentation, so the result
            // is a single line such as "<Bookmark><Event>...</Event>...</Bookmark>". Setting
            // InnerText escapes characters like & and <.
            StringWriter stringWriter = new StringWriter();
            XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);
            doc.WriteTo(xmlWriter);

            // TcpSendMessage encodes this as ASCII, so any non-ASCII character in a field arrives
            // at the server as '?'.
            return stringWriter.ToString();
        }



///
/// Methods to add a device, called from the browser
///

        /// <summary>
        /// configuration of a device is requested
        /// </summary>
        /// <returns></returns>
        public string GetEventsConfigurationPage()
        {
            return GetConfigurationPage<ServerInstanceContract>();
        }

        /// <summary>
        /// The create page is requested.
        /// </summary>
        /// <returns></returns>
        public string GetEventsCreatePage()
        {
            ServerInstanceContract contract = new ServerInstanceContract();
            contract.IPAddress = "169.254.1.2"; // default to something
            // These values only pre-fill the create form. The user can change them before posting.
            contract.Port = 9999;
            return contract.RenderPage();
        }

        /// <summary>
        /// A new device should be added.
        /// - Deserialize
        /// - validate form data
        /// - create thread to create the device
        /// </summary>
        /// <returns></returns>
        public string PostEventsCreate()
        {
            // Any exception in the create flow is logged here and a fixed error string is
            // returned. The caller gets no details.
            try
            {
                // Obtain data from client
                string configJson = Request.Form.ToString(true);
                ServerInstanceContract configContract = _serializer.Deserialize<ServerInstanceContract>(configJson, Garbenia.EAC.WebSerializer.SerializeFormat.Simple);
                
                // Input Validation   
                if (configContract.Validate() == true)
                {
                    // Present configuration device for user to finalise configuration
                    string id = configContract.IPAddress.ToDeviceId();

                    // Create pending page
                    CreatePendingContract pendingContract = new CreatePendingContract(RenderMode.Create);
                    // The progress page posts this id back, and it is the only link to the
                    // dictionary entry in PostEventsCreateProgress. The id comes from the IP
                    // address, so two creates for the same address share one key.
                    pendingContract.PendingDeviceId = id;
                    pendingContract.RefreshRate = 5000;
                    pendingContract.ProgressMessage = string.Format("Connecting to {0}.  Please wait...", configContract.IPAddress);
                    pendingContract.ProgressMethod = _progressPageUri;
                    pendingContract.BackgroundColor = "#FFFFFF";
                    try
                    {
                        // The watermark is optional. A missing image or a failed conversion leaves
                        // it unset, and creation continues.
                        pendingContract.Watermark = pendingContract.ImageToBase64(this, "configWatermark.jpg", "jpg", "css");
                    }
                    catch
                    {
                    }

                    // Create the thread that will create the new Valnebex System.
                    Thread thread = new Thread(new ParameterizedThreadStart(CreateAndConnectToSystem));
                    // create the container and add it to the management dictionary
                    CreatePendingContractContainer<ServerInstanceContract> container
                        = new CreatePendingContractContainer<ServerInstanceContract>
                        {
                            DeviceContract = configContract,
                            PendingContract = pendingContract,
                            Thread = thread
                        };

                    // start the device creation process
                    container.Thread.Start(container);

                    // add it to the dictionary
                    try
                    {
                        // The worker thread is already running before the entry is added. Add
                        // throws if a create for the same id is still registered. The catch then
                        // aborts that thread, waits, and replaces the entry with this container.
                        _deviceCreateDictionary.Add(id, container);
                    }
                    catch
                    {
                        // Thread already exists so attempt to abort it.
                        CreatePendingContractContainer<ServerInstanceContract> o = _deviceCreateDictionary[id];
                        // Terminate the thread of execution for object o
                        o.Thread.Abort();
                        // The one-second wait gives the aborted thread time to end before its
                        // entry is replaced.
                        Thread.Sleep(1000);
                        _deviceCreateDictionary.Remove(id);
                        _deviceCreateDictionary.Add(id, container);
                    }

                    // Deliver progress page back to client.
                    return pendingContract.RenderPage((GetDeviceFromId(configContract.Id) == null) ? RenderMode.Create : RenderMode.Update);
                }
                else
                {
                    // A configuration error occurred so we return the information to try again.
                    Logfile.DebugFormat("Validation failed on device {0}: {1}", configContract.IPAddress, configContract.ErrorText);
                    // Re-renders the submitted form so the user can correct it. ErrorText is
                    // logged above.
                    return configContract.RenderPage(_configFile);
                }
            }
            catch (Exception ex)
            {
                Logfile.ErrorFormat("Error Creating new XProtect Server: {0}", ex.Message);
            }

            return "Error creating new XProtect Server: ";
        }

        /// <summary>
        /// This method gets called in a thread when a new device is created,
        /// in order to create or update the device and persist it.
        /// </summary>
        /// <param name="o"></param>
        private void CreateAndConnectToSystem(object o)
        {
            // Runs on the worker thread started by PostEventsCreate. Any argument that is not a
            // container is ignored, and no result is recorded.
            CreatePendingContractContainer<ServerInstanceContract> container = o as CreatePendingContractContainer<ServerInstanceContract>;
            if (container == null) return;

            try
            {
                ServerInstance instance = null;

                // Check If device already exists and replace with new data
                bool devicePreviouslyExists = true;
                // A matching Id means an existing device is being updated. Otherwise a new
                // instance is built from the contract and named from its address, as "Valnebex
                // Server (" + address + ")".
                instance = GetDeviceFromId(container.DeviceContract.Id);
                if (instance == null)
                {
                    // If it doesn't exist then create a new one based on default values
                    devicePreviouslyExists = false;
                    instance = new ServerInstance(container.DeviceContract);
                    instance.Name = string.Format("Valnebex Server ({0})", instance.IPAddress);
                }

                // Apply the submitted data.
                instance.IPAddress = container.DeviceContract.IPAddress;
                instance.Port = container.DeviceContract.Port;
                instance.Id = container.DeviceContract.Id;

                // Build the input list
                var inputs = new List<NameValuePair>();
                // The single input each device exposes, with value 0. It stands for the bookmark
                // XML that PutEventsItem relays.
                inputs.Add(new NameValuePair("Bookmark XML", 0));

                // if we have inputs then create the device configuration and attach to the instance
                if (inputs.Count > 0)
                {
                    // create the configuration object to send along with the instance
                    var ioConfig = new IOConfiguration(inputs);
                    // Each save replaces the device configuration and points its configuration
                    // page at _configPageUri.
                    instance.DeviceConfiguration = new DeviceConfiguration(null, ioConfig, _configPageUri);

                    // now we need to decide whether to alter the existing device or add a new one
                    if (devicePreviouslyExists)
                    {
                        // An existing device keeps its Id and is removed, then added again below.
                        // A new device instead gets a fresh GUID, which replaces the Id copied
                        // from the contract.
                        DeviceContainer.Devices.Remove(instance); // remove the old existing one - we will readd it
                    }
                    else
                    {
                        instance.Id = Guid.NewGuid().ToString();
                    }

                    // add the new device
                    DeviceContainer.Devices.Add(instance);

                    // update the persistent data with the new device
                    container.Success = true;
                    // The whole device list is persisted, not only this instance. Success is set
                    // before saving, so if saving throws, the catch resets it to false and records
                    // the message.
                    SetPersistentData(DeviceContainer.Devices);
                }
                else
                {
                    container.DeviceContract.ErrorText = "Failed to connect to system.  Please verify that the information you entered is correct:";
                    container.Success = false;
                }
            }
            catch(Exception ex)
            {
                // ErrorText is shown when PostEventsCreateProgress re-renders the form after the
                // thread ends.
                container.Success = false;
                container.DeviceContract.ErrorText = "Failed to connect: " + ex.Message;
            }
        }

        /// <summary>
        /// Send the progress page or the final page response.
        /// 
        /// If the thread is still alive, then return the progress page, otherwise
        /// return the complete page.
        /// </summary>
        /// <returns></returns>
        public string PostEventsCreateProgress()
        {
            // Starts empty so the catch below can call Remove even when deserialization failed.
            // Removing a key that is absent just returns false.
            string deviceId = String.Empty;
            try
            {
                // retrieve the posted data
                string json = Request.Form.ToString(true);

                // convert it using our own custom serializer which handles some special characters
                CreatePendingContract pendingContract = _serializer.Deserialize<CreatePendingContract>(json, Garbenia.EAC.WebSerializer.SerializeFormat.Simple);
                deviceId = pendingContract.PendingDeviceId;

                // get the corresponding dictionary entry
                if (_deviceCreateDictionary.ContainsKey(deviceId))
                {
                    // While the worker runs, the progress page is returned again. Once it ends,
                    // success removes the entry and renders the completion page. Failure keeps the
                    // entry and re-renders the form with its ErrorText.
                    CreatePendingContractContainer<ServerInstanceContract> container = _deviceCreateDictionary[deviceId];

                    // figure out if the thread is done processing
                    if (container.Thread.IsAlive == false)
                    {
                        // now remove the entry
                        if (container.Success == true)
                        {
                            _deviceCreateDictionary.Remove(deviceId);
                            // A Create value of "1" renders the completion page in Create mode.
                            // Any other value renders it in Update mode.
                            return container.DeviceContract.RenderConfigCompletetPage((container.DeviceContract.Create == "1") ? RenderMode.Create : RenderMode.Update);
                        }
                        else
                        {
                            return container.DeviceContract.RenderPage();
                        }
                    }
                    else
                    {
                        // the thread is still running so
                        // just offer the progress page
                        return container.PendingContract.RenderPage();
                    }
                }

                // Reached when no entry exists for the id: it was never registered, already
                // completed, or removed after an error.
                return "Error obtaining create data";
            }
            catch
            {
                // there was an error rendering the page so we need to remove it from the dictionary
                _deviceCreateDictionary.Remove(deviceId);
            }

            return "Error processing progress page";
        }

        /// <summary>
        /// Opens a new connection for each message, writes the ASCII bytes and closes. No reply is
        /// read. Only argument-null and socket errors become a returned status string. Other
        /// exceptions reach the caller.
        /// </summary>
        private string TcpSendMessage(string server, Int32 port, string message)
        {
            string data = string.Empty;

            try
            {
                // Create a TcpClient.
                // Note, for this client to work you need to have a TcpServer
                // connected to the same address as specified by the server, port
                // combination.
                TcpClient client = new TcpClient(server, port);

                // Translate the passed message into ASCII and store it as a Byte array.
                Byte[] msgToSend = System.Text.Encoding.ASCII.GetBytes(message);

                // Get a client stream for reading and writing.
                NetworkStream stream = client.GetStream();

                // Send the message to the connected TcpServer. 
                stream.Write(msgToSend, 0, msgToSend.Length);

                // The success string embeds the full message that was sent.
                data = "{ success; data=" + message + "}";

                // Close everything.
                stream.Close();
                client.Close();

            }
            catch (ArgumentNullException e)
            {
                data = "Argument Exception: " + e.Message;
            }
            catch (SocketException e)
            {
                data = "Socket Exception: " + e.Message;
            }

            return data;
        }
    }
}
