/*
 * Contract for encoding and decoding query strings.
 */
namespace JalneBex.Utils.AutoMapping.Interfaces
{
    public interface IStringEncoder
    {
        string Encode(string query);

        string Decode(string query);
    }
}
