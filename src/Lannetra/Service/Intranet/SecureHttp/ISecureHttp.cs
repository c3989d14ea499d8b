/*
 * WCF contract exposing the host address, as a string and as a Uri.
 */
using System;
using System.ServiceModel;

namespace Lannetra.Service.Intranet.SecureHttp {
    [ServiceContract]
    public interface ISecureHttp {

        [OperationContract]
        string GetHttpAddress();

        [OperationContract]
        Uri GetHostUrl();
    }
}
