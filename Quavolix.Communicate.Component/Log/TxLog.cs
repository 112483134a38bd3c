/*
 * Writes debug messages straight to the console, with no buffering or file.
 */
using System;

namespace Quavolix.Communicate.Component.Log
{
    public class TxLog
    {
        public static void Debug(String msg)
        {
            Console.WriteLine(msg);
        }
    }
}
