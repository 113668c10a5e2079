using System;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// Marks of a command-line option. BreakingChange marks an option whose meaning differs from
    /// earlier versions; the usage text says so beside its description.
    /// </summary>
    [Flags]
    public enum CommandOptionFlag
    {
        None = 0,
        BreakingChange = 1
    }
}
