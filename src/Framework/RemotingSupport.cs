using System;
using Selmevex.Core.Framework.Logging;

namespace Selmevex.Core.Framework.RemotingSupport
{
    /// <summary>
    /// The topics under which a worker reports on its run.
    /// </summary>
    public enum ProcessStatusMessage
    {
        AbortStatus,
        ErrorStatus,
        Logging,
        StatusUpdate,
        Success,
        Warning,
        RecipeExecutionFailed,
        Error,
        StandardOutProgress,
        CommandExecuted,
    }

    /// <summary>
    /// What the Core daemon serves to its workers over .NET Remoting.
    /// </summary>
    public interface IRemoteMessage
    {
        void RunMessage(Guid processId, ProcessStatusMessage topic, string message);
        void LogMessage(Guid runId, LoggingLevel level, string topic, string message);
    }
}
