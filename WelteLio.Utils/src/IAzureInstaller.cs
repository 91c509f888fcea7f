namespace WelteLio.Utils
{
    /// <summary>
    /// Something the installer sets up on the machine; exported through MEF.
    /// </summary>
    public interface IAzureInstaller
    {
        void Install();
    }
}
