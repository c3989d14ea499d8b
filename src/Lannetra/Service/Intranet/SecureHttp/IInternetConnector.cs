/*
 * Declares two operations that take relay credentials: connecting with string progress reports,
 * and deleting a service bus subscription.
 */
using System;

using Lannetra.AbsentTimes.Internal.Generated.Lx;

namespace Lannetra.Service.Intranet.SecureHttp {
    public interface IInternetConnector {
        void Connect(InternetRelayCredentials internetRelayCredentials, IProgress<string> progress);
        void DeleteSubscriptionFromServiceBus(InternetRelayCredentials internetRelayCredentials);
    }
}
