/*
 * Reads the command line into an action, an optional email path and a verbose flag. Parse accepts
 * no arguments (help), a help switch alone, or a check switch followed by exactly one path;
 * anything else leaves an error message and makes Parse return false.
 */
using System;
using System.Text.RegularExpressions;

namespace Rensator.ORF.ImageSpamAgent
{
    public enum ToolActions
    {
        DisplayHelp,
        CheckMail
    }

	class ParameterParser
    {
        private string emailFileSpec;
        public string EmailFileSpec
        {
            get { return emailFileSpec; }
        }

        private ToolActions action;
        public ToolActions Action
        {
            get { return action; }
        }

		private bool verbose;
		public bool Verbose
		{
			get { return verbose; }
		}

        public bool Parse(string[] Args, out string ErrorMessage)
        {
            ErrorMessage = "";
            bool inputOk = false;

            if (Args.Length == 0)
            {
                action = ToolActions.DisplayHelp;
                return true;
            }

            Match m;

            // Switches take one dash, two dashes or a slash and any letter case: "/H" and "--help"
            // match, "---help" does not.
            m = Regex.Match(Args[0], @"^((--?)|/)(help|h)$", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                inputOk = true;
                if (Args.Length == 1)
                {
                    action = ToolActions.DisplayHelp;
                }
                else
                {
                    ErrorMessage = "No further parameters are accepted for the -help switch.";
                }
            }

			//check mail
			m = Regex.Match(Args[0], @"^((--?)|/)(check|c)$", RegexOptions.IgnoreCase);
			Match mv = Regex.Match(Args[0], @"^((--?)|/)(checkverbose|cv)$", RegexOptions.IgnoreCase);
			// Check and checkverbose share this branch, and only the verbose form sets verbose:
			// "-cv mail.eml" checks mail.eml and prints the log.
			if (m.Success || mv.Success)
            {
                inputOk = true;
				verbose = mv.Success;
                if (Args.Length == 2)
                {
                    action = ToolActions.CheckMail;
                    emailFileSpec = Args[1].Trim();
                }
                else if (Args.Length == 1)
                {
                    ErrorMessage = "Missing file specification for the email file check.";
                }
                else
                {
                    ErrorMessage = "Too many parameters.";
                }
            }

            if (!inputOk)
            {
                ErrorMessage = "Unknown parameter.";
            }

            // Success is judged by the message alone, so every error branch must set ErrorMessage.
            return ErrorMessage.Length == 0;
        }
    }
}
