using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Selmevex.Core.Server.Automation
{
    public enum SpinType
    {
        Sleep,
        Cpu,
        Memory,
        Fileio,
    }

    /// <summary>
    /// One hang to induce for performance tests: its kind, the chance from 0 to 1 that it fires,
    /// and its data (the file that Fileio copies).
    /// </summary>
    public class SpinInfo
    {
        public SpinType SpinType { get; set; }
        public double Probability { get; set; }
        public string Data { get; set; }
    }

    public static class CoreWrapperCommandLine
    {
        private static readonly string[] ValueSwitches = { "-processid", "-recipeid", "-deletecax", "-deletecad", "-recipe", "-log", "-db", "-progresspipe", "-runid" };

        /// <summary>
        /// Each switch but -dryrun takes the next argument as its value; a value not given comes
        /// out as string.Empty. -spin Type:probability[:data] may repeat.
        /// </summary>
        public static void ParseCoreWrapperCommandLineArgs(string[] args, out string processId, out string recipeId, out string deleteCax,
            out string deleteCad, out string recipeFile, out string logFile, out string dbConnectionString, out string progressPipe,
            out string unusedArgument, out string runId, out bool dryRun, out List<SpinInfo> spinDetails)
        {
            var values = new Dictionary<string, string>();
            unusedArgument = string.Empty;
            dryRun = false;
            spinDetails = new List<SpinInfo>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-dryrun")
                {
                    dryRun = true;
                }
                else if (args[i] == "-spin" && i + 1 < args.Length)
                {
                    string[] parts = args[++i].Split(new[] { ':' }, 3);
                    spinDetails.Add(new SpinInfo
                    {
                        SpinType = (SpinType) Enum.Parse(typeof(SpinType), parts[0], true),
                        Probability = double.Parse(parts[1], CultureInfo.InvariantCulture),
                        Data = parts.Length > 2 ? parts[2] : string.Empty,
                    });
                }
                else if (Array.IndexOf(ValueSwitches, args[i]) >= 0 && i + 1 < args.Length)
                {
                    values[args[i]] = args[++i];
                }
                else
                {
                    unusedArgument = args[i];
                }
            }

            string Value(string name) => values.TryGetValue(name, out string value) ? value : string.Empty;
            processId = Value("-processid");
            recipeId = Value("-recipeid");
            deleteCax = Value("-deletecax");
            deleteCad = Value("-deletecad");
            recipeFile = Value("-recipe");
            logFile = Value("-log");
            dbConnectionString = Value("-db");
            progressPipe = Value("-progresspipe");
            runId = Value("-runid");
        }

        /// <summary>
        /// True only when the parent process is the Core daemon, whose command line names it.
        /// </summary>
        public static bool IsAuthorizedCaller()
        {
            try
            {
                // The parent's id is the second field after the parenthesised process name.
                string stat = File.ReadAllText("/proc/self/stat");
                string parentId = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1];
                return File.ReadAllText("/proc/" + parentId + "/cmdline").Contains("SelmevexCoreDaemon");
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
