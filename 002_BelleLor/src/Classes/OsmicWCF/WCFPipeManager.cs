using System;
using System.ServiceModel;

namespace BelleLor.Classes.OsmicWCF
{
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
