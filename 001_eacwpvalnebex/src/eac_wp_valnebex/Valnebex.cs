/*
 * Exports this class to MEF as an IWebServerPlugin under the contract name "Valnebex.Net". The
 * constructor builds its controller list once, with the discovery controller first and the events
 * controller second, and the host web server reads that list.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Garbenia.EAC.RuleAction.WebServerPlugin;
using HttpServer.MVC.Controllers;

namespace Valnebex.Net
{
    [Export("Valnebex.Net", typeof(IWebServerPlugin))]
    public class Valnebex : IWebServerPlugin
    {
        List<RequestController> _controllers;

        public Valnebex()
        {
            _controllers = new List<RequestController>();

            // add the discovery controller
            _controllers.Add(new DiscoveryController());

            // add our controller for this library
            _controllers.Add(new EventsController());
        }

        #region IWebServerPlugin implementation

        /// <summary>
        /// Collection of Controllers
        /// </summary>
        public IList<RequestController> Controllers
        {
            // Returns the list itself, not a copy, so changes a caller makes appear here.
            get { return this._controllers; }
        }
        #endregion
    }
}
