/*
 * Declares a WCF service contract with two operations, one taking an id plus software details, the
 * other only an id.
 */
using System.ServiceModel;

namespace Telmetra.Data.nisUpdate.IPC
{
    [ServiceContract]
    public interface IControl
    {
        [OperationContract]
        void RegisterSoftware(string id, string name, int arch, string version, string installPath);

        [OperationContract]
        void RemoveSoftware(string id);
    }
}
