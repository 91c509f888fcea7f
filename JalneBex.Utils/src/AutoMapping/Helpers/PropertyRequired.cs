/*
 * Three-state flag that separates an unset requirement from explicit true or false.
 */
namespace JalneBex.Utils.AutoMapping.Helpers
{
    public enum PropertyRequired
    {
        NotDefined,
        False,
        True
    }
}
