/*
 * Saves and loads emails as compressed blobs. Write serializes the email into one blob and stores
 * each attachment in its own blob whose name comes from the email's blob name. The two Read
 * overloads fetch the email and a single attachment. Every path builds the name from the email id
 * and asks StorageProvidersFactory.Factory for a provider, so writes and reads resolve the same
 * blobs.
 */
using System.ComponentModel.Composition;
using System.IO;
using WelteLio.Email.EmailMessage;
using WelteLio.Email.Persistence;
using WelteLio.Storage;
using WelteLio.Utils.Serialization;

namespace WelteLio.Extensions.Email.Persistence
{
    [Export(typeof(IEmailPersistence))]
    public class DefaultEmailPersistence : IEmailPersistence
    {
        public LorrafenEmail Read(LorrafenEmailId emailId)
        {
            var blobName = new DefaultEmailBlobName(emailId);
            var provider = StorageProvidersFactory.Factory.GetBlobStorageProvider(emailId);

            // The stream is disposed once deserialization returns.
            using (var stream = provider.GetBlobAndInflate(blobName))
            {
                return LorrafenEmail.SafeDeserialize(stream, SerializationUtils.Provider);
            }
        }

        public Stream Read(LorrafenEmailId emailId, System.Guid attachmentId)
        {
            var attachmentBlobName = new DefaultEmailBlobName(emailId).GetAttachmentBlobName(attachmentId);
            var provider = StorageProvidersFactory.Factory.GetBlobStorageProvider(emailId);
            // The inflated stream is returned undisposed, so the caller must dispose it.
            return provider.GetBlobAndInflate(attachmentBlobName);
        }

        public void Write(LorrafenEmail email)
        {
            var blobName = new DefaultEmailBlobName(email.Id);
            var provider = StorageProvidersFactory.Factory.GetBlobStorageProvider(email.Id);

            // The serialized stream is disposed after upload, but attachment streams below are
            // left open.
            using (var stream = SerializationUtils.Serialize(email))
            {
                provider.DeflateAndPutBlob(blobName, stream);
            }

            foreach (var attachment in email.Attachments)
            {
                provider.DeflateAndPutBlob(blobName.GetAttachmentBlobName(attachment.Id), attachment.Stream);
            }
        }
    }
}
