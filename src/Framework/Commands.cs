using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Selmevex.Core.Component.Caching.Implementation.Manager;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.CommandSets
{
    public enum ECadCommand
    {
        ImportCmd,
        CheckAttributeCmd,
    }

    public static class CadCommandNames
    {
        /// <summary>
        /// The command that an element name stands for; null for a name that is no command.
        /// </summary>
        public static ECadCommand? GetCommandEnumFromStringName(string commandName)
        {
            return Enum.TryParse(commandName, out ECadCommand command) ? command : (ECadCommand?) null;
        }
    }

    public interface ICommandArgs
    {
    }

    public interface IImportExportCmdArgs : ICommandArgs
    {
        string Filename { get; }
    }

    public interface IImportCmd
    {
        List<ICommandArgs> CommandArgsList { get; }
    }

    /// <summary>
    /// One command of a recipe, named after its class, with the arguments read from its element.
    /// </summary>
    public abstract class CadCommand
    {
        public string Name => GetType().Name;

        public abstract ECadCommandType CommandType { get; }

        public List<ICommandArgs> CommandArgsList { get; } = new List<ICommandArgs>();

        /// <summary>
        /// The argument that a child element holds; null for an element that is none of this
        /// command's.
        /// </summary>
        internal abstract ICommandArgs ReadArgument(XElement element);

        /// <summary>
        /// Runs the command, adding a problem argument for each target it fails on.
        /// </summary>
        internal abstract void Execute(CommandOutputArgs output);

        protected static string ReadAttribute(XElement element, string attributeName)
        {
            return CoreToolkitFactory.Instance.ExpandPreprocessorVariables((string) element.Attribute(attributeName) ?? string.Empty);
        }
    }

    public class ImportExportCmdArgs : IImportExportCmdArgs
    {
        public string Filename { get; set; }
    }

    /// <summary>
    /// Imports each file into the CAD document and keeps it in the cache while the run lasts.
    /// </summary>
    public class ImportCmd : CadCommand, IImportCmd
    {
        public override ECadCommandType CommandType => ECadCommandType.ParameterizationCommands;

        internal override ICommandArgs ReadArgument(XElement element)
        {
            return element.Name.LocalName == "ImportExportCmdArgs" ? new ImportExportCmdArgs { Filename = ReadAttribute(element, "Filename") } : null;
        }

        internal override void Execute(CommandOutputArgs output)
        {
            foreach (IImportExportCmdArgs args in CommandArgsList)
            {
                foreach (string fileName in MultiFilenameHelpers.DecodeMultipleFilenames(args.Filename))
                {
                    try
                    {
                        CoreToolkitFactory.Instance.OpenCadDocument().Import(fileName);
                        CoreCacheManager.Instance.CacheDocument(fileName);
                    }
                    catch (Exception ex)
                    {
                        output.ProblemArguments.Add(new ProblemArgument(Name, fileName, ex.Message));
                    }
                }
            }
        }
    }

    public class CheckAttributeCmdArgs : ICommandArgs
    {
        public string Target { get; set; }
        public string Attribute { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Compares an attribute's value in the CAD product with the expected one.
    /// </summary>
    public class CheckAttributeCmd : CadCommand
    {
        public override ECadCommandType CommandType => ECadCommandType.QualityAssuranceCommands;

        internal override ICommandArgs ReadArgument(XElement element)
        {
            if (element.Name.LocalName != "CheckAttributeCmdArgs")
                return null;
            return new CheckAttributeCmdArgs { Target = ReadAttribute(element, "Target"), Attribute = ReadAttribute(element, "Attribute"), Value = ReadAttribute(element, "Value") };
        }

        internal override void Execute(CommandOutputArgs output)
        {
            foreach (CheckAttributeCmdArgs args in CommandArgsList)
            {
                string value = CoreToolkitFactory.Instance.DataConnectorModel.OfflineValue(args.Target, args.Attribute);
                if (value != args.Value)
                    output.ProblemArguments.Add(new ProblemArgument(Name, args.Target, args.Attribute + " is '" + value + "', expected '" + args.Value + "'."));
            }
        }
    }
}
