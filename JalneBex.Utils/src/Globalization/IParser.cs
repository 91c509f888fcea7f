/*
 * Contract that converts a TextDictionary to and from a string; serializing also takes a requested
 * content type.
 */
namespace JalneBex.Utils.Globalization
{
    public interface IParser
    {
        string Serialize(string requestedContentType, TextDictionary data);

        TextDictionary Deserialize(string data);
    }
}
