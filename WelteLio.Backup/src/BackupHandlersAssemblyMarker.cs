/*
 * Holds a constant only; message discovery uses this class to find the handlers in this assembly.
 */
namespace WelteLio.Backup
{
    public static class BackupHandlersAssemblyMarker
    {
        public const string Purpose = "just marker for messaging to discover handlers";
    }
}
