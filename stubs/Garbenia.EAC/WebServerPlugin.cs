// Stand-in for the EAC server SDK (Garbenia.EAC): the plug-in interface, the form serializer
// and the extension that keys a device being created.
using System.Collections.Generic;
using HttpServer.MVC.Controllers;
using Newtonsoft.Json;

namespace Garbenia.EAC.RuleAction.WebServerPlugin
{
    /// <summary>
    /// What a web-server plug-in exports (through MEF) to the EAC server
    /// </summary>
    public interface IWebServerPlugin
    {
        IList<RequestController> Controllers { get; }
    }
}

namespace Garbenia.EAC.WebSerializer
{
    public enum SerializeFormat
    {
        /// <summary>
        /// A JSON object of plain fields, as a posted form gives them
        /// </summary>
        Simple
    }

    public class Serializer
    {
        public T Deserialize<T>(string json, SerializeFormat format)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}

namespace Garbenia.EAC.RuleAction.Discovery
{
    public static class DeviceIdExtensions
    {
        /// <summary>
        /// The id of a device known only by its address, while it is being created
        /// </summary>
        public static string ToDeviceId(this string ipAddress)
        {
            return ipAddress.Trim();
        }
    }
}
