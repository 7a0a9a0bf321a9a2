// Stand-in for the EAC server SDK (Garbenia.EAC.RuleAction.Discovery): devices, their inputs and
// outputs, the configuration and "please wait" pages, and the RADL attributes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Antlr4.StringTemplate;
using HttpServer.MVC.Controllers;

namespace Garbenia.EAC.RuleAction.Discovery
{
    public enum RenderMode
    {
        Create,
        Update
    }

    public class DeviceInstance<T>
    {
        public DeviceInstance()
        {
        }

        public DeviceInstance(string name, string ipAddress, string macAddress, int port, DeviceConfiguration configuration)
        {
            Name = name;
            IPAddress = ipAddress;
            MacAddress = macAddress;
            Port = port;
            DeviceConfiguration = configuration;
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string IPAddress { get; set; }
        public string MacAddress { get; set; }
        public int Port { get; set; }
        public DeviceConfiguration DeviceConfiguration { get; set; }
    }

    public class NameValuePair
    {
        public NameValuePair()
        {
        }

        public NameValuePair(string name, int id)
        {
            Name = name;
            Id = id;
        }

        public string Name { get; set; }
        public int Id { get; set; }
    }

    public class IOConfiguration
    {
        public IOConfiguration()
        {
        }

        public IOConfiguration(List<NameValuePair> items)
        {
            Items = items;
        }

        public List<NameValuePair> Items { get; set; }
    }

    /// <summary>
    /// A device's outputs and inputs, and the page that configures it
    /// </summary>
    public class DeviceConfiguration
    {
        public DeviceConfiguration()
        {
        }

        public DeviceConfiguration(IOConfiguration outputs, IOConfiguration inputs, string configurationPageUri)
        {
            Outputs = outputs;
            Inputs = inputs;
            ConfigurationPageUri = configurationPageUri;
        }

        public IOConfiguration Outputs { get; set; }
        public IOConfiguration Inputs { get; set; }
        public string ConfigurationPageUri { get; set; }
    }

    internal static class Pages
    {
        public static Stream Resource(Assembly assembly, string name)
        {
            return assembly.GetManifestResourceStream(assembly.GetManifestResourceNames().First(n => n.EndsWith("." + name)));
        }

        /// <summary>
        /// A StringTemplate page ($...$) filled from the public properties of the model
        /// </summary>
        public static Template Fill(string page, object model)
        {
            Template template = new Template(page, '$', '$');
            foreach (PropertyInfo property in model.GetType().GetProperties())
            {
                template.Add(property.Name, property.GetValue(model, null));
            }
            return template;
        }
    }

    /// <summary>
    /// The form that creates or configures a device, rendered from a page the plug-in embeds
    /// </summary>
    public abstract class CustomConfigurationBase<TContract, TDevice>
    {
        protected CustomConfigurationBase(RenderMode mode)
        {
            Create = (mode == RenderMode.Create) ? "1" : "0";
        }

        public string DefaultHtmlPage { get; set; }
        public string Id { get; set; }
        public string ErrorText { get; set; }

        /// <summary>
        /// "1" when the form creates a device
        /// </summary>
        public string Create { get; set; }

        public abstract void CopyFrom(TDevice instance);

        public virtual bool Validate()
        {
            return true;
        }

        public string RenderPage()
        {
            return RenderPage(DefaultHtmlPage);
        }

        public string RenderPage(string page)
        {
            using (StreamReader reader = new StreamReader(Pages.Resource(GetType().Assembly, page)))
            {
                return Pages.Fill(reader.ReadToEnd(), this).Render();
            }
        }

        public string RenderConfigCompletetPage(RenderMode mode)
        {
            return string.Format("<html><body><h1>Configuration complete</h1><p>The device was {0}.</p></body></html>",
                (mode == RenderMode.Create) ? "created" : "updated");
        }
    }

    /// <summary>
    /// The "please wait" page, which posts PendingDeviceId to ProgressMethod every RefreshRate ms
    /// </summary>
    public class CreatePendingContract
    {
        private const string Page = "<html><body style=\"background-color:$BackgroundColor$;$if(Watermark)$background-image:$Watermark$;$endif$\">" +
            "<h1>$Action$ device</h1><p>$ProgressMessage$</p>" +
            "<form id=\"progress\" method=\"post\" action=\"$ProgressMethod$\"><input type=\"hidden\" name=\"PendingDeviceId\" value=\"$PendingDeviceId$\"></form>" +
            "<script>setTimeout(function () { document.getElementById('progress').submit(); }, $RefreshRate$);</script></body></html>";

        private RenderMode _mode;

        public CreatePendingContract(RenderMode mode)
        {
            _mode = mode;
        }

        public string PendingDeviceId { get; set; }
        public int RefreshRate { get; set; }
        public string ProgressMessage { get; set; }
        public string ProgressMethod { get; set; }
        public string BackgroundColor { get; set; }
        public string Watermark { get; set; }

        /// <summary>
        /// An image that the controller's assembly embeds, as a data URI (in url() for css)
        /// </summary>
        public string ImageToBase64(RequestController controller, string imageName, string imageType, string format)
        {
            using (MemoryStream data = new MemoryStream())
            {
                Pages.Resource(controller.GetType().Assembly, imageName).CopyTo(data);
                string uri = string.Format("data:image/{0};base64,{1}", imageType, Convert.ToBase64String(data.ToArray()));
                return (format == "css") ? "url(" + uri + ")" : uri;
            }
        }

        public string RenderPage()
        {
            Template template = Pages.Fill(Page, this);
            template.Add("Action", (_mode == RenderMode.Create) ? "Creating" : "Updating");
            return template.Render();
        }

        public string RenderPage(RenderMode mode)
        {
            _mode = mode;
            return RenderPage();
        }
    }

    public class CreatePendingContractContainer<T>
    {
        public T DeviceContract { get; set; }
        public CreatePendingContract PendingContract { get; set; }
        public Thread Thread { get; set; }
        public bool Success { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RadlMethodAttribute : Attribute
    {
        public RadlMethodAttribute(int id, string description)
        {
            Id = id;
            Description = description;
        }

        public int Id { get; private set; }
        public string Description { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class RealizedArgumentAttribute : Attribute
    {
        public RealizedArgumentAttribute(int methodId, string displayName, string name, bool required, bool multiple, string description)
        {
            MethodId = methodId;
            DisplayName = displayName;
            Name = name;
            Required = required;
            Description = description;
        }

        public int MethodId { get; private set; }
        public string DisplayName { get; private set; }
        public string Name { get; private set; }
        public bool Required { get; private set; }
        public string Description { get; private set; }
    }

    /// <summary>
    /// An argument whose values are listed at ValuesUri
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class UnrealizedArgumentAttribute : RealizedArgumentAttribute
    {
        public UnrealizedArgumentAttribute(int methodId, string displayName, string name, bool required, bool multiple, string description, string valuesUri)
            : base(methodId, displayName, name, required, multiple, description)
        {
            ValuesUri = valuesUri;
        }

        public string ValuesUri { get; private set; }
    }
}
