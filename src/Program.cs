/*
 * Runs one automation job as a process and turns its outcome into an exit code. It parses the
 * command line and validates the arguments for either dry-run or real mode. It then picks a
 * communication link, checks out a license unless the caller is authorized, may stall itself on
 * purpose for performance testing, and finally runs a CoreWrapper. The same link is used at every
 * step: failures are reported through it, and its ErrorOccurred and WarningOccurred flags choose
 * the exit code.
 */
using Selmevex.Core.Framework.RemotingSupport;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.License;
using System;
using System.Windows.Forms;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.Logging;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;

namespace Selmevex.Core.Server.Automation
{
    static class Program
    {
        /// <summary>
        /// Process exit codes; a higher value means a worse outcome, and Main checks errors before
        /// warnings.
        /// </summary>
        private enum ReturnCodes
        {
            Success = 0,
            Warning = 1,
            Error = 2,
        };

        /// <summary>
        /// Runs the main thread in a single-threaded apartment, which Windows Forms calls such as
        /// the message box below expect.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // if someone specifies setting the debugger wait to on,
            // immediately output a debugger attach hint and throw up a message box to
            // attach or dismiss.
            string debuggerWait = Environment.GetEnvironmentVariable("SELMEVEX_DEBUGGER_WAIT");
            // The match is exact and case-sensitive, so "On" or "1" do nothing; MessageBox.Show
            // blocks until it is dismissed, which leaves time to attach a debugger before any work
            // starts.
            if (debuggerWait == "on")
            {
                Console.WriteLine("(msvc-debug \"CoreWrapper.exe\")");
                MessageBox.Show("please attach to CoreWrapper.exe process");
            }

            // Fewer than two arguments fails before parsing, with no link available to report why.
            if (args.Length < 2)
                return (int)ReturnCodes.Error;

            String processId, recipeId, deleteCaxFile, deleteCadFile, recipeToProcess, logFile, dbConnectionString, progressPipe, unusedArgument, runId;
            bool dryRun;
            List<SpinInfo> spinDetails;

            // Every out value is read below, and the checks compare them against string.Empty, so
            // they are expected to come back as empty strings rather than null when an option is
            // absent.
            CoreWrapperCommandLine.ParseCoreWrapperCommandLineArgs(args, out processId, out recipeId, out
                    deleteCaxFile, out deleteCadFile, out recipeToProcess, out logFile,
                out dbConnectionString, out progressPipe, out unusedArgument, out runId, out dryRun, out spinDetails);

            // A dry run only validates a recipe, so it deletes nothing and the delete flags are
            // not required.
            if (dryRun)
            {
                // The literal "False" is passed on to CoreWrapper, so a dry run never deletes the
                // CAX or CAD file whatever the command line says.
                deleteCadFile = "False";
                deleteCaxFile = "False";
                // Here, we will perform a validate of the recipe
                if (String.Equals(recipeToProcess, string.Empty))
                {
                    Console.WriteLine("Recipe file not specified.");
                    return (int)ReturnCodes.Error;
                }
            }
            else
            {
                // Without a recipe id the recipe file and log file must both be given on the command
                // line.
                if (recipeId == string.Empty)
                {
                    if (recipeToProcess == string.Empty || logFile == string.Empty)
                        return (int)ReturnCodes.Error;
                }
                // With a recipe id the recipe comes through the server link, so passing a recipe file
                // or log file here is rejected and a database connection is required.
                if (recipeId != string.Empty)
                {
                    if (dbConnectionString == string.Empty || recipeToProcess != string.Empty || logFile != string.Empty)
                        return (int)ReturnCodes.Error;
                }
                // These three are checked in both branches of real mode, whether or not a recipe
                // id was given.
                if (processId == string.Empty || deleteCaxFile == string.Empty || deleteCadFile == string.Empty)
                    return (int)ReturnCodes.Error;
            }

            // No recipe id means no server connection; progress goes to the console instead.
            bool daemonless = recipeId == string.Empty;
            // The link is chosen by mode: the server link when a recipe id is given, the stdout
            // link for a daemonless dry run, and the command-line link (recipe file plus log file)
            // otherwise.
            ICoreWrapperCommunicationLink commLink;
            if (!daemonless)
            {
                // The product factory is switched to server mode before the server link is built;
                // a recipe id, process id or run id that is not a valid Guid throws here, outside
                // any try.
                MachineLicenseInfo.Instance.UpdateProductFactory(ApplicationMode.ServerApplicationMode);
                commLink = new CoreWrapperServerCommunicationLink(new Guid(recipeId), new Guid(processId), dbConnectionString, new Guid(runId));
            }
            else
            {
                if (dryRun)
                    commLink = new CoreWrapperStdOutCommunicationLink(recipeToProcess);
                else
                    commLink = new CoreWrapperCommandlineCommunicationLink(recipeToProcess, logFile);
            }

            // Authorized callers skip the license checkout entirely; other callers hold the
            // license only inside the using block, and any exception from the checkout aborts with
            // exit code Error.
            if(!CoreWrapperCommandLine.IsAuthorizedCaller())
            {
                using (LicenseManager licenseManager = new LicenseManager(MachineLicenseInfo.Instance))
                {
                    try
                    {
                        licenseManager.TryCheckoutAppLicense(false);
                    }
                    catch
                    {
                        commLink.SendMessage(ProcessStatusMessage.AbortStatus, "Could not obtain the required license.");
                        return (int)ReturnCodes.Error;
                    }
                }
            }


