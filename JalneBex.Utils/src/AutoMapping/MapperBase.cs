/*
 * Caches parsed type information per Type, built from the current Configuration on first request.
 * Configure swaps the configuration but keeps the cache, so types parsed earlier keep their old
 * settings until ClearTypeCache is called.
 */
using System;
using JalneBex.Utils.AutoMapping.Helpers;

namespace JalneBex.Utils.AutoMapping
{
    public class MapperBase
    {
        private readonly SynchronizedCache<Type, ParsedType> _parsedTypes = new SynchronizedCache<Type, ParsedType>();

        public MapperBase()
        {
            Configuration = new MappingConfiguration();
        }

        public MappingConfiguration Configuration { get; private set; }

        public void ClearTypeCache()
        {
            _parsedTypes.Clear();
        }

        public MapperBase Configure(MappingConfiguration configuration)
        {
            Configuration = configuration;
            return this;
        }

        public ParsedType GetParsedTypeInfo(Type type)
        {
            // The factory reads Configuration at the moment the entry is first created, not on
            // later lookups.
            return _parsedTypes.FetchOrCreateItem(type, () => new ParsedType(Configuration, type));
        }
    }
}
