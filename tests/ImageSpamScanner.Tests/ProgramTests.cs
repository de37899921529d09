/*
 * Starts the built ImageSpamScanner.exe under mono as a child process, captures its standard
 * output, and checks the exit code and text for help, bad switches, checks and file sizes.
 * ParameterParser is also called directly, and the private CheckMail is called through reflection
 * while the mail file is held open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Rensator.ORF.ImageSpamAgent;
using Xunit;

namespace ImageSpamScanner.Tests
{
    /// <summary>
    /// Runs the built program under Mono, as a mail filter does.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// testmail.eml and the exe must sit in the test assembly's base directory.
        /// </summary>
        static readonly string ExampleMail = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "testmail.eml");
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImageSpamScanner.exe");

        static int Run(out string output, params string[] args)
        {
            // Only the exe path is quoted; the other arguments are joined with single spaces.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + String.Join(" ", args));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                // Output is read to the end before WaitForExit, so the child cannot stall on a
                // full pipe. Carriage returns are dropped so the assertions can use "\n" alone.
                output = p.StandardOutput.ReadToEnd().Replace("\r", "");
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Fact]
        public void NoArgumentPrintsHelpPageAndExits0()
        {
            string output;
            Assert.Equal(0, Run(out output));
            Assert.StartsWith("This program determines whether a MIME", output);
            Assert.Contains("-checkverbose", output);
            Assert.Contains("On an error it is 255.", output);
        }

        [Fact]
        public void UnknownSwitchPrintsErrorAndHelpPageAndExits255()
        {
            string output;
            // "-scan" is not a known switch: exit 255, then the error line, a blank line and the
            // help page.
            Assert.Equal(255, Run(out output, "-scan", "mail.eml"));
            Assert.StartsWith("ERROR: Unknown parameter.\n\nThis program determines whether a MIME", output);
        }

        [Fact]
        public void ParameterParserRejectsWrongArgumentsAndAcceptsSwitchForms()
        {
            ParameterParser parser = new ParameterParser();
            string error;
            // -help takes no further argument, and -check needs exactly one file.
            Assert.False(parser.Parse(new string[] { "-help", "x" }, out error));
            Assert.Equal("No further parameters are accepted for the -help switch.", error);
            Assert.False(parser.Parse(new string[] { "-check" }, out error));
            Assert.Equal("Missing file specification for the email file check.", error);
            Assert.False(parser.Parse(new string[] { "-check", "a", "b" }, out error));
            Assert.Equal("Too many parameters.", error);

            // Switches match without regard to case, with "--" or "/" as prefix, and "/C" works as
            // a short form. The file spec is trimmed, so " mail.eml " becomes "mail.eml".
            Assert.True(parser.Parse(new string[] { "--HELP" }, out error));
            Assert.Equal(ToolActions.DisplayHelp, parser.Action);
            Assert.True(parser.Parse(new string[] { "/C", " mail.eml " }, out error));
            Assert.Equal(ToolActions.CheckMail, parser.Action);
            Assert.Equal("mail.eml", parser.EmailFileSpec);
            Assert.False(parser.Verbose);
            Assert.True(parser.Parse(new string[] { "-CheckVerbose", "mail.eml" }, out error));
            Assert.True(parser.Verbose);
        }

        [Fact]
        public void CheckPrintsProbabilityAndExitsWithIt()
        {
            string output;
            // The exit code equals the printed percentage.
            Assert.Equal(96, Run(out output, "-check", ExampleMail));
            Assert.Equal("Image spam probability is 96%.\n", output);

            // A mail that another program holds open for writing is still read.
            using (new FileStream(ExampleMail, FileMode.Open, FileAccess.Write, FileShare.Read))
            {
                // CheckMail is a private instance method taking the file path and a log list. It
                // must read the file although a write handle with FileShare.Read is open on it.
                MethodInfo checkMail = typeof(Program).GetMethod("CheckMail", BindingFlags.NonPublic | BindingFlags.Instance);
                Assert.Equal(96, checkMail.Invoke(new Program(), new object[] { ExampleMail, new List<EvalLogItem>() }));
            }
        }

        [Fact]
        public void CheckVerbosePrintsTestTableBeforeResult()
        {
            string output;
            Assert.Equal(96, Run(out output, "-cv", ExampleMail));
            // Each row shows score and maximum, two decimals in five-character columns, then the
            // test name. A blank line and the result line follow the table.
            Assert.StartsWith("SCORE MAX   TEST\n===== ===== ==============\n 4.14  5.57 WORD_COUNT\n", output);
            Assert.Contains("\n 7.07  7.07 FIRST_IMAGE_ANIMATED\n", output);
            Assert.EndsWith("FIRST_IMAGE_COMMON_SIZE\n\nImage spam probability is 96%.\n", output);
        }

        [Fact]
        public void OnlyFilesOver1KBUpTo200KBAreScoredAndAnUnreadableFileIsAnError()
        {
            string file = Path.GetTempFileName();
            try
            {
                string output;
                // The header "Subject: plain\n\n" is 16 characters, so the file is 1024 bytes of
                // ASCII. Only the result line is printed, meaning the mail was not scored.
                File.WriteAllText(file, "Subject: plain\n\n" + new string('x', 1008));
                Assert.Equal(0, Run(out output, "-cv", file));
                Assert.Equal("Image spam probability is 0%.\n", output);

                // 16 + 204785 = 204801 bytes, just over 200 KB, so this file is not scored either.
                // Its exit code is not checked.
                File.WriteAllText(file, "Subject: plain\n\n" + new string('x', 204785));
                Run(out output, "-cv", file);
                Assert.Equal("Image spam probability is 0%.\n", output);

                // At 1025 bytes the table is printed, and a mail without HTML scores 0 on
                // MUST_HAVE_HTML_PART.
                File.WriteAllText(file, "Subject: plain\n\n" + new string('x', 1009));
                Assert.Equal(0, Run(out output, "-cv", file));
                Assert.Contains(" 0.00  0.00 MUST_HAVE_HTML_PART\n", output);

                File.Delete(file);
                // A missing file gives exit code 255 and output starting "ERROR: ".
                Assert.Equal(255, Run(out output, "-c", file));
                Assert.StartsWith("ERROR: ", output);
            }
            finally
            {
                // File.Delete does not throw when the file is already gone, so this is fine after
                // the deletion above.
                File.Delete(file);
            }
        }
    }
}
