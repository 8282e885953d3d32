// Stand-in for the maker's diagnostics (Ixvera.Proglibs.Dus), written for this project: only the
// members that src/ calls.
using System;

namespace Ixvera.Proglibs.Dus
{
    /// <summary>
    /// Assertions of the library; a failed one throws InvalidOperationException with the message.
    /// </summary>
    public static class Dus
    {
        public static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                Fatal(message);
            }
        }

        public static void Fatal(string message)
        {
            throw new InvalidOperationException(message);
        }
    }
}
