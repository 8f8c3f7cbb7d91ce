/*
 * Provides three ways for the wrapper process to get its recipe and report status and log lines.
 * The stdout link prints to the console and records whether an error or warning topic was sent.
 * The command-line link appends every message to a log file and reads and deletes a recipe file on
 * disk. The server link sends messages to a daemon over .NET remoting IPC, loads and deletes the
 * recipe through the automation database service, and falls back to the Windows event log when the
 * daemon can't be reached. The two file-based links share the static LoadRecipe.
 */
using System;
using System.Globalization;
using System.Diagnostics;
using Selmevex.Core.Component.Automation.Implementation.Documents;
using Selmevex.Core.Component.WebService.Implementation.Connectors;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.RemotingSupport;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Utility;


namespace Selmevex.Core.Server.Automation
{
    public class CoreWrapperStdOutCommunicationLink : ICoreWrapperCommunicationLink
    {
        private readonly string recipeFile;

        public CoreWrapperStdOutCommunicationLink(string recipeFile)
        {
            this.recipeFile = recipeFile;
        }

        /// <summary>
        /// Topics are split into three groups: plain topics are printed only with a message, error
        /// topics set ErrorOccurred and warnings set WarningOccurred, and both of those are always
        /// printed. Topics not listed are dropped.
        /// </summary>
        public void SendMessage(ProcessStatusMessage topic, string message)
        {
            switch (topic)
            {
                case ProcessStatusMessage.Success:
                case ProcessStatusMessage.CommandExecuted:
                case ProcessStatusMessage.StatusUpdate:
                    if (!string.IsNullOrEmpty(message))
                    {
                        Console.Out.WriteLine("{0}:  {1}", topic, message);
                    }
                    break;

                case ProcessStatusMessage.AbortStatus:
                case ProcessStatusMessage.ErrorStatus:
                case ProcessStatusMessage.Error:
                case ProcessStatusMessage.Logging:
                case ProcessStatusMessage.RecipeExecutionFailed:
                    ErrorOccurred = true;
                    Console.Out.WriteLine("{0}:  {1}", topic, message);
                    break;

                case ProcessStatusMessage.Warning:
                    WarningOccurred = true;
                    Console.Out.WriteLine("{0}:  {1}", topic, message);
                    break;

                case ProcessStatusMessage.StandardOutProgress:
                    // Printed without the topic prefix, so the line is exactly the progress text
                    // that WriteProgressToStdOut formats.
                    Console.Out.WriteLine(message);
                    break;
            }
        }

        /// <summary>
        /// The level is ignored; every log entry is printed as topic and message.
        /// </summary>
        public void Log(LoggingLevel level, string topic, string message)
        {
            Console.Out.WriteLine("{0}:  {1}", topic, message);
        }

        /// <summary>
        /// Stays true once any error topic has been sent; nothing here resets it.
        /// </summary>
        public bool ErrorOccurred { get; private set; }

        public bool WarningOccurred { get; private set; }

        public IScriptDocument GetRecipe()
        {
            // Loads through the command-line link's static loader, so parsing errors are reported
            // back through this console link.
            return CoreWrapperCommandlineCommunicationLink.LoadRecipe(recipeFile, new ProgressTracker(), this);
        }

        public bool DeleteRecipe()
        {
            // Never deletes anything.
            throw new NotImplementedException();
        }
    }


    public class CoreWrapperCommandlineCommunicationLink : ICoreWrapperCommunicationLink
    {
        private readonly string recipeFile;
        private readonly string logFile;

        public CoreWrapperCommandlineCommunicationLink(string recipeFile, string logFile)
        {
            this.recipeFile = recipeFile;
            this.logFile = logFile;
        }

        /// <summary>
        /// Opens, appends and closes the log file on each call, so every line is on disk before the
        /// next message; a file error propagates to the caller.
        /// </summary>
        public void SendMessage(ProcessStatusMessage topic, string message)
        {
            using (var writer = System.IO.File.AppendText(logFile))
            {
                writer.WriteLine("{0}:  {1}", topic, message);
            }
        }

        /// <summary>
        /// Writes in the same format as SendMessage; the level is not recorded.
        /// </summary>
        public void Log(LoggingLevel level, string topic, string message)
        {
            using (var writer = System.IO.File.AppendText(logFile))
            {
                writer.WriteLine("{0}:  {1}", topic, message);
            }
        }

        public bool ErrorOccurred
        {
            get { return false; }
        }

        public bool WarningOccurred
        {
            get { return false; }
        }

        public IScriptDocument GetRecipe()
        {
            return LoadRecipe(recipeFile, new ProgressTracker(), this);
        }

        /// <summary>
        /// The "projectroot" preprocessor variable is set to the recipe's folder before the file is
        /// opened, so it is in place while the file is parsed. A parsing error is reported as an
        /// Error, but the opened recipe is still prepared and returned.
        /// </summary>
        public static IScriptDocument LoadRecipe(string recipeFilePath, ProgressTracker progressTracker, ICoreWrapperCommunicationLink commLink)
        {
            CoreToolkitFactory.Instance.SetPreprocessorVariable("projectroot", System.IO.Path.GetDirectoryName(recipeFilePath));

            string parsingErrorMessage;
            ICadScriptDocument recipe = CadScriptDocument.OpenRecipeFile(recipeFilePath, false, out parsingErrorMessage, progressTracker);
            if (!string.IsNullOrEmpty(parsingErrorMessage))
            {
                commLink.SendMessage(ProcessStatusMessage.Error, parsingErrorMessage);
            }

            return recipe.PrepareReplayScript(ECadCommandType.ParameterizationCommands, ECadCommandType.QualityAssuranceCommands);
        }

