using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace FtpSftpSamples
{
    /// <summary>
    /// Coloured console output and command-line splitting for the console client.
    /// </summary>
    static class ConsoleUtil
    {
        public static void WriteError(string message)
        {
            WriteLine(ConsoleColor.Red, message);
        }

        public static void WriteInfo(string message)
        {
            WriteLine(ConsoleColor.Cyan, message);
        }

        public static void WriteInfo(string format, params object[] args)
        {
            WriteInfo(string.Format(format, args));
        }

        public static void WriteLine(ConsoleColor color, string text)
        {
            Console.ForegroundColor = color;
            Console.WriteLine(text);
            Console.ResetColor();
        }

        /// <summary>
        /// Splits a line on blanks; a name in double quotes stays whole. An empty line gives one
        /// empty string.
        /// </summary>
        public static string[] ParseParams(string line)
        {
            List<string> parameters = new List<string>();
            foreach (Match match in Regex.Matches(line, "\"([^\"]*)\"|[^\\s\"]+"))
                parameters.Add(match.Groups[1].Success ? match.Groups[1].Value : match.Value);
            if (parameters.Count == 0)
                parameters.Add("");
            return parameters.ToArray();
        }
    }
}
