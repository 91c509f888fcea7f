/*
 * Contract for keeping one object per key within some scope, with lookup, bind and unbind.
 */
namespace JalneBex.Storage.ObjectBindings
{
    public interface ICurrentObjectBindingsProvider
    {
        object GetObjectContext(object key);
        bool HasBind(object key);
        void Bind(object key, object context);
        object Unbind(object key);
    }
}
