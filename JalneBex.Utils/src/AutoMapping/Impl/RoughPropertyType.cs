/*
 * Coarse categories for property types; several members join two categories with Or.
 */
namespace JalneBex.Utils.AutoMapping.Impl
{
    public enum RoughPropertyType
    {
        Guid,
        DateTime,
        String,
        Boolean,
        BooleanOrInteger,
        BooleanOrString,
        Integer,
        IntegerOrFloating,
        Floating,
        Unsupported
    }
}
