// Stand-in for the EAC server SDK (Garbenia.EAC.RuleAction.Discovery): the controller bases that
// keep a plug-in's devices in memory and in its persistent data, and answer the EAC's device queries and RADL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.Serialization;
using Garbenia.EAC.WebSerializer;
using HttpServer.MVC.Controllers;
using log4net;
using Newtonsoft.Json;

namespace Garbenia.EAC.RuleAction.Discovery
{
    public abstract class ControllerBase<T> : RequestController
    {
        protected ControllerBase()
        {
        }

        protected ControllerBase(T controller)
        {
        }

        public virtual void BeginDiscoverDevice()
        {
        }

        public virtual void EndDiscoverDevice()
        {
        }
    }

    public class DeviceContainer<TDevice>
    {
        private readonly List<TDevice> _devices = new List<TDevice>();

        public List<TDevice> Devices
        {
            get { return _devices; }
        }
    }

    /// <summary>
    /// Names the file that holds a controller's persistent data
    /// </summary>
    public class Configuration
    {
        private readonly string _name;

        public Configuration(RequestController controller, string name)
        {
            _name = name;
        }

        /// <summary>
        /// The folder of the server's persistent data, set by the server at start
        /// </summary>
        public static string DataFolder { get; set; }

        public string FileName
        {
            get { return Path.Combine(DataFolder ?? string.Empty, _name); }
        }
    }

    public abstract class DevicesControllerBase<TController, TDevice> : RequestController
        where TController : DevicesControllerBase<TController, TDevice>
        where TDevice : DeviceInstance<TDevice>
    {
        protected readonly Serializer _serializer = new Serializer();

        protected DevicesControllerBase()
        {
            DeviceContainer = new DeviceContainer<TDevice>();
            LoginRetryDelay = 30;
        }

        /// <summary>
        /// Copy ctor: the copy shares the devices and the configuration of the original
        /// </summary>
        protected DevicesControllerBase(TController controller)
        {
            Name = controller.Name;
            CreateUIPath = controller.CreateUIPath;
            DeviceConfiguration = controller.DeviceConfiguration;
            DeviceContainer = controller.DeviceContainer;
            LoginRetryDelay = controller.LoginRetryDelay;
        }

        public string Name { get; set; }
        public string CreateUIPath { get; set; }
        public Configuration DeviceConfiguration { get; set; }
        public DeviceContainer<TDevice> DeviceContainer { get; private set; }

        /// <summary>
        /// Seconds to wait before the persistent data is asked for again
        /// </summary>
        public int LoginRetryDelay { get; set; }

        protected ILog Logfile
        {
            get { return LogManager.GetLogger(GetType()); }
        }

        public virtual void BeginDiscoverDevices()
        {
        }

        public virtual void EndDiscoverDevices()
        {
        }

        protected T GetPersistentData<T>()
        {
            if (!File.Exists(DeviceConfiguration.FileName))
                return default(T);

            using (StreamReader reader = new StreamReader(DeviceConfiguration.FileName))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        protected void SetPersistentData(object data)
        {
            using (StreamWriter writer = new StreamWriter(DeviceConfiguration.FileName))
            {
                new XmlSerializer(data.GetType()).Serialize(writer, data);
            }
        }

        protected TDevice GetDeviceFromId(string id)
        {
            return DeviceContainer.Devices.FirstOrDefault(d => id != null && d.Id == id);
        }

        /// <summary>
        /// The configuration page of the device named by the query's deviceid, in Update mode
        /// </summary>
        protected string GetConfigurationPage<TContract>()
            where TContract : CustomConfigurationBase<TContract, TDevice>, new()
        {
            string id = Request.QueryString["deviceid"];
            TDevice device = GetDeviceFromId(id);
            if (device == null)
                return string.Format("Could not find device {0}", id);

            TContract contract = new TContract();
            contract.CopyFrom(device);
            contract.Create = "0";
            return contract.RenderPage();
        }

        /// <summary>
        /// The RADL of the controller: each [RadlMethod] with its verb and URI, and its arguments
        /// </summary>
        protected string GetRadl()
        {
            XElement radl = new XElement("radl", new XAttribute("name", Name));
            foreach (MethodInfo method in GetType().GetMethods())
            {
                RadlMethodAttribute radlMethod = (RadlMethodAttribute)Attribute.GetCustomAttribute(method, typeof(RadlMethodAttribute));
                if (radlMethod == null)
                    continue;

                // GetEventsRadl in namespace A.B is GET /A/B/Events/Radl
                string[] words = Regex.Matches(method.Name, "[A-Z][a-z0-9]*").Cast<Match>().Select(m => m.Value).ToArray();
                XElement element = new XElement("method",
                    new XAttribute("id", radlMethod.Id),
                    new XAttribute("verb", words[0].ToUpperInvariant()),
                    new XAttribute("uri", "/" + GetType().Namespace.Replace('.', '/') + "/" + string.Join("/", words.Skip(1))),
                    new XAttribute("description", radlMethod.Description));
                foreach (RealizedArgumentAttribute argument in method.GetCustomAttributes(typeof(RealizedArgumentAttribute), false))
                {
                    if (argument.MethodId != radlMethod.Id)
                        continue;

                    XElement arg = new XElement("argument",
                        new XAttribute("name", argument.Name),
                        new XAttribute("displayName", argument.DisplayName),
                        new XAttribute("required", argument.Required),
                        new XAttribute("description", argument.Description));
                    if (argument is UnrealizedArgumentAttribute)
                        arg.Add(new XAttribute("values", ((UnrealizedArgumentAttribute)argument).ValuesUri));
                    element.Add(arg);
                }
                radl.Add(element);
            }
            return radl.ToString();
        }

        // the query's page of items: start (default 0), pagesize (default 100)
        private IEnumerable<T> Page<T>(IEnumerable<T> items)
        {
            return items.Skip(int.Parse(Request.QueryString["start"] ?? "0")).Take(int.Parse(Request.QueryString["pagesize"] ?? "100"));
        }

        /// <summary>
        /// The ids and names of the devices in memory, paged (method: the plug-in method that asks)
        /// </summary>
        protected string GetDevicesInstancesNames(MethodBase method)
        {
            return JsonConvert.SerializeObject(Page(DeviceContainer.Devices).Select(d => new { d.Id, d.Name }));
        }

        /// <summary>
        /// The input and output names and ids of the device named by the query's deviceid, paged
        /// </summary>
        protected string GetDevicesInstancesConfiguration()
        {
            string id = Request.QueryString["deviceid"];
            TDevice device = GetDeviceFromId(id);
            if (device == null)
                return string.Format("Could not find device {0}", id);

            DeviceConfiguration configuration = device.DeviceConfiguration ?? new DeviceConfiguration();
            return JsonConvert.SerializeObject(new
            {
                device.Id,
                device.Name,
                Inputs = Page(Items(configuration.Inputs)),
                Outputs = Page(Items(configuration.Outputs))
            });
        }

        private static IEnumerable<NameValuePair> Items(IOConfiguration io)
        {
            return (io == null || io.Items == null) ? Enumerable.Empty<NameValuePair>() : io.Items;
        }
    }
}
