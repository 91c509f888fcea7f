/*
 * Error codes read from table storage responses; the last two names are aliases for existing
 * values.
 */
namespace WelteLio.Storage
{
    public enum AtsError
    {
        EntityAlreadyExists,
        ConditionNotMet,
        InvalidInput,
        ResourceNotFound,

        Unknown,

        PreConditionFailed = ConditionNotMet,
        NoEntityFound = ResourceNotFound,
    }
}
