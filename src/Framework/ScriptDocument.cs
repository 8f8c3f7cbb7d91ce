using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// A recipe: the CAD commands it holds, in order.
    /// </summary>
    public interface IScriptDocument
    {
        int CommandCount { get; }
        CadCommand FindFirstCommandWithName(string commandName);
    }
}

namespace Selmevex.Core.Framework.Documents.Script
{
    using Selmevex.Core.Framework.Documents;

    public enum ECadCommandType
    {
        ParameterizationCommands,
        QualityAssuranceCommands,
    }

    public interface ICadScriptDocument : IScriptDocument
    {
        ICadScriptDocument PrepareReplayScript(params ECadCommandType[] commandTypes);
    }

    public class CommandExecuteEventArgs : EventArgs
    {
        public CommandExecuteEventArgs(string commandName)
        {
            CommandName = commandName;
        }

        public string CommandName { get; }
    }

    /// <summary>
    /// A recipe read from XML: one element a command, its arguments as child elements with
    /// attributes, in which $(name) stands for the factory's preprocessor variable.
    /// </summary>
    public class CadScriptDocument : ICadScriptDocument
    {
        private readonly List<CadCommand> commands = new List<CadCommand>();
        private readonly Dictionary<string, object> variables = new Dictionary<string, object>();

        /// <summary>
        /// Raised after each command that ExecuteScript runs.
        /// </summary>
        public event EventHandler<CommandExecuteEventArgs> CommandExecuted;

        public int CommandCount => commands.Count;

        public CadCommand FindFirstCommandWithName(string commandName)
        {
            return commands.FirstOrDefault(command => command.Name == commandName);
        }

        /// <summary>
        /// Never null: a file that can't be read or parsed gives an empty document and the message.
        /// </summary>
        public static ICadScriptDocument OpenRecipeFile(string path, bool throwOnParseError, out string parsingErrorMessage, ProgressTracker progressTracker)
        {
            progressTracker.Init(1);
            var document = Build(() => File.ReadAllText(path), throwOnParseError, out parsingErrorMessage);
            progressTracker.FinishedItem(Path.GetFileName(path));
            return document;
        }

        /// <summary>
        /// Never null: text that can't be parsed gives an empty document.
        /// </summary>
        public static ICadScriptDocument BuildFromXmlText(string xmlText, bool throwOnParseError)
        {
            return Build(() => xmlText, throwOnParseError, out _);
        }

        private static CadScriptDocument Build(Func<string> readText, bool throwOnParseError, out string parsingErrorMessage)
        {
            var document = new CadScriptDocument();
            parsingErrorMessage = string.Empty;
            try
            {
                foreach (XElement element in XElement.Parse(readText()).Elements())
                {
                    CadCommand command = CreateCommand(element.Name.LocalName);
                    if (command == null)
                    {
                        parsingErrorMessage += "Unknown command " + element.Name.LocalName + " skipped." + Environment.NewLine;
                        continue;
                    }
                    command.CommandArgsList.AddRange(element.Elements().Select(command.ReadArgument).Where(args => args != null));
                    document.commands.Add(command);
                }
            }
            catch (Exception ex) when (!throwOnParseError)
            {
                document.commands.Clear();
                parsingErrorMessage = "Could not read the recipe: " + ex.Message;
            }
            return document;
        }

        private static CadCommand CreateCommand(string elementName)
        {
            switch (CadCommandNames.GetCommandEnumFromStringName(elementName))
            {
                case ECadCommand.ImportCmd:
                    return new ImportCmd();
                case ECadCommand.CheckAttributeCmd:
                    return new CheckAttributeCmd();
                default:
                    return null;
            }
        }

        /// <summary>
        /// A new document with this one's commands of the given types.
        /// </summary>
        public ICadScriptDocument PrepareReplayScript(params ECadCommandType[] commandTypes)
        {
            var replay = new CadScriptDocument();
            replay.commands.AddRange(commands.Where(command => commandTypes.Contains(command.CommandType)));
            return replay;
        }

        /// <summary>
        /// Takes the commands and variables of another document in place of this one's.
        /// </summary>
        public void CopyFromAndFixUp(IScriptDocument source)
        {
            var other = (CadScriptDocument) source;
            commands.Clear();
            commands.AddRange(other.commands);
            foreach (var variable in other.variables)
                variables[variable.Key] = variable.Value;
        }

        public void SetVariable(string name, object value)
        {
            variables[name] = value;
        }

        /// <summary>
        /// Runs the script's commands in order, one progress item each. A problem in a
        /// parameterization command fails the run and stops it; one in a quality-assurance command
        /// is reported and the run goes on.
        /// </summary>
        public IScriptOutputArgs ExecuteScript(ProgressTracker progressTracker, IScriptDocument script)
        {
            var output = new ScriptOutputArgs();
            var toRun = ((CadScriptDocument) script).commands;
            progressTracker.Init(toRun.Count);
            foreach (CadCommand command in toRun)
            {
                LoggingDocument.Instance.Log(LoggingLevel.Info, "info", "Executing " + command.Name);
                var commandOutput = new CommandOutputArgs();
                command.Execute(commandOutput);
                CommandExecuted?.Invoke(this, new CommandExecuteEventArgs(command.Name));
                progressTracker.FinishedItem(command.Name);

                if (commandOutput.ProblemArguments.Count == 0)
                    continue;
                commandOutput.ErrorMessage = command.Name + " reported " + commandOutput.ProblemArguments.Count + " problem(s).";
                output.Errors.Add(commandOutput);
                if (command.CommandType == ECadCommandType.ParameterizationCommands)
                {
                    output.Success = false;
                    output.ErrorMessage = command.Name + " failed; the recipe was stopped.";
                    break;
                }
            }
            return output;
        }
    }
}

namespace Selmevex.Core.Framework.Formats
{
    public interface IScriptOutputArgs
    {
        bool Success { get; }
        string ErrorMessage { get; }
        IList<CommandOutputArgs> Errors { get; }
    }

    public class ScriptOutputArgs : IScriptOutputArgs
    {
        public bool Success { get; set; } = true;
        public string ErrorMessage { get; set; } = string.Empty;
        public IList<CommandOutputArgs> Errors { get; } = new List<CommandOutputArgs>();
    }

    /// <summary>
    /// What one command reported: a problem argument for each target it failed on.
    /// </summary>
    public class CommandOutputArgs
    {
        public string ErrorMessage { get; set; }
        public IList<ProblemArgument> ProblemArguments { get; } = new List<ProblemArgument>();
    }

    public class ProblemArgument
    {
        public ProblemArgument(string commandName, string targetName, string errorMessage)
        {
            CommandName = commandName;
            TargetName = targetName;
            ErrorMessage = errorMessage;
        }

        public string CommandName { get; }
        public string TargetName { get; }
        public string ErrorMessage { get; }
    }
}
