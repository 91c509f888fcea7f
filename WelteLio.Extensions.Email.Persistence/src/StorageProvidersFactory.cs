/*
 * Supplies the blob storage provider for an email through a replaceable static Factory. Until a
 * factory is assigned, Factory returns a default instance that is created lazily.
 */
using WelteLio.Email.EmailMessage;
using WelteLio.Storage;

namespace WelteLio.Extensions.Email.Persistence
{
    public interface IStorageProvidersFactory
    {
        IBlobStorageProvider GetBlobStorageProvider(LorrafenEmailId emailId);
    }

    public class StorageProvidersFactory : IStorageProvidersFactory
    {
        private static IStorageProvidersFactory _factory;

        public static IStorageProvidersFactory Factory
        {
            // NestedFactory's static constructor first runs when Nested is read, which builds the
            // default instance. Assigning null restores this default.
            get { return _factory ?? NestedFactory.Nested; }
            set { _factory = value; }
        }

        public IBlobStorageProvider GetBlobStorageProvider(LorrafenEmailId emailId)
        {
            // The id is ignored, and each call creates a new provider.
            return new BlobStorageProvider();
        }

        private static class NestedFactory
        {
            static NestedFactory()
            {
                Nested = new StorageProvidersFactory();
            }

            internal static StorageProvidersFactory Nested { get; private set; }
        }
    }
}
