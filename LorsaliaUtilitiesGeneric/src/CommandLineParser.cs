using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// Parses a command line against a CommandDescription. Options are written /name:value or
    /// /name (a flag), with '-' in place of '/' too; names are case-insensitive and the value is
    /// everything after the first ':' (so "/v:host:port" gives "host:port"). Every other argument
    /// is positional and goes to CurrentArguments.
    /// </summary>
    public class CommandLineParser
    {
        private readonly string m_Name;

        private readonly CommandDescription m_Description;

        /// <param name="name">Program name for the usage text; null for the running program's.</param>
        public CommandLineParser(string name, CommandDescription description)
        {
            m_Name = name ?? Path.GetFileNameWithoutExtension((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);
            m_Description = description;
        }

        /// <summary>
        /// Where errors and the usage go.
        /// </summary>
        public TextWriter Output { get; set; } = Console.Out;

        /// <summary>
        /// The positional arguments of the last Execute, in order.
        /// </summary>
        public List<string> CurrentArguments { get; } = new List<string>();

        public static CommandLineOption[] Options(params CommandLineOption[] options)
        {
            return options;
        }

        /// <summary>
        /// Stores each option's value in its owner's member and collects the positional arguments.
        /// On an unknown option, a value that does not fit, or a wrong number of positional
        /// arguments, writes the error and the usage to Output and returns false.
        /// </summary>
        public bool Execute(string[] args)
        {
            CurrentArguments.Clear();
            CommandLineOption[] options = m_Description.Options ?? new CommandLineOption[0];
            foreach (string arg in args)
            {
                if (arg.Length < 2 || (arg[0] != '/' && arg[0] != '-'))
                {
                    CurrentArguments.Add(arg);
                    continue;
                }
                int colon = arg.IndexOf(':');
                string name = colon < 0 ? arg.Substring(1) : arg.Substring(1, colon - 1);
                string value = colon < 0 ? null : arg.Substring(colon + 1);
                CommandLineOption option = options.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
                if (option == null)
                {
                    return Fail($"Unknown option {arg}");
                }
                if (!option.SetValue(value))
                {
                    return Fail(value == null ? $"Option {arg} needs a value: {option.Syntax}" : $"Invalid value for option {arg}: {option.Syntax}");
                }
            }
            if (CurrentArguments.Count < m_Description.MinArgs || CurrentArguments.Count > m_Description.MaxArgs)
            {
                return Fail(m_Description.MinArgs == m_Description.MaxArgs
                    ? $"Expected {m_Description.MinArgs} argument(s) but got {CurrentArguments.Count}"
                    : $"Expected {m_Description.MinArgs} to {m_Description.MaxArgs} arguments but got {CurrentArguments.Count}");
            }
            return true;
        }

        private bool Fail(string error)
        {
            if (Output != null)
            {
                Output.WriteLine(error);
                Output.WriteLine();
                WriteUsage(Output);
            }
            return false;
        }

        private void WriteUsage(TextWriter output)
        {
            output.WriteLine($"Usage: {m_Name} {m_Description.Description}");
            CommandLineOption[] options = m_Description.Options ?? new CommandLineOption[0];
            if (options.Length == 0)
            {
                return;
            }
            output.WriteLine("Options:");
            int width = options.Max(o => o.Syntax.Length);
            foreach (CommandLineOption option in options)
            {
                string description = option.Description;
                if (option.Flags.HasFlag(CommandOptionFlag.BreakingChange))
                {
                    description += " (breaking change)";
                }
                output.WriteLine($"  {option.Syntax.PadRight(width)}  {description}");
            }
        }

        /// <summary>
        /// The program of a command line, without its quotes: the text up to the closing quote when
        /// the line starts with one, otherwise up to the first white space. Null for null.
        /// </summary>
        public static string CommandLineProgram(string commandLine)
        {
            if (commandLine == null)
            {
                return null;
            }
            SplitCommandLine(commandLine, out string program, out string arguments);
            return program;
        }

        /// <summary>
        /// What follows the program in a command line, as written (leading white space removed).
        /// Null for null.
        /// </summary>
        public static string CommandLineArgs(string commandLine)
        {
            if (commandLine == null)
            {
                return null;
            }
            SplitCommandLine(commandLine, out string program, out string arguments);
            return arguments;
        }

        private static void SplitCommandLine(string commandLine, out string program, out string arguments)
        {
            string line = commandLine.TrimStart();
            int end;
            if (line.StartsWith("\""))
            {
                end = line.IndexOf('"', 1);
                if (end < 0)
                {
                    end = line.Length;
                }
                program = line.Substring(1, end - 1);
                end = Math.Min(end + 1, line.Length);
            }
            else
            {
                end = 0;
                while (end < line.Length && !char.IsWhiteSpace(line[end]))
                {
                    end++;
                }
                program = line.Substring(0, end);
            }
            arguments = line.Substring(end).TrimStart();
        }
    }
}
