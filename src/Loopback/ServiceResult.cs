/*
 * WCF data contract returned by the hosting calls: ResultType tells success or failure, and
 * ErrorMessage carries the reason or a short status such as Success.
 */
using System.Timers;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.Xml.Serialization;
using ModernAppService.Data;
using System.Runtime.Serialization;

namespace ModernAppService.Loopback
{
    [DataContract]
    public class ServiceResult
    {
        [DataMember]
        public string ErrorMessage { get; set; }
        [DataMember]
        public ServiceResultType ResultType { get; set; }

        public ServiceResult(ServiceResultType resultType, string errorMessage)
        {
            ResultType = resultType;
            ErrorMessage = errorMessage;
        }
    }
}