            // Runs before the job starts, so an induced hang stops the process before CoreWrapper
            // is ever created.
            InduceHangForPerformanceTestingIfNeeded(spinDetails, commLink);

            // A constructor or Start failure is reported as an error status instead of escaping
            // Main, and the exit code is still taken from the link's flags below.
            try
            {
                CoreWrapper wrapper = new CoreWrapper(deleteCaxFile, deleteCadFile, commLink, daemonless);
                wrapper.Start(progressPipe, dryRun);
            }
            catch
            {
                commLink.SendMessage(ProcessStatusMessage.ErrorStatus, "Could not start the automation process.");
            }

            // Error takes precedence: a run that raised both errors and warnings returns 2.
            if (commLink.ErrorOccurred)
                return (int) ReturnCodes.Error;
            if(commLink.WarningOccurred)
                return (int) ReturnCodes.Warning;
            return (int)ReturnCodes.Success;
        }

        /// <summary>
        /// For each SpinInfo, rolls a random chance and, on a hit, stalls the process in the chosen
        /// way; several of the cases never return. Exceptions are reported through the link and
        /// then swallowed.
        /// </summary>
        private static void InduceHangForPerformanceTestingIfNeeded(List<SpinInfo> spinDetails, ICoreWrapperCommunicationLink commLink)
        {
            // Doubles i forever without returning, keeping one core busy; overflow of the int does
            // not end the loop.
            Task CpuFunc()
            {
                int i = 1;
                while (true)
                {
                    i *= 2;
                }
            }

            try
            {
                foreach (SpinInfo spin in spinDetails)
                {
                    // A new generator is created on each pass, seeded from the current tick count.
                    var rand = new Random((int)DateTime.Now.Ticks);
                    // Next(1, 100) yields 1 to 99, so with Probability 0.25 the spin runs for
                    // rolls 1 to 25 and skips the rest; 1.0 always runs it and 0 always skips it.
                    if (rand.Next(1, 100) > spin.Probability * 100)
                        continue;

                    switch (spin.SpinType)
                    {
                        // Sleeps forever, so no break is needed.
                        case SpinType.Sleep:
                            while (true)
                                Thread.Sleep(1000);
                        // Both tasks run CpuFunc, which never ends, so WaitAll blocks forever
                        // while two cores stay busy.
                        case SpinType.Cpu:
                            Task cpu1 = Task.Run(CpuFunc);
                            Task cpu2 = Task.Run(CpuFunc);
                            Task.WaitAll(cpu1, cpu2);
                            break;

                        // Adds a million random doubles about every 10 ms and keeps all of them; a
                        // failed allocation ends up in the catch below.
                        case SpinType.Memory:
                            List<List<double>> data = new List<List<double>>();
                            while (true)
                            {
                                List<Double> list = new List<double>();
                                for (int i = 0; i < 1000000; ++i)
                                {
                                    list.Add(rand.NextDouble());
                                }

                                data.Add(list);
                                Thread.Sleep(10);
                            }
                        // Spin.Data is the path of a source file, and the copy is written next to
                        // it with ".out" appended.
                        case SpinType.Fileio:
                            string originalHash = CryptoHelpers.CalculateMd5FileHash(spin.Data);
                            string filename = spin.Data + ".out";
                            do
                            {
                                // simulate spin io: keep copying the file
                                // until the copy no longer matches the original.
                                File.WriteAllBytes(filename, File.ReadAllBytes(spin.Data));
                            }
                            while (CryptoHelpers.CalculateMd5FileHash(filename) == originalHash);

                            // throw an exception so we can play
                            // with stack traces and exceptions
                            throw new Exception("Output file hash does not match original!");
                    }
                }
            }
            catch (Exception ex)
            {
                // Sends the message first and then the full exception text including the stack
                // trace.
                commLink.SendMessage(ProcessStatusMessage.ErrorStatus, "Error during stress test:  " + ex.Message);
                commLink.SendMessage(ProcessStatusMessage.ErrorStatus, ex.ToString());
                // For an IOException, each diagnostic property is also sent as its own message.
                if (ex is IOException ioEx)
                {
                    commLink.SendMessage(ProcessStatusMessage.ErrorStatus, "IOException HResult:  " + ioEx.HResult);
                    commLink.SendMessage(ProcessStatusMessage.ErrorStatus, "IOException HelpLink:  " + ioEx.HelpLink);
                    commLink.SendMessage(ProcessStatusMessage.ErrorStatus, "IOException InnerException:  " + ioEx.InnerException?.ToString());
                    commLink.SendMessage(ProcessStatusMessage.ErrorStatus, "IOException Source:  " + ioEx.Source);
                    commLink.SendMessage(ProcessStatusMessage.ErrorStatus, "IOException StackTrace:  " + ioEx.StackTrace);
                }

                // For an AggregateException, each inner exception is sent separately.
                if (ex is AggregateException aggEx)
                {
                    foreach (var inner in aggEx.InnerExceptions)
                    {
                        commLink.SendMessage(ProcessStatusMessage.ErrorStatus, "inner exception:  " + inner);
                    }
                }
            }
        }
    }
}
