// Stand-in for WiX DTF's Microsoft.Deployment.WindowsInstaller, whose Session drives Windows Installer
// through msi.dll. It holds only what Garbenia.Install and the host stand-in call: the installer's
// properties in memory and a log on the console.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public class Session
    {
        private readonly SortedDictionary<string, string> _properties = new SortedDictionary<string, string>();

        /// <summary>
        /// The properties set so far, for the host to show.
        /// </summary>
        public IDictionary<string, string> Properties
        {
            get { return _properties; }
        }

        /// <summary>
        /// A property never set reads as an empty string, as in Windows Installer.
        /// </summary>
        public string this[string property]
        {
            get { string value; return _properties.TryGetValue(property, out value) ? value : string.Empty; }
            set { _properties[property] = value; }
        }

        public void Log(string msg)
        {
            Console.WriteLine("MSI log: {0}", msg);
        }
    }
}
