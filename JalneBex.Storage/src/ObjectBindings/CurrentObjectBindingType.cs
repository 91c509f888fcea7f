/*
 * Selects where bindings are kept; None leaves CurrentObjectBinding without a provider.
 */
namespace JalneBex.Storage.ObjectBindings
{
    public enum CurrentObjectBindingType
    {
        None, Call, Web, ThreadStatic
    }
}
