/*
 * Command-line entry point that checks one stored email file for image spam. Main parses the
 * arguments, then either prints help or loads the file into a CDO message, runs ImageSpamTester
 * and prints the percentage, optionally after the test log. The exit code carries the result: the
 * percentage after a check, 0 after help, and 255 after bad arguments or any exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ADODB;
using CDO;
using Rensator.ORF.ImageSpamAgent;

namespace Rensator.ORF.ImageSpamAgent
{
    class Program
    {
        void DisplayHelp(string optionalErrorMessage)
        {
            // A null or empty message prints the help page alone.
            if (optionalErrorMessage != null && optionalErrorMessage != "")
                Console.WriteLine("ERROR: " + optionalErrorMessage + "\r\n");
            Console.WriteLine(Properties.Resources.HelpPage);
        }

        void DisplayHelp()
        {
            DisplayHelp("");
        }

        /// <summary>
        /// Returns 0 without testing when the file is 1024 bytes or less or over 204800 bytes; a
        /// file that cannot be opened throws up to PerformAction.
        /// </summary>
        int CheckMail(string emailFileSpec, List<EvalLogItem> log)
        {
            bool mailSubmitted = false;
            int imageSpamProbability = 0;

            Message msg = new Message();

            using (FileStream fs = new FileStream(emailFileSpec, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (fs.Length > 1024 && fs.Length <= 204800) // only accept messages between 1KB and 200KB!
                {
                    byte[] mailBuffer = new byte[fs.Length];
                    fs.Read(mailBuffer, 0, (int)fs.Length);

                    ADODB.Stream stm = new ADODB.Stream();
                    object missing = System.Reflection.Missing.Value;

                    // opens the stream:
                    stm.Open(missing, ConnectModeEnum.adModeUnknown, StreamOpenOptionsEnum.adOpenStreamUnspecified, null, null);
                    // set the stream type to binary:
                    stm.Type = StreamTypeEnum.adTypeBinary;

                    // write the binary data into the stream:
                    stm.Write(mailBuffer);
                    // Flush and SetEOS make the written bytes the whole stream content before CDO
                    // reads it.
                    stm.Flush();
                    stm.SetEOS();

                    // open the message with the stream:
                    msg.DataSource.OpenObject(stm, "_Stream");
                    stm.Close();

                    mailSubmitted = true;
                }
            }

            if (mailSubmitted)
                imageSpamProbability = ImageSpamTester.Test(msg, log);

            return imageSpamProbability;
        }

		void DumpTestLog(List<EvalLogItem> log)
		{
			// The header and trailing blank line appear only when the log has entries.
			if (log.Count > 0)
			{
				Console.WriteLine("SCORE MAX   TEST");
				Console.WriteLine("===== ===== ==============");
			}
			foreach (EvalLogItem e in log)
			{
				if (e.Type == EvalLogItemType.Test)
				{
					// Scores are right-aligned in five characters with two decimals, so 4.94
					// prints as " 4.94".
					Console.WriteLine("{0,5:#0.00} {1,5:#0.00} {2}", e.TestScore, e.TestMaxScore, e.TestName);
				}
				else if (e.Type == EvalLogItemType.Error)
				{
					Console.WriteLine("- WARNING -         {0}", e.ErrorMessage);
				}
			}
			if (log.Count > 0) Console.WriteLine("");
		}

        int PerformAction(ParameterParser parser)
        {
            int returnCode = 0;
            try
            {
                // Any action other than help is a mail check, using the path ParameterParser
                // stored.
                if (parser.Action != ToolActions.DisplayHelp)
                {
                    List<EvalLogItem> log = new List<EvalLogItem>();
                    int imageSpamProbability = CheckMail(parser.EmailFileSpec, log);
					if (parser.Verbose) DumpTestLog(log);
                    
					Console.WriteLine("Image spam probability is {0}%.", imageSpamProbability);
                    
					// The percentage doubles as the exit code.
					returnCode = imageSpamProbability;
                }
                else
                {
                    DisplayHelp();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("ERROR: " + e.Message);
                // 255 is also the exit code Main uses for bad arguments.
                returnCode = 255;
            }
            return returnCode;
        }

        static void Main(string[] args)
        {
            Program program = new Program();
            string errorMessage;
            ParameterParser parser = new ParameterParser();
            if (parser.Parse(args, out errorMessage))
            {
                Environment.ExitCode = program.PerformAction(parser);
            }
            else
            {
                program.DisplayHelp(errorMessage);
                Environment.ExitCode = 255;
            }
        }
    }
}
