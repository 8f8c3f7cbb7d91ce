/*
 * Runs one automation recipe in a worker process and reports the outcome through an
 * ICoreWrapperCommunicationLink. The constructor points the shared logging document at this object
 * so log entries reach the link, sets up the cache manager, and installs a data connector model
 * that reads the recipe field and the current CAD product each time it is called. Start checks the
 * license, fetches and prepares the recipe, and runs it while optional progress goes to a named
 * pipe and to standard output. It then turns the script result into a status message and finishes
 * in PerformCleanUpBeforeShutDown on every path, which shuts the cache down and deletes imported
 * files and the recipe when the flags ask for it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.IO.Pipes;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Relay;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Delegates;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Logging.Formats;
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.RemotingSupport;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Component.Caching.Implementation.Manager;
using Selmevex.Core.Component.Caching.Interfaces.Manager;
using Selmevex.Core.License;

using System.Globalization;
using Selmevex.Core.Framework.Licensing;



namespace Selmevex.Core.Server.Automation
{
    /// <summary>
    /// Serves as both the licensed component that gates execution and the transport the logging
    /// document sends its entries through.
    /// </summary>
    public class CoreWrapper : ILicensedComponent, ILoggingTransport
    {
        private string licenseMessageString = "";
        LoggingDocument logger;
        /// <summary>
        /// Parsed from the constructor's string argument; when true, cleanup asks the link to
        /// delete the recipe itself.
        /// </summary>
        private readonly bool deleteCaxFile;
        /// <summary>
        /// Parsed from the constructor's string argument; when true, cleanup deletes every file
        /// named by the recipe's first import command.
        /// </summary>
        private readonly bool deleteCadFile;
        /// <summary>
        /// Set only when the license check fails in the constructor, and sent by Start in that case
        /// together with licenseMessageString.
        /// </summary>
        private readonly ProcessStatusMessage licenseMessage;
        /// <summary>
        /// Stays null until Start loads a recipe; the data connector model reads it through
        /// GetRecipe, so callbacks made before that see null.
        /// </summary>
        private CadScriptDocument recipe;

        private readonly ICoreWrapperCommunicationLink commLink;
        private readonly bool suppressCommandExecuted;

        /// <summary>
        /// Starts at construction time, so the first stdout progress line can appear only after the
        /// interval has passed since the wrapper was created.
        /// </summary>
        private DateTime lastStdOutProgressTime = DateTime.Now;
        private readonly TimeSpan stdOutProgressInterval = new TimeSpan(0, 0, 0, 3);

        /// <summary>
        /// Both flags arrive as text and go through bool.Parse, so anything other than "true" or
        /// "false" (case-insensitive) throws a FormatException here.
        /// </summary>
        public CoreWrapper(string deleteCaxFile, string deleteCadFile, ICoreWrapperCommunicationLink commLink, bool suppressCommandExecuted)
        {
            // Assigned before the logger and cache are set up, because InitializeCacheManager and
            // TransportLogMessage both write through commLink.
            this.commLink = commLink;
            this.suppressCommandExecuted = suppressCommandExecuted;
            logger = LoggingDocument.Instance;
            logger.SetApplicationType(LoggingApplicationType.ServerWrapper);
            logger.SetEventLogConnector(new CoreEventLogConnector());
            logger.SetFileLogConnector(new CoreFileConnector());
            logger.SetLogEntryFormat(new CoreLogEntryFormat());
            logger.SetLoggingTransport(this);
            InitializeCacheManager();

            // Parsed after the cache is initialized, so a bad flag string throws only after the
            // cache manager has already been configured.
            this.deleteCaxFile = bool.Parse(deleteCaxFile);
            this.deleteCadFile = bool.Parse(deleteCadFile);
            // The license is also checked again at the start of Start; this check only prepares
            // the message that Start sends.
            if (IsLicensed() == false)
            {
                licenseMessage = ProcessStatusMessage.Logging;
                licenseMessageString = "Could not obtain a valid license.";
            }

            // The lambdas are evaluated at each use, so the connector always sees the current
            // recipe and CAD document, not their values at construction.
            CoreToolkitFactory.Instance.DataConnectorModel = new AttributeDataConnectorModel(
                    GetRecipe,
                    () => GetProduct(),
                    (o, a) => GetProduct().GetOfflineValue(o, a)
            );
        }

        /// <summary>
        /// Always 0 for this component; the check that matters is the one in IsLicensed.
        /// </summary>
        public int Bit
        {
            get { return 0; }
        }

        /// <summary>
        /// Requires license bit 512 to be enabled in CoreLicenseManager.
        /// </summary>
        public bool IsLicensed()
        {
            return (CoreLicenseManager.AreBitsEnabled(512));
        }

        /// <summary>
        /// Uses disk caching unless the SELMEVEX_CACHE environment variable is exactly "off"
        /// (case-sensitive). If switching to disk mode returns false, the mode is left as the
        /// manager set it and nothing is logged.
        /// </summary>
        private void InitializeCacheManager()
        {
            if (Environment.GetEnvironmentVariable("SELMEVEX_CACHE") == "off")
            {
                CoreCacheManager.Instance.SetCacheMode(ECacheMode.None);
            }
            else if (CoreCacheManager.Instance.SetCacheMode(ECacheMode.Disk))
            {
                // The error handler is attached only when both the mode and the location succeed;
                // if the location fails, caching is turned off again so later steps never use a
                // half-configured disk cache.
                if (CoreCacheManager.Instance.SetCacheLocation("SelmevexCoreServerCache", false))
                {
                    CoreCacheManager.Instance.CacheError += CoreCacheManager_CacheError;
                }
                else
                {
                    CoreCacheManager.Instance.SetCacheMode(ECacheMode.None);
                    commLink.Log(LoggingLevel.Error, "error", "Error initializing the cache manager. Cache will not be used.");
                }
            }
        }

        /// <summary>
        /// Detaching the handler and clearing documents happen only when a cache mode is active,
        /// but Terminate(true) runs in every case.
        /// </summary>
        private void TerminateCacheManager()
        {
            if (CoreCacheManager.Instance.GetCacheMode() != ECacheMode.None)
            {
                CoreCacheManager.Instance.CacheError -= CoreCacheManager_CacheError;
                if (!CoreCacheManager.Instance.ClearCacheDocuments(true))
                {
                    commLink.Log(LoggingLevel.Warn, "info", "Error deleting cache documents in TerminateCacheManager method.");
                }
            }

            CoreCacheManager.Instance.Terminate(true);
        }

        private void CoreCacheManager_CacheError(object sender, CacheErrorEventArgs e)
        {
            commLink.Log(LoggingLevel.Error, "error", "Error saving data to cache");
        }

        private IScriptDocument GetRecipe()
        {
            return recipe;
        }

        /// <summary>
        /// Returns null when the factory has no CAD document, since the cast result is checked with
        /// the null-conditional call.
        /// </summary>
        private static ICadProduct GetProduct()
        {
            var doc = (ICadDocument) CoreToolkitFactory.Instance.GetCadDocument();
            return doc?.GetProduct();
        }


        /// <summary>
        /// Sends at most one final status message, except that a failed recipe deletion in cleanup
        /// adds an Error message afterwards.
        /// </summary>
        public void Start(string progressPipe, bool enableStdoutProgress)
        {
            // When unlicensed, cleanup gets null, so no imported files are deleted, but the recipe
            // may still be deleted if deleteCaxFile is set.
            if (IsLicensed() == false)
            {
                commLink.SendMessage(licenseMessage, licenseMessageString);
                PerformCleanUpBeforeShutDown(null);
                return;
            }

            try
            {
                // Sent with an empty text; the stdout link prints nothing for an empty
                // StatusUpdate.
                commLink.SendMessage(ProcessStatusMessage.StatusUpdate, "");

                // Load the recipe
                IScriptDocument automationDoc = commLink.GetRecipe();
                // A null recipe or one with no commands takes the "Could not get the recipe."
                // path, but cleanup still runs in the outer finally.
                if (automationDoc != null && automationDoc.CommandCount > 0)
                {
                    // The recipe from the link is copied into a new CadScriptDocument and fixed up
                    // before the replay script is prepared from it.
                    recipe = new CadScriptDocument();
                    recipe.CopyFromAndFixUp(automationDoc);
                    recipe = (CadScriptDocument) recipe.PrepareReplayScript(ECadCommandType.ParameterizationCommands, ECadCommandType.QualityAssuranceCommands);
                    // Cleared so that the run has no user input service during unattended
                    // execution.
                    recipe.SetVariable("UserInputService", (IUserInputService) null);


                    // Handle progress calculations and the named pipe running on a different thread.
                    var progressToken = new ProgressTracker();
                    // One top-level item: the script runs on a subtracker of it, and FinishedItem
                    // in the finally block marks that item done, even if execution throws.
                    progressToken.Init(1);


                    IScriptOutputArgs outputArgs = null;

                    Task progressTask = null;
                    CancellationTokenSource progressTaskCancellationTokenSource = null;
                    // The pipe client starts only when a pipe name is given, and it runs on its
                    // own task while the script executes on this thread.
                    if (!string.IsNullOrEmpty(progressPipe))
                    {
                        progressTaskCancellationTokenSource = new CancellationTokenSource();
                        var cancellationToken = progressTaskCancellationTokenSource.Token;
                        progressTask = StartNamedPipeProgressUpdateClient(progressPipe, progressToken, cancellationToken);
                    }

                    if (enableStdoutProgress)
                    {
                        progressToken.ProgressChangeCallback = WriteProgressToStdOut;
                    }


                    try
                    {
                        // When suppressCommandExecuted is set, no CommandExecuted messages are
                        // sent. The handler is detached only after a normal return.
                        if (!suppressCommandExecuted)
                        {
                            recipe.CommandExecuted += CommandExecuted;
                        }

                        // Execute recipe
                        outputArgs = recipe.ExecuteScript(progressToken.CreateSubtracker(), recipe);

                        if (!suppressCommandExecuted)
                        {
                            recipe.CommandExecuted -= CommandExecuted;
                        }
                    }
                    finally
                    {
                        progressToken.FinishedItem();

                        if (progressTask != null)
                        {
                            // Cancels the token, then waits at most 10 seconds for the pipe loop
                            // to notice it; the loop checks the token between its half-second
                            // sleeps.
                            progressTaskCancellationTokenSource.Cancel();
                            progressTask.Wait(10000);
                            try
                            {
                                progressTask.Dispose();
                            }
                            catch
                            {
                                /* Do nothing.  We know it fails occasionally. */
                            }
                            progressTaskCancellationTokenSource.Dispose();
                        }
                    }


                    // A successful run with any error text becomes a Warning; HandleScriptOutput
                    // returns an empty string only when there are no errors at all.
                    if (outputArgs.Success)
                    {
                        var message = HandleScriptOutput(GetImportedFiles(recipe), outputArgs);
                        commLink.SendMessage(string.IsNullOrEmpty(message) ? ProcessStatusMessage.Success : ProcessStatusMessage.Warning, message);
                    }
                    else
                    {
                        var message = HandleScriptOutput(GetImportedFiles(recipe), outputArgs);
                        commLink.SendMessage(ProcessStatusMessage.RecipeExecutionFailed, message);
                    }
                }
                else
                {
                    commLink.SendMessage(ProcessStatusMessage.Error, "Could not get the recipe.");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown by the script or by the progress cleanup, is
                // sent in full as an Error message.
                commLink.SendMessage(ProcessStatusMessage.Error, ex.ToString());
            }
            finally
            {
                // Gets the recipe field, which is still null if loading never reached the copy
                // step.
                PerformCleanUpBeforeShutDown(recipe);
            }
        }

        /// <summary>
        /// Registered as the progress tracker's callback, so it runs on whatever thread reports
        /// progress. A call inside the 3-second interval is dropped, not queued.
        /// </summary>
        private void WriteProgressToStdOut(string status, double percentComplete)
        {
            // Throttle to once every so often
            if ((DateTime.Now - lastStdOutProgressTime) > stdOutProgressInterval)
            {
                // Produces output such as progress:{"pc":42.5,"msg":"Importing"}. The status text
                // is inserted unescaped; the number uses the invariant culture, so the decimal
                // separator is always a point.
                commLink.SendMessage(ProcessStatusMessage.StandardOutProgress, string.Format(CultureInfo.InvariantCulture, "progress:{{\"pc\":{0:F1},\"msg\":\"{1}\"}}", percentComplete, status));
                // Updated only after a message is sent, so the interval is measured from the last
                // line written.
                lastStdOutProgressTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Only the "ImportCmd" command produces a message; every other executed command is
        /// ignored.
        /// </summary>
        private void CommandExecuted(object sender, CommandExecuteEventArgs e)
        {
            if (e.CommandName == "ImportCmd")
            {
                commLink.SendMessage(ProcessStatusMessage.CommandExecuted, "Import command finished.");
            }
        }

        /// <summary>
        /// Connects as a client to a pipe that another process must already serve. A failed
        /// 20-second connect or a broken pipe ends the task silently through the catch.
        /// </summary>
        private static Task StartNamedPipeProgressUpdateClient(string pipeName, ProgressTracker progressTracker, CancellationToken cancellationToken)
        {
            Action progressAction = () =>
            {
                try
                {
                    using (var npsc = new NamedPipeClientStream(pipeName))
                    {
                        npsc.Connect(20000);     // 20s to connect
                        using (var sw = new StreamWriter(npsc))
                        {
                            double progress = 0.0;
                            string status = null;
                            // The loop stops once progress reaches 100, on cancellation, or when
                            // the pipe disconnects; the 100 line itself is still written before
                            // the exit.
                            while ((progress < 100.0) && !cancellationToken.IsCancellationRequested && npsc.IsConnected)
                            {
                                Thread.Sleep(500);
                                progressTracker.GetProgress(ref status, ref progress);

                                // Clamped to 0–100 so the three-digit prefix stays valid, for
                                // example 104.2 becomes 100 and is written as "100" followed by
                                // the status.
                                if (progress < 0.0)
                                {
                                    progress = 0.0;
                                }

                                if (progress > 100.0)
                                {
                                    progress = 100.0;
                                }

                                // Each line is the truncated percentage as three digits followed
                                // directly by the status text: 7.9 with status "Importing" gives
                                // "007Importing".
                                sw.WriteLine(((int)progress).ToString("D3", CultureInfo.InvariantCulture) + status);
                                sw.Flush();
                            }
                        }
                    }
                }
                catch
                {
                    // Errors are expected at some point on recipe termination, in which case the pipe will cease.
                }
            };


            // If the token is already cancelled when StartNew is called, the action never runs.
            return Task.Factory.StartNew(progressAction, cancellationToken);
        }

        /// <summary>
        /// Reads only the first ImportCmd in the script; with no import command, or arguments of
        /// another type, the list is empty.
        /// </summary>
        private static IList<string> GetImportedFiles(IScriptDocument automationDoc)
        {
            var importedFiles = new List<string>();
            var importCommand = automationDoc.FindFirstCommandWithName("ImportCmd") as IImportCmd;
            if (importCommand != null)
            {
                foreach (ICommandArgs cmdArgs in importCommand.CommandArgsList)
                {
                    var importArg = cmdArgs as IImportExportCmdArgs;
                    if (importArg != null)
                    {
                        // One entry may hold several names in multi-file encoded form. Report
                        // output and the deletion in cleanup both decode them.
                        importedFiles.Add(importArg.Filename);
                    }
                }
            }
            return importedFiles;
        }

        /// <summary>
        /// Takes the document whose imported files are deleted; passing null skips file deletion
        /// but still shuts down the cache and may delete the recipe.
        /// </summary>
        private void PerformCleanUpBeforeShutDown(IScriptDocument automationDoc)
        {
            // Perform this cleanup as early as we can
            TerminateCacheManager();

            // Empty names are skipped, and each entry is decoded with DecodeMultipleFilenames
            // before deletion.
            if (deleteCadFile && automationDoc != null)
            {
                foreach (string fileName in GetImportedFiles(automationDoc))
                {
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        // A file that can't be deleted is logged, and the other files and the
                        // recipe are still deleted.
                        foreach (string file in MultiFilenameHelpers.DecodeMultipleFilenames(fileName))
                        {
                            try
                            {
                                File.Delete(file);
                            }
                            catch (Exception ex)
                            {
                                commLink.Log(LoggingLevel.Warn, "info", "Error deleting imported file " + file + ": " + ex.Message);
                            }
                        }
                    }
                }
            }

            if (deleteCaxFile)
            {
                // The stdout link throws NotImplementedException here, so deleteCaxFile must be
                // false with it; a dry run always passes false.
                if (! commLink.DeleteRecipe())
                {
                    commLink.SendMessage(ProcessStatusMessage.Error, "Could not delete the recipe.");
                }
            }
        }

        /// <summary>
        /// Builds a plain-text report with a summary, file details for each imported file and
        /// per-command errors.
        /// </summary>
        private static string HandleScriptOutput(IList<string> importedFiles, IScriptOutputArgs scriptOutputArgs)
        {
            if (string.IsNullOrEmpty(scriptOutputArgs.ErrorMessage) &&
                scriptOutputArgs.Errors.Count == 0)
            {
                // No errors, no need to return anything
                return "";
            }

            var error = new StringBuilder();
            // The heading says "warning" for a successful run and "error" otherwise.
            error.AppendLine("Recipe execution completed with " + (scriptOutputArgs.Success ? "warning" : "error") + "(s):");
            error.AppendLine();

            // Summary
            error.AppendLine("SUMMARY");
            if (!string.IsNullOrEmpty(scriptOutputArgs.ErrorMessage))
            {
                error.AppendLine("   " + scriptOutputArgs.ErrorMessage);
            }
            error.AppendLine();

            // File information
            error.AppendLine("IMPORT FILE INFORMATION");
            foreach (var file in importedFiles)
            {
                if (MultiFilenameHelpers.IsMultiFileEncodedString(file))
                {
                    var files = MultiFilenameHelpers.DecodeMultipleFilenames(file);
                    foreach (var multiFileFilename in files)
                    {
                        OutputFileDetails(error, multiFileFilename);
                    }
                }
                else
                {
                    OutputFileDetails(error, file);
                }
            }

            // Detailed information
            error.AppendLine("ERROR DETAILS");
            foreach (var commandOutput in scriptOutputArgs.Errors)
            {
                // A command's own message is printed only when it has no problem arguments;
                // otherwise only the per-argument blocks appear.
                if (!string.IsNullOrEmpty(commandOutput.ErrorMessage) && commandOutput.ProblemArguments.Count == 0)
                {
                    error.AppendLine(commandOutput.ErrorMessage);
                }
                foreach (var problemArg in commandOutput.ProblemArguments)
                {
                    // The stored command name is turned back into its command enum for display.
                    error.AppendLine("   action type  : " + CadCommandNames.GetCommandEnumFromStringName(problemArg.CommandName));
                    error.AppendLine("   action target: " + problemArg.TargetName);
                    error.AppendLine("   error        : " + problemArg.ErrorMessage);
                    error.AppendLine();
                }
            }

            return error.ToString();
        }


        private static void OutputFileDetails(StringBuilder stringBuilder, string fileName)
        {
            stringBuilder.AppendLine("   file         : " + fileName);
            // Each probe is wrapped on its own, so one failure, such as a missing file or an
            // access error, blanks only that field.
            stringBuilder.AppendLine("   exists?      : " + WrapWithTry(fileName, f => File.Exists(f).ToString(CultureInfo.InvariantCulture)));
            stringBuilder.AppendLine("   size (bytes) : " + WrapWithTry(fileName, f => new FileInfo(f).Length.ToString(CultureInfo.InvariantCulture)));
            stringBuilder.AppendLine("   modified date: " + WrapWithTry(fileName, f => File.Exists(f) ? File.GetLastWriteTime(f).ToLongDateString() : ""));
            stringBuilder.AppendLine("   MD5 hash     : " + WrapWithTry(fileName, f => CryptoHelpers.CalculateMd5FileHash(f)));
            stringBuilder.AppendLine("   SHA1 hash    : " + WrapWithTry(fileName, f => CryptoHelpers.CalculateSha1FileHash(f)));
            stringBuilder.AppendLine();
        }

        /// <summary>
        /// Any exception from the probe gives an empty string, so a bad file never stops the report
        /// from being built.
        /// </summary>
        private static string WrapWithTry(string fileName, Func<string, string> action)
        {
            try
            {
                return action(fileName);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Called by the logging document for every entry once SetLoggingTransport(this) has run;
        /// with a null link the entry is skipped.
        /// </summary>
        public void TransportLogMessage(LoggingLevel level, string topic, string message)
        {
            commLink?.Log(level, topic, message);
        }
    }
}
