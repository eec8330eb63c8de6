/*
 * Declares the WCF operations of the agent: a client uploads an encrypted service file by name and
 * version, then starts, stops and queries that child service.
 */
using System.ServiceModel;

namespace ModernAppService.Loopback
{
    [ServiceContract]
    public interface IServiceHosting
    {
        [OperationContract]
        ServiceResult SendServiceFile(string serviceName, int version, byte[] fileByte);

        /// <summary>
        /// With saveDll true, the decrypted dll is also written beside the stored .sec file, as the
        /// agent tests check.
        /// </summary>
        [OperationContract]
        ServiceResult SendServiceFileEx(string serviceName, int version, byte[] fileByte, bool saveDll);

        [OperationContract]
        ServiceResult StartService(string serviceName, string interfaceName, string className, string packageFamilyName, int version, ServiceRunType runType);

        [OperationContract]
        ServiceResult StopService(string serviceName);

        [OperationContract]
        bool IsServiceStarted(string serviceName);

        [OperationContract]
        bool IsSameVersion(string serviceName, int version);
    }
}
