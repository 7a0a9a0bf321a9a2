using System;

namespace Valnebex.Net
{
    /// <summary>
    /// Object responding to the output web page post 
    /// which contains the event to send and the device to 
    /// send it to
    /// </summary>
    public class EventFormData
    {
        /// <summary>
        /// Filled from the posted form in PutEventsItem. DeviceId is used only to find the server,
        /// and sending uses that server's own Port, so the Port here is not read.
        /// </summary>
        public EventFormData()
        {
        }

        /// <summary>
        /// Uniquely indentifies one instance of a device.
        /// </summary>
        public string DeviceId { get; set; }

        /// <summary>
        /// Network port of the respective Valnebex Server
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Event to send to the device.
        /// </summary>
        public string Event { get; set; }

        /// <summary>
        /// Location of the event e.g. "Front Door"
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// The person involved in the event
        /// </summary>
        public string Person { get; set; }

        /// <summary>
        /// Card Involved in the event
        /// </summary>
        public string CardNumber { get; set; }

        /// <summary>
        /// Data Event Occurred
        /// </summary>
        public string Date { get; set; }

    }
}
