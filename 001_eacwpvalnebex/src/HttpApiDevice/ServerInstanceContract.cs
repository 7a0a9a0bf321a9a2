using Garbenia.EAC.RuleAction.Discovery;

namespace Valnebex.Net
{
    /// <summary>
    /// Configuration form data for a server instance
    /// </summary>
    public class ServerInstanceContract : CustomConfigurationBase<ServerInstanceContract, ServerInstance>
    {
        /// <summary>
        /// Create-mode form. Fields start at their defaults, and the page template is the same one
        /// EventsController uses when it re-renders a form after validation.
        /// </summary>
        public ServerInstanceContract()
            : base(RenderMode.Create)
        {
            this.DefaultHtmlPage = "ValnebexEventConfig.st";
        }

        /// <summary>
        /// Update-mode form pre-filled from an existing instance. Unlike CopyFrom, this does not
        /// copy Id, so the contract keeps its default Id.
        /// </summary>
        public ServerInstanceContract(ServerInstance instance)
            : base(RenderMode.Update)
        {
            this.DefaultHtmlPage = "ValnebexEventConfig.st";
            IPAddress = instance.IPAddress;
            Port = instance.Port;
            Name = instance.Name;
        }

        /// <summary>
        /// Copies the given instance into the current contract
        /// </summary>
        public override void CopyFrom(ServerInstance instance)
        {
            // Carries Id across as well, so the contract refers to the same stored device. The
            // Include flags are not copied from the instance in either path.
            IPAddress = instance.IPAddress;
            Port = instance.Port;
            Name = instance.Name;
            DefaultHtmlPage = "ValnebexEventConfig.st";
            Id = instance.Id;
        }

        /// <summary>
        /// Name property
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// IP Address
        /// </summary>
        public string IPAddress { get; set; }

        /// <summary>
        /// The Port
        /// </summary>
        public int Port { get; set; }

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

        /// <summary>
        /// Flag indicate whether there is an error in the IP Address
        /// </summary>
        public bool IPAddressIsError { get; set; }

        /// <summary>
        /// Flag indicate whether the port is in error
        /// </summary>
        public bool PortIsError { get; set; }
        public bool UsernameIsError { get; set; }
        public bool PasswordIsError { get; set; }


        /// <summary>
        /// Validate the form data
        /// </summary>
        /// <returns></returns>
        public override bool Validate()
        {
            return true;
        }
    }
}
