using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.RemotingSupport;
using Selmevex.Core.Framework.Logging;

namespace Selmevex.Core.Server.Automation
{
    /// <summary>
    /// Declaration of the communication means between the core daemon and the automation processes.
    /// </summary>
    public interface ICoreWrapperCommunicationLink
    {
        /// <summary>
        /// Sending an error or warning status is what later sets ErrorOccurred or WarningOccurred.
        /// </summary>
        void SendMessage(ProcessStatusMessage topic, string message);
        IScriptDocument GetRecipe();
        bool DeleteRecipe();
        void Log(LoggingLevel level, string topic, string message);
        /// <summary>
        /// Read after the run to choose the exit code.
        /// </summary>
        bool ErrorOccurred { get; }
        bool WarningOccurred { get; }
    };
}
