/*
 * Contract for turning an email into a stream and reading it back.
 */
using System.IO;
using WelteLio.Email.EmailMessage;

namespace WelteLio.Email.Persistence
{
    public interface IEmailBodySerializer
    {
        Stream Serialize(LorrafenEmail email);

        LorrafenEmail Deserialize(Stream stream);
    }
}
