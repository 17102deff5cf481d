// Stand-in for the maker's MessageBoxAdv dialog: the warning is written to standard error.
using System;

namespace MessageBoxAdv
{
    public static class MsgBoxAdv
    {
        public static void Warning(string message)
        {
            Console.Error.WriteLine(message);
        }
    }
}
