using System.Linq;
using System.Text;

namespace Welretec.Launcher
{
    internal static class CommandLine
    {
        /// <summary>
        /// Joins the arguments into one command line that the started process splits back into the
        /// same arguments by the Windows rules: an empty argument, or one holding a space, tab or
        /// double quote, is quoted; backslashes are doubled only right before a double quote.
        /// </summary>
        public static string JoinArguments(string[] arguments)
        {
            return string.Join(" ", arguments.Select(QuoteArgument));
        }

        private static string QuoteArgument(string argument)
        {
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return argument;
            }

            var quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char character in argument)
            {
                if (character == '\\')
                {
                    backslashes++;
                    continue;
                }

                // Backslashes before an embedded quote are doubled and one more escapes the quote.
                quoted.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes);
                quoted.Append(character);
                backslashes = 0;
            }

            // Backslashes before the closing quote are doubled so that it still ends the argument.
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }
    }
}
