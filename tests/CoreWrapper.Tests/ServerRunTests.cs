using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using System.Threading.Tasks;
using Mono.Data.Sqlite;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.RemotingSupport;
using Selmevex.Core.License;
using Xunit;

namespace CoreWrapper.Tests
{
    /// <summary>
    /// Server-mode runs behind the licence, through Program's entry point, with this process as the
    /// Core daemon: it serves IRemoteMessage on the daemon's IPC port and keeps what it is sent.
    /// </summary>
    public class ServerRunTests : IDisposable
    {
        private static readonly DaemonMessages Daemon = new DaemonMessages();
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        private readonly string connectionString;

        static ServerRunTests()
        {
            // Runs once per process, in the static constructor, because registering the channel a
            // second time would throw.
            ChannelServices.RegisterChannel(new IpcChannel("SelmevexCoreDaemon"), false);
            RemotingServices.Marshal(Daemon, "ProcessMessage.rem");
        }

        public ServerRunTests()
        {
            // The same process-wide licence value as in RecipeRunTests; the runs check it inside
            // this process.
            MachineLicenseInfo.Instance.LicensedBits = 512;
            Daemon.Messages.Clear();
            Daemon.LogGate = null;
            connectionString = "Data Source=" + Path.Combine(folder, "store.db");
            // Builds the store's schema from RecipeStore.sql in the test binaries' directory.
            Execute(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RecipeStore.sql")));
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Every call binds all three parameters, whether or not the SQL uses them, and returns the
        /// first column of the first row as a long. Statements with no result, such as the INSERT,
        /// give 0.
        /// </summary>
        private long Execute(string sql, Guid id = default(Guid), string contents = null, bool isTemporary = false)
        {
            using (var connection = new SqliteConnection(connectionString))
            using (var command = new SqliteCommand(sql, connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("@id", id.ToString());
                command.Parameters.AddWithValue("@contents", contents);
                // IsTemporary is stored as 1 or 0.
                command.Parameters.AddWithValue("@temporary", isTemporary ? 1 : 0);
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        private Guid StoreRecipe(bool isTemporary)
        {
            var id = Guid.NewGuid();
            // The stored recipe imports bracket.cad by its absolute path and checks Material
            // against Steel.
            string contents = File.ReadAllText(RecipeRunTests.WriteRecipe(folder, Path.Combine(folder, "bracket.cad")));
            Execute("INSERT INTO Recipe (Id, Contents, IsTemporary) VALUES (@id, @contents, @temporary)", id, contents, isTemporary);
            return id;
        }

        private static int RunForTheDaemon(Guid recipeId, string connectionString, params string[] extraArgs)
        {
            // Both delete options are on for every run.
            var args = new List<string> { "-processid", Guid.NewGuid().ToString(), "-recipeid", recipeId.ToString(), "-db", connectionString,
                "-runid", Guid.NewGuid().ToString(), "-deletecax", "true", "-deletecad", "true" };
            args.AddRange(extraArgs);
            return RecipeRunTests.RunMain(args.ToArray());
        }

        [Fact]
        public void ServerRunReportsToTheDaemonAndDeletesTheStoredRecipeAndImports()
        {
            Guid id = StoreRecipe(true);
            string pipeName = "progress-" + Guid.NewGuid();
            var progressLines = new List<string>();
            // The run waits at its first log line until the pipe has carried a line, so that a run
            // this short still reaches the pipe.
            Daemon.LogGate = new ManualResetEventSlim();
            Task pipeServer = Task.Run(() =>
            {
                using (var pipe = new NamedPipeServerStream(pipeName))
                {
                    pipe.WaitForConnection();
                    using (var reader = new StreamReader(pipe))
                        for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                        {
                            progressLines.Add(line);
                            Daemon.LogGate.Set();
                        }
                }
            });

            // With a temporary recipe the run is expected to succeed and to report progress over
            // the named pipe as well as to the daemon.
            Assert.Equal(0, RunForTheDaemon(id, connectionString, "-progresspipe", pipeName));
            // The reader ends when the run closes its end of the pipe; the test waits at most 10
            // s.
            Assert.True(pipeServer.Wait(10000));

            // The exact order the daemon must receive: RunMessage entries as 'topic: message' and
            // LogMessage entries as 'level topic: message'.
            Assert.Equal(new[] { "StatusUpdate: ", "Info info: Executing ImportCmd", "CommandExecuted: Import command finished.",
                "Info info: Executing CheckAttributeCmd", "Success: " }, Daemon.Messages);
            Assert.NotEmpty(progressLines);
            // Each progress line starts with a three-digit percent from 000 to 099, or with 100,
            // and the last line reaches 100.
            Assert.All(progressLines, line => Assert.Matches("^(0\\d\\d|100)", line));
            Assert.StartsWith("100", progressLines[progressLines.Count - 1]);
            // The temporary recipe's row and the imported file are both gone.
            Assert.Equal(0, Execute("SELECT COUNT(*) FROM Recipe"));
            Assert.False(File.Exists(Path.Combine(folder, "bracket.cad")));
        }

        [Fact]
        public void ARecipeNotInTheStoreIsReported()
        {
            // A GUID that matches no row. The exit code is not checked, only the two error
            // messages.
            RunForTheDaemon(Guid.NewGuid(), connectionString);
            Assert.Contains("Error: Recipe could not be retrieved from database.", Daemon.Messages);
            Assert.Contains("Error: Could not get the recipe.", Daemon.Messages);
        }

        [Fact]
        public void AStoredRecipeThatIsNotTemporaryIsNotDeleted()
        {
            // Two non-temporary rows are stored and only the second is run; a COUNT(*) of 2 shows
            // neither row was deleted.
            StoreRecipe(false);
            Guid id = StoreRecipe(false);
            RunForTheDaemon(id, connectionString);
            Assert.Contains("Error: Could not delete the recipe.", Daemon.Messages);
            Assert.Equal(2, Execute("SELECT COUNT(*) FROM Recipe"));
        }

        private class DaemonMessages : MarshalByRefObject, IRemoteMessage
        {
            public List<string> Messages { get; } = new List<string>();
            public ManualResetEventSlim LogGate { get; set; }

            public void RunMessage(Guid processId, ProcessStatusMessage topic, string message)
            {
                // Calls arrive on remoting threads, so additions to the list are serialized.
                lock (Messages)
                    Messages.Add(topic + ": " + message);
            }

            public void LogMessage(Guid runId, LoggingLevel level, string topic, string message)
            {
                // While a gate is set, each log call waits up to 10 s, holding the run until the
                // pipe reader sets it.
                LogGate?.Wait(10000);
                lock (Messages)
                    Messages.Add(level + " " + topic + ": " + message);
            }

            public override object InitializeLifetimeService()
            {
                // A null lease keeps the marshalled object alive for the whole test run instead of
                // letting it expire.
                return null;
            }
        }
    }
}
