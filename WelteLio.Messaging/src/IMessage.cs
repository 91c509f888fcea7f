namespace WelteLio.Messaging
{
    /// <summary>
    /// Marks a class as a message the bus carries.
    /// </summary>
    public interface IMessage
    {
    }
}
