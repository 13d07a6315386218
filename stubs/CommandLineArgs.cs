// Stand-in for the maker's SapsCommon command-line helper: keeps the program's arguments and
// reads "name=value" ones by name.
using System;

namespace US.GovUnitTests.SapsCommon
{
    public class CommandLineArgs
    {
        private static string[] arguments = new string[0];

        public CommandLineArgs(string[] args)
        {
            arguments = args ?? new string[0];
        }

        /// <summary>
        /// The value of the argument "name=value"; "" when there is none.
        /// </summary>
        public static string getValueOfArg(string name)
        {
            foreach (string arg in arguments)
            {
                int eq = arg.IndexOf('=');
                if (eq > 0 && string.Equals(arg.Substring(0, eq), name, StringComparison.OrdinalIgnoreCase))
                    return arg.Substring(eq + 1);
            }
            return "";
        }
    }
}
