/*
 * Message type that takes a cleanup call carrying a DontBotherAgainException.
 */
namespace WelteLio.Messaging
{
	public interface ICleanAfterExceptionMessage : IMessage
	{
		void CleanAfterException(DontBotherAgainException e);
	}
}
