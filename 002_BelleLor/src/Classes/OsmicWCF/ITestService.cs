/*
 * Declares the service contract through which a client sends a string message and gets back a
 * boolean.
 */
using System.ServiceModel;

namespace BelleLor.Classes.OsmicWCF
{    
    [ServiceContract(Namespace = "http://ettdcosmicbindinghost")]
    public interface ITestService
    {
        [OperationContract]
        bool SendMessage(string message);
    }
}
