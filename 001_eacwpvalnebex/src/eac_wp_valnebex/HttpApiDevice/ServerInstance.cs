using Garbenia.EAC.RuleAction.Discovery;

namespace Valnebex.Net
{
    /// <summary>
    /// Device record for one event server. EventsController persists and loads it as part of a List
    /// of ServerInstance.
    /// </summary>
    public class ServerInstance : DeviceInstance<ServerInstance>
    {
        /// <summary>
        /// Parameterless ctor
        /// </summary>
        public ServerInstance()
        {
        }

        /// <summary>
        /// Main ctor
        /// </summary>
        /// <param name="name"></param>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        /// <param name="needsCredentials"></param>
        /// <param name="config"></param>
        public ServerInstance(string name, string ip, int port, bool needsCredentials,
                DeviceConfiguration config)
               : base(name, ip, "XP-R0-TE-CT-00-00", port, config)
        {
            // set our name
            Name = name;
        }

        /// <summary>
        /// Contract ctor
        /// </summary>
        /// <param name="contract"></param>
        public ServerInstance(ServerInstanceContract contract)
        {
            // Copies address, port, name and Id from the contract. The Include flags keep their
            // default of false.
            IPAddress = contract.IPAddress;
            Port = contract.Port;
            Name = contract.Name;
            Id = contract.Id;

            Name = contract.Name;
        }

        /// <summary>
        /// Flag specifying whether to write the name and number of the person
        /// when the event is sent.
        /// </summary>
        public bool IncludeNameNumber { get; set; }

        /// <summary>
        /// Flag specifying whether to write the date of the event when the 
        /// event is sent.
        /// </summary>
        public bool IncludeDate { get; set; }

        /// <summary>
        /// Flag specifying whether to write the location (door) of the 
        /// event when the event is sent.
        /// </summary>
        public bool IncludeLocation { get; set; }
    }
}
