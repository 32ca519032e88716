/*
 * Static logging entry point; its empty body discards each line passed in.
 */
namespace Logging
{
    internal class LogFile
    {
        public static void WriteToLog(string logLine)
        {
        }
    }
}
