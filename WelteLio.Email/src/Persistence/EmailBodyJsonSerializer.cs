/*
 * Converts a LorrafenEmail to and from a compact JSON stream with Newtonsoft.Json. Both directions
 * use the same type-name handling and SmartContractResolver so that what is written can be read
 * back. Deserialize then points each attachment's Email at its parent, because ignoring reference
 * loops drops those back-links when writing.
 */
using System.IO;
using Newtonsoft.Json;
using WelteLio.Email.EmailMessage;
using WelteLio.Utils;
using WelteLio.Utils.Serialization;

namespace WelteLio.Email.Persistence
{
    public class EmailBodyJsonSerializer:IEmailBodySerializer
    {
        public Stream Serialize(LorrafenEmail email)
        {
            // Auto writes a $type entry only where an object's runtime type differs from its
            // declared type, so Deserialize must use the same setting to rebuild those objects.
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                ContractResolver = new SmartContractResolver()
            };

            string json = JsonConvert.SerializeObject(email, Formatting.None, settings);
            return StreamUtils.StringToStream(json);
        }

        public LorrafenEmail Deserialize(Stream stream)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                ContractResolver = new SmartContractResolver()
            };

            string json = StreamUtils.StreamToString(stream);
            LorrafenEmail email = JsonConvert.DeserializeObject<LorrafenEmail>(json, settings);

            // A null result, such as from the JSON text "null", or an email with no attachments
            // skips the relinking.
            if (email != null && email.Attachments != null)
            {
                foreach (LorrafenEmailAttachment attachment in email.Attachments)
                {
                    attachment.Email = email;
                }
            }

            return email;
        }
    }
}
