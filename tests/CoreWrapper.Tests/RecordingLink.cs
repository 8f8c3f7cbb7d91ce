/*
 * Feeds a recipe file to CoreWrapper without a daemon or command line. It loads the recipe through
 * CoreWrapperCommandlineCommunicationLink.LoadRecipe, drops log lines, reports no errors or
 * warnings and declines to delete the recipe. Each CommandExecuted message runs the given check
 * and stores its result in CheckedDuringRun, which stays false if no such message comes.
 */
using System;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.RemotingSupport;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Server.Automation;

namespace CoreWrapper.Tests
{
    /// <summary>
    /// A link that loads a recipe file as the command-line link does and evaluates a check when the
    /// import command reports that it finished.
    /// </summary>
    internal class RecordingLink : ICoreWrapperCommunicationLink
    {
        private readonly string recipeFile;
        private readonly Func<bool> checkDuringRun;

        public RecordingLink(string recipeFile, Func<bool> checkDuringRun)
        {
            this.recipeFile = recipeFile;
            this.checkDuringRun = checkDuringRun;
        }

        public bool CheckedDuringRun { get; private set; }
        public bool ErrorOccurred => false;
        public bool WarningOccurred => false;

        public void SendMessage(ProcessStatusMessage topic, string message)
        {
            // Each CommandExecuted message overwrites the result, so the last command's check
            // counts.
            if (topic == ProcessStatusMessage.CommandExecuted)
                CheckedDuringRun = checkDuringRun();
        }

        public void Log(LoggingLevel level, string topic, string message)
        {
        }

        public IScriptDocument GetRecipe()
        {
            // A fresh tracker with no callback, so progress from the load is reported nowhere.
            return CoreWrapperCommandlineCommunicationLink.LoadRecipe(recipeFile, new ProgressTracker(), this);
        }

        public bool DeleteRecipe()
        {
            return false;
        }
    }
}
