using System.Net.Sockets;
using Garbenia.EAC.RuleAction.Discovery;

namespace Valnebex.Net
{
    /// <summary>
    /// Discovery Controller according to RADL Specification
    /// </summary>
    public class DiscoveryController : ControllerBase<DiscoveryController>
    {
        /// <summary>
        /// Parameterless constructor used when the plugin builds its controller list.
        /// </summary>
        public DiscoveryController()
        {
            // do nothing
        }

        /// <summary>
        /// Copy ctor
        /// </summary>
        /// <param name="controller"></param>
        public DiscoveryController(DiscoveryController controller)
            : base(controller)
        {

        }

        /// <summary>
        /// Clone
        /// </summary>
        /// <returns></returns>
        public override object Clone()
        {
            // Cloning goes through the copy constructor so that ControllerBase can carry its state
            // into the new object.
            return new DiscoveryController(this);
        }

        /// <summary>
        /// start of device discovery
        /// </summary>
        public override void BeginDiscoverDevice()
        {
            // do nothing
        }

        /// <summary>
        /// end of device discovery
        /// </summary>
        public override void EndDiscoverDevice()
        {
            // do nothing
        }
    }
}
