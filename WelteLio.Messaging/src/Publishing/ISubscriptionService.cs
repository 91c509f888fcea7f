/*
 * WCF service contract through which endpoints subscribe or unsubscribe by message type name, both
 * given as strings.
 */
using System.ServiceModel;

namespace WelteLio.Messaging.Publishing
{
    [ServiceContract]
    public interface ISubscriptionService
    {
        [OperationContract]
        void Subscribe(string messageType, string endpoint);

        [OperationContract]
        void Unsubscribe(string messageType, string endpoint);
    }
}
