/*
 * WCF contract; SecureHttpServer passes WebGet a command path and writes back its string.
 */
using System.ServiceModel;

namespace Lannetra.Service.Intranet.SecureHttp {
    [ServiceContract]
    public interface IRestService {
        [OperationContract]
        string WebGet(string url);
    }
}