        /// <summary>
        /// Returns false on any exception from File.Delete; a recipe file that is already gone
        /// still returns true.
        /// </summary>
        public bool DeleteRecipe()
        {
            try
            {
                System.IO.File.Delete(recipeFile);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }


    /// <summary>
    /// Uses processId for status messages, runId for log entries and recipeId for loading and
    /// deleting the recipe record.
    /// </summary>
    public class CoreWrapperServerCommunicationLink : ICoreWrapperCommunicationLink
    {
        private readonly Guid recipeId;
        private readonly Guid processId;
        private const string messagingUrl = "ipc://SelmevexCoreDaemon/ProcessMessage.rem";
        private readonly string dbConnectionString;
        private readonly Guid runId;

        public CoreWrapperServerCommunicationLink(Guid recipeId, Guid processId, string dbConnectionString, Guid runId)
        {
            this.recipeId = recipeId;
            this.processId = processId;
            this.dbConnectionString = dbConnectionString;
            this.runId = runId;
        }

        public void SendMessage(ProcessStatusMessage topic, string message)
        {
            try
            {
                // A new remoting proxy is obtained on each call; a failure is written to the event
                // log and is not passed to the caller.
                var daemon = (IRemoteMessage)Activator.GetObject(typeof(IRemoteMessage), messagingUrl);
                daemon.RunMessage(processId, topic, message);
            }
            catch (Exception ex)
            {
                LogToEventLog(string.Format(CultureInfo.CurrentCulture, "Problem communicating in CoreWrapper: {0}", ex), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Creates the event source first if it doesn't exist. Any failure, such as lacking rights
        /// to create it, is swallowed so logging can never end the process.
        /// </summary>
        private static void LogToEventLog(string message, EventLogEntryType entryType)
        {
            try
            {
                if (EventLog.SourceExists("Selmevex Core Log", "."))
                {
                    var log = new EventLog("Application", ".", "Selmevex Core Log");
                    log.WriteEntry(message, entryType, 100);
                }
                else
                {
                    var sourceData = new EventSourceCreationData("Selmevex Core Log", "Application");
                    sourceData.MachineName = ".";
                    EventLog.CreateEventSource(sourceData);
                    var log = new EventLog("Application", ".", "Selmevex Core Log");
                    log.WriteEntry(message, entryType, 100);
                }
            }
            catch
            {
                // Nothing left to do here, we just cannot do anything and don't want to fail the process
            }
        }

        /// <summary>
        /// Throws only when the service reports the recipe as in use; other failure codes return
        /// without an error.
        /// </summary>
        public void DeleteRecipe(Recipe recipeToDelete)
        {
            var automationConnector = new AutomationService(dbConnectionString);
            var result = automationConnector.DeleteRecipe(recipeToDelete);
            if (result == EMessagingFailureCode.RecipeIsInUse)
            {
                throw new ApplicationException("Recipe cannot be deleted.");
            }
        }

        /// <summary>
        /// Builds a minimal record from the recipe id, marked temporary, and turns any exception
        /// into false, which CoreWrapper reports as "Could not delete the recipe."
        /// </summary>
        public bool DeleteRecipe()
        {
            try
            {
                var recipeDocumentToDelete = new Recipe { Id = recipeId, IsTemporary = true };
                DeleteRecipe(recipeDocumentToDelete);
                return true;
            }
            catch (Exception) 
            {
                return false;      
            }
        }
        public void Log(LoggingLevel level, string topic, string message)
        {
            try
            {
                var daemon = (IRemoteMessage)Activator.GetObject(typeof(IRemoteMessage), messagingUrl);
                daemon.LogMessage(runId, level, topic, message);
            }
            catch (Exception ex)
            {
                LogToEventLog(string.Format(CultureInfo.CurrentCulture, "Problem communicating in CoreWrapper: {0}", ex), EventLogEntryType.Error);
            }
        }

        public bool ErrorOccurred
        {
            get { return false; }
        }

        public bool WarningOccurred
        {
            get { return false; }
        }

        /// <summary>
        /// Throws only on RecipeNotFound; for other codes the output value is returned as the
        /// service set it.
        /// </summary>
        public Recipe GetRecipeById(Guid inRecipeId)
        {
            Recipe res;
            var automationConnector = new AutomationService(dbConnectionString);
            var result = automationConnector.GetRecipeById(inRecipeId, out res);
            if (result == EMessagingFailureCode.RecipeNotFound)
            {
                throw new ApplicationException("Recipe could not be retrieved from database.");
            }
            
            return res;
        }

        /// <summary>
        /// Any failure is sent as an Error message and gives null, which CoreWrapper then reports
        /// as "Could not get the recipe."
        /// </summary>
        public IScriptDocument GetRecipe()
        {
            try
            {
                var recipe = GetRecipeById(recipeId);
                if(recipe != null)
                {
                    return CadScriptDocument.BuildFromXmlText(recipe.Contents, false);
                }
            }
            catch (Exception ex)
            {
                SendMessage(ProcessStatusMessage.Error, ex.Message);
            }
            return null;
        }
    }
}
