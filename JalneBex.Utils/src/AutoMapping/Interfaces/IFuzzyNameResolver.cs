/*
 * Contract for matching a query parameter name and value to a parsed property, given the
 * properties resolved so far.
 */
using System.Collections.Generic;
using JalneBex.Utils.AutoMapping.Helpers;

namespace JalneBex.Utils.AutoMapping.Interfaces
{
    public interface IFuzzyNameResolver
    {
        string ResolveSingleParam(string queryParamName, object value, IEnumerable<ParsedPropertyBase> allProperties, IDictionary<string, object> alreadyResolvedProperties);

        /// <summary>
        /// Reduces a property-to-parameter map to a string-to-string dictionary.
        /// </summary>
        Dictionary<string, string> RemoveDuplicateMappings(PropertyToParamFuzzyDictionary map);
    }
}
