/*
 * Contract for configuration objects that build a queue transport.
 */
using WelteLio.Messaging.Core;

namespace WelteLio.Messaging.Config
{
	public interface IQueueTransportConfiguration
	{
		IQueueTransport CreateTransport();
	}
}
