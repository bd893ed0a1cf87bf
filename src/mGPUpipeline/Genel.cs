/*
 * Writes log text to the console whenever logKonsol allows it, which is every call since it
 * returns true.
 */
using System;

namespace mGPUpipeline
{
    class Genel
    {
        public static bool logKonsol()
        {
            return true;
        }

        public static void log(String yazi)
        {
            if(logKonsol()) Console.WriteLine(yazi);
        }
    }
}
