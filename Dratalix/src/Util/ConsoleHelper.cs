/*
 * Writes text to standard output without adding a line break.
 */
using System;

namespace Dratalix.Util
{
    public static class ConsoleHelper
    {
        public static void Write(string str)
        {
            Console.Write(str);
        }
    }
}
