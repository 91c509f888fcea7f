/*
 * Runs each backup and restore cmdlet in a separate process that loads the cmdlet assembly, feeds
 * it answers on standard input, and reads the queue the cmdlet should have written to, so the JSON
 * of each request can be checked. Covers the four cmdlets with -Force, then the confirmation
 * prompt, -WhatIf, and the exit code and error text for missing, empty or failing parameters.
 * Every run passes the same connection string that Queue parses, so cmdlets and checks share one
 * account's queues.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The cmdlets, run by the PowerShell host stand-in as a user runs them, against an account of
    /// their own (so the tests' bus does not take their messages).
    /// </summary>
    public class CmdletTests
    {
        private const string Account = "DefaultEndpointsProtocol=http;AccountName=cmdlets;AccountKey=a2V5;BlobEndpoint=http://127.0.0.1:10000/cmdlets;QueueEndpoint=http://127.0.0.1:10001/cmdlets;TableEndpoint=http://127.0.0.1:10002/cmdlets";

        /// <summary>
        /// Builds a queue client from the connection string's queue endpoint and credentials and
        /// creates the queue if needed, so reads and Clear do not fail on a fresh account.
        /// </summary>
        private static CloudQueue Queue(string name)
        {
            var account = CloudStorageAccount.Parse(Account);
            var queue = new CloudQueueClient(account.QueueEndpoint.ToString(), account.Credentials).GetQueueReference(name);
            queue.CreateIfNotExist();
            return queue;
        }

        /// <summary>
        /// Takes one message, hiding it for a minute so it is not seen again within the test, and
        /// returns its body as UTF-8 text, or null when the queue is empty.
        /// </summary>
        private static string Next(string queue)
        {
            var message = Queue(queue).GetMessage(TimeSpan.FromMinutes(1));
            return message == null ? null : Encoding.UTF8.GetString(message.AsBytes);
        }

        /// <summary>
        /// Input is written and then closed before any output is read, so a prompt's answer is
        /// ready and the host sees the end of input. Standard output is read in full before
        /// standard error and the two are returned joined; the exit code is read after the process
        /// ends.
        /// </summary>
        private static int Run(string input, out string output, params string[] arguments)
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "PSHost.exe") + "\" \"" + Path.Combine(folder, "WelteLio.Backup.Cmdlets.dll") + "\" " + string.Join(" ", arguments))
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void EachCmdletQueuesItsRequest()
        {
            // Clearing all four queues first means Next returns only messages this test queued.
            foreach (var queue in new[] { "backuptables", "backupblobs", "restoretables", "restoreblobs" })
                Queue(queue).Clear();
            string output;

            // The connection string is wrapped in double quotes because all arguments are joined
            // into one command line and it must stay one argument.
            Assert.Equal(0, Run("", out output, "Backup-Table", "-Configuration", "tableBackup", "-conn", "\"" + Account + "\"", "-Force", "$true"));
            Assert.Contains("\"BackupConfiguration\":\"tableBackup\"", Next("backuptables"));
            Assert.Equal(0, Run("", out output, "Backup-Conatiner", "-Configuration", "blobBackup", "-StorageAccountConnectionString", "\"" + Account + "\"", "-Force", "$true"));
            Assert.Contains("\"BackupConfiguration\":\"blobBackup\"", Next("backupblobs"));
            Assert.Equal(0, Run("", out output, "Restore-Table", "-Container", "backup-x", "-Table", "customers", "-conn", "\"" + Account + "\"", "-Force", "$true"));
            Assert.Contains("\"TableName\":\"customers\"", Next("restoretables"));
            // This call also checks that the parallelism argument arrives as the JSON number 2,
            // not as a string.
            Assert.Equal(0, Run("", out output, "Restore-Container", "-BaseContainer", "backup-y", "-OriginalContainer", "datasales", "-MaxDegreeOfParallelism", "2", "-conn", "\"" + Account + "\"", "-Force", "$true"));
            var restore = Next("restoreblobs");
            Assert.Contains("\"OriginalContainerName\":\"datasales\"", restore);
            Assert.Contains("\"MaxDegreeOfParallelism\":2", restore);
        }

        [Fact]
        public void PromptsWhatIfAndRefusedParameters()
        {
            Queue("backuptables").Clear();
            string output;

            // without -Force the prompt decides
            Assert.Equal(0, Run("n\n", out output, "Backup-Table", "-Configuration", "tableBackup", "-conn", "\"" + Account + "\""));
            // Answering n still exits with 0 but queues nothing; answering y queues the request.
            Assert.Contains("Do you want to backup tables using tableBackup configuration?", output);
            Assert.Null(Next("backuptables"));
            Assert.Equal(0, Run("y\n", out output, "Backup-Table", "-Configuration", "tableBackup", "-conn", "\"" + Account + "\""));
            Assert.NotNull(Next("backuptables"));

            // -WhatIf prints its What if text and queues nothing, with no answer on input.
            Assert.Equal(0, Run("", out output, "Backup-Table", "-Configuration", "tableBackup", "-conn", "\"" + Account + "\"", "-WhatIf"));
            Assert.Contains("What if", output);
            Assert.Null(Next("backuptables"));

            // A missing or empty -Configuration ends with exit code 1 and the parameter error in
            // the output.
            Assert.Equal(1, Run("", out output, "Backup-Table", "-conn", "\"" + Account + "\"", "-Force", "$true"));
            Assert.Contains("missing mandatory parameters: Configuration", output);
            Assert.Equal(1, Run("", out output, "Backup-Table", "-Configuration", "\"\"", "-conn", "\"" + Account + "\"", "-Force", "$true"));
            Assert.Contains("null or empty", output);

            // a failure inside the cmdlet is written as its error
            Assert.Equal(1, Run("", out output, "Backup-Table", "-Configuration", "tableBackup", "-conn", "NotAConnectionString=1", "-Force", "$true"));
            // The error text starts with the cmdlet's name.
            Assert.Contains("Backup-Table : ", output);
        }
    }
}
