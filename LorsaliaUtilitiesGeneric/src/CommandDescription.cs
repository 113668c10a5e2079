namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// What a command line accepts: its options and how many positional arguments. Description
    /// is the argument part of the usage line, e.g. "[options]* [file]".
    /// </summary>
    public class CommandDescription
    {
        public CommandLineOption[] Options { get; set; }

        public int MinArgs { get; set; }

        public int MaxArgs { get; set; }

        public string Description { get; set; }
    }
}
