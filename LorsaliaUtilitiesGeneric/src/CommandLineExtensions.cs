namespace Lorsalia.Utilities.Generic
{
    public static class CommandLineExtensions
    {
        /// <summary>
        /// The program of a command line, without its quotes (see CommandLineParser.CommandLineProgram).
        /// </summary>
        public static string CommandLineProgram(this string commandLine)
        {
            return CommandLineParser.CommandLineProgram(commandLine);
        }
    }
}
