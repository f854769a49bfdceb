using System;
using System.ServiceModel;

namespace BelleLor.Classes.OsmicWCF
{
    /// <summary>
    /// Hosts the one TestService on a named pipe, so that a client's SendMessage reaches
    /// OsmicNotify.
    /// </summary>
    public class WCFPipeManager
    {
        public const string PipeAddress = "net.pipe://localhost/ettdcosmicbindinghost";

        private ServiceHost host;

        public void Open()
        {
            this.host = new ServiceHost(new TestService());
            this.host.AddServiceEndpoint(typeof(ITestService), new NetNamedPipeBinding(), PipeAddress);
            this.host.Open();
        }

        public void Close()
        {
            if (this.host != null)
                this.host.Close();
        }
    }

    public class WCFPipeMessageHandler
    {
    }

    /// <summary>
    /// Carries no data, so MessageReceived handlers get only the sender.
    /// </summary>
    public class WCFPiperMessageEventArgs : EventArgs
    {
    }
}
