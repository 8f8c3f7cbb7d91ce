/*
 * Runs CoreWrapper's entry point inside the test process on recipe files, written to a fresh
 * temporary folder or taken from the example folder, and checks the exit code and what the run
 * prints or logs. The constructor sets the licensed bits and redirects Console.Out into a
 * StringWriter. Dispose restores the console and deletes the folder, so each test starts with
 * empty output. Two tests instead start CoreWrapper.exe under mono as a separate process, where
 * the test does not set the licensed bits. The tests expect 0 on success, 1 when only warnings are
 * reported and 2 on errors.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Selmevex.Core.License;
using Selmevex.Core.Server.Automation;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CoreWrapper.Tests
{
    /// <summary>
    /// The runs from recipe files, through Program's entry point, behind the licence: each test
    /// holds the licensed bits as a granted checkout would.
    /// </summary>
    public class RecipeRunTests : IDisposable
    {
        /// <summary>
        /// xUnit creates an instance for each test, so each test gets its own GUID-named folder and
        /// tests do not share files.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        /// <summary>
        /// Captured before the constructor redirects the console, so that Dispose can put it back.
        /// </summary>
        private readonly TextWriter consoleOut = Console.Out;
        /// <summary>
        /// Collects everything the runs print. It is not cleared between RunMain calls, so a test
        /// with several runs checks their joined output.
        /// </summary>
        private readonly StringWriter output = new StringWriter();

        public RecipeRunTests()
        {
            // Console.SetOut and this licence value apply to the whole process. That is also why
            // the assembly disables parallel test runs.
            MachineLicenseInfo.Instance.LicensedBits = 512;
            Console.SetOut(output);
        }

        public void Dispose()
        {
            Console.SetOut(consoleOut);
            Directory.Delete(folder, true);
        }

        internal static int RunMain(params string[] args)
        {
            // Invokes Main by reflection so that it runs in this process, with the redirected
            // console and the licence set above. The string[] is wrapped in an object[] so that it
            // arrives as Main's single argument instead of being spread. The result is cast
            // because Main is expected to return the exit code.
            return (int) typeof(Selmevex.Core.Server.Automation.CoreWrapper).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        internal static string ExampleFile(string name)
        {
            // The example folder lies five levels above the test binaries' directory.
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../example", name));
        }

        /// <summary>
        /// Writes bracket.cad (Material Steel) and a recipe that imports filename and checks the
        /// material against expectedMaterial.
        /// </summary>
        internal static string WriteRecipe(string folder, string filename = "$(projectroot)/bracket.cad", string expectedMaterial = "Steel")
        {
            // Overwritten on each call. The Object.Attribute=Value line is what the CAD import
            // reads into Bracket.Material.
            File.WriteAllText(Path.Combine(folder, "bracket.cad"), "Bracket.Material=Steel\n");
            string recipe = Path.Combine(folder, "recipe.xml");
            // filename may hold several names joined by '|'; the import then treats them as
            // separate files.
            File.WriteAllText(recipe, "<Recipe><ImportCmd><ImportExportCmdArgs Filename=\"" + filename + "\"/></ImportCmd>" +
                "<CheckAttributeCmd><CheckAttributeCmdArgs Target=\"Bracket\" Attribute=\"Material\" Value=\"" + expectedMaterial + "\"/></CheckAttributeCmd></Recipe>");
            return recipe;
        }

        [Fact]
        public void DryRunOfTheExampleSucceeds()
        {
            Assert.Equal(0, RunMain("-dryrun", "-recipe", ExampleFile("recipe.xml")));
            Assert.Contains("info:  Executing CheckAttributeCmd", output.ToString());
            Assert.DoesNotContain("Error", output.ToString());
        }

        [Fact]
        public void DryRunReportsAValueThatDiffersAsWarning()
        {
            // Bracket.Material is Steel, so expecting Aluminium makes the check differ, which is
            // reported as a warning with exit code 1 rather than as a failure.
            Assert.Equal(1, RunMain("-dryrun", "-recipe", WriteRecipe(folder, expectedMaterial: "Aluminium")));
            Assert.Contains("Warning:  Recipe execution completed with warning(s):", output.ToString());
            Assert.Contains("   action type  : CheckAttributeCmd", output.ToString());
            Assert.Contains("   error        : Material is 'Steel', expected 'Aluminium'.", output.ToString());
        }

        [Fact]
        public void DryRunFailsOnAMissingImportFileWithItsDetails()
        {
            string missing = Path.Combine(folder, "missing.cad");
            // The absolute missing path replaces the default, so the import fails with code 2. The
            // DoesNotContain below shows that the run stops before the check command.
            Assert.Equal(2, RunMain("-dryrun", "-recipe", WriteRecipe(folder, missing)));
            Assert.Contains("RecipeExecutionFailed:  Recipe execution completed with error(s):", output.ToString());
            Assert.Contains("   file         : " + missing + Environment.NewLine + "   exists?      : False", output.ToString());
            Assert.Contains("   action type  : ImportCmd" + Environment.NewLine + "   action target: " + missing, output.ToString());
            Assert.DoesNotContain("CheckAttributeCmd", output.ToString());
        }

        [Fact]
        public void DryRunReportsARecipeThatCannotBeReadOrParsed()
        {
            string recipe = Path.Combine(folder, "broken.xml");
            // The XML is truncated, so the recipe cannot be parsed.
            File.WriteAllText(recipe, "<Recipe><ImportCmd>");
            Assert.Equal(2, RunMain("-dryrun", "-recipe", recipe));
            Assert.Contains("Error:  Could not read the recipe: ", output.ToString());
            Assert.Contains("Error:  Could not get the recipe.", output.ToString());

            // A second run without -recipe; output now holds the text of both runs.
            Assert.Equal(2, RunMain("-dryrun", "-log", "unused.log"));
            Assert.Contains("Recipe file not specified.", output.ToString());
        }

        [Fact]
        public void CommandLineRunLogsAndDeletesTheRecipeAndEveryImportedFile()
        {
            File.WriteAllText(Path.Combine(folder, "part.cad"), "Part.Mass=2\n");
            // Both names sit under $(projectroot), which must resolve to the recipe's folder,
            // since the files written there are expected to be deleted.
            string recipe = WriteRecipe(folder, "$(projectroot)/bracket.cad|$(projectroot)/part.cad");
            string log = Path.Combine(folder, "run.log");
            // This run has no -dryrun and both delete options are true. The recipe and every
            // imported file are expected to go, leaving only the log.
            Assert.Equal(0, RunMain("-processid", Guid.NewGuid().ToString(), "-deletecax", "true", "-deletecad", "true", "-recipe", recipe, "-log", log));

            string logText = File.ReadAllText(log);
            Assert.Contains("StatusUpdate:  ", logText);
            Assert.Contains("info:  Executing ImportCmd", logText);
            Assert.Contains("Success:  ", logText);
            Assert.Equal(new[] { log }, Directory.GetFiles(folder));

            // A name that can't be deleted, a folder, leaves the rest to be deleted.
            recipe = WriteRecipe(folder, "$(projectroot)|$(projectroot)/bracket.cad");
            // The exit code is not checked here; only the deletions and the absence of an error
            // status in the log matter.
            RunMain("-processid", Guid.NewGuid().ToString(), "-deletecax", "true", "-deletecad", "true", "-recipe", recipe, "-log", log);
            Assert.Equal(new[] { log }, Directory.GetFiles(folder));
            Assert.DoesNotContain("ErrorStatus", File.ReadAllText(log));
        }

        [Fact]
        public void SpinHangsOnlyWhenItFiresAndReportsAFileioError()
        {
            // With Sleep:0 the run is expected to finish normally.
            Assert.Equal(0, RunMain("-dryrun", "-recipe", WriteRecipe(folder), "-spin", "Sleep:0"));

            string log = Path.Combine(folder, "run.log");
            // Runs on a background thread so that a hanging run neither blocks the test nor keeps
            // the process alive.
            var run = new Thread(() => RunMain("-processid", Guid.NewGuid().ToString(), "-deletecax", "false", "-deletecad", "false",
                "-recipe", WriteRecipe(folder), "-log", log, "-spin", "Sleep:1")) { IsBackground = true };
            run.Start();
            // Join returns false after 3000 ms, which shows the Sleep:1 run is still going and has
            // not yet created its log.
            Assert.False(run.Join(3000));
            Assert.False(File.Exists(log));

            // A Fileio spin on a file that does not exist is expected to fail the dry run with
            // code 2 and an error status.
            Assert.Equal(2, RunMain("-dryrun", "-recipe", WriteRecipe(folder), "-spin", "Fileio:1:" + Path.Combine(folder, "missing.bin")));
            Assert.Contains("ErrorStatus:  Error during stress test:  Could not find file", output.ToString());
        }

        [Fact]
        public void TheCacheHoldsImportsWhileTheRunLastsUnlessItIsOff()
        {
            // The run is expected to keep its copy of bracket.cad here.
            string cached = Path.Combine(Path.GetTempPath(), "SelmevexCoreServerCache", "bracket.cad");
            // Unset comes last, so SELMEVEX_CACHE is left removed for later tests; setting it to
            // null deletes the variable.
            foreach (string mode in new[] { "off", null })
            {
                Environment.SetEnvironmentVariable("SELMEVEX_CACHE", mode);
                var link = new RecordingLink(WriteRecipe(folder), () => File.Exists(cached));
                // Built directly with the recording link, so the run takes its recipe from
                // RecordingLink rather than from the command line.
                new Selmevex.Core.Server.Automation.CoreWrapper("false", "false", link, false).Start("", false);
                // The copy is expected to exist at the import's CommandExecuted message only when
                // the variable is unset. In both cases it must be gone after the run.
                Assert.Equal(mode == null, link.CheckedDuringRun);
                Assert.False(File.Exists(cached));
            }
        }

        [Fact]
        public void ARunAsAUserStartsItStopsAtTheLicence()
        {
            // The separate process does not get the licensed bits set by this class, and
            // LicenseServer.Checkout grants none. The run is therefore expected to abort with code
            // 2 and print only that line.
            var mono = Process.Start(new ProcessStartInfo("mono", "CoreWrapper.exe -dryrun -recipe \"" + ExampleFile("recipe.xml") + "\"")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            });
            // Reading to the end before WaitForExit stops a full output pipe from blocking the
            // child while the test waits for it.
            string printed = mono.StandardOutput.ReadToEnd();
            mono.WaitForExit();
            Assert.Equal(2, mono.ExitCode);
            Assert.Equal("AbortStatus:  Could not obtain the required license." + Environment.NewLine, printed);
        }

        [Fact]
        public void DebuggerWaitPrintsTheAttachHint()
        {
            var startInfo = new ProcessStartInfo("mono", "CoreWrapper.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            // With this variable set, the program is expected to print the attach hint and then
            // wait. So only one line is read, and the process is killed if it is still running.
            startInfo.EnvironmentVariables["SELMEVEX_DEBUGGER_WAIT"] = "on";
            using (var mono = Process.Start(startInfo))
            {
                Assert.Equal("(msvc-debug \"CoreWrapper.exe\")", mono.StandardOutput.ReadLine());
                if (!mono.HasExited)
                    mono.Kill();
            }
        }
    }
}
