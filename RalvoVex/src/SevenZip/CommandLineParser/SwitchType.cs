using System.Runtime.CompilerServices;

namespace SevenZip.CommandLineParser
{
    /// <summary>
    /// Ways a command-line switch can carry its value.
    /// </summary>
    public enum SwitchType
    {
        Simple,                  // means that switch folow after file name: add abc -r - r is simple switch
        PostMinus,               // means that '-' character go after switch: test -r- def. It can't be more than one '-' char after switch.
        LimitedPostString,       // string with fixed -len
        UnLimitedPostString,     // string up to next switch
        /// <summary>
        /// A single character follows the switch.
        /// </summary>
        PostChar
    }; // string with fixed one char len
}
