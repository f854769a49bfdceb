/*
 * Implements the pipe contract by recording each incoming message, stamped with local time, on the
 * shared OsmicNotify instance; it always returns true.
 */
using System;
using System.ServiceModel;


namespace BelleLor.Classes.OsmicWCF
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class TestService : ITestService
    {
        public bool SendMessage(string name)
        {
            OsmicNotify.Instance.LastReadDate = DateTime.Now;
            OsmicNotify.Instance.Message = name;
            return true;
        }
    }
}
