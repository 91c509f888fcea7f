/*
 * Contract that adds parsing a query into a name-value collection to string encoding.
 */
namespace JalneBex.Utils.AutoMapping.Interfaces
{
    public interface IQueryParser : IStringEncoder
    {
        CustomNameValueCollection Parse(string query);
    }
}
