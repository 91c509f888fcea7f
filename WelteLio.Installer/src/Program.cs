/*
 * Runs the installers found in assemblies matching the first argument as a file mask.
 */
namespace WelteLio.Installer {
    class Program {

        static void Main(string[] args) {
            new AzureInstaller(args.Length > 0 ? args[0] : "*").Install();
        }

    }

}
