using System;

namespace Evritra.VantageService.Utilities.LogUtil.Writers
{
    /// <summary>
    /// Writes each log line to standard output.
    /// </summary>
    public class ConsoleWriter
    {
        public void Write(string line)
        {
            Console.WriteLine(line);
        }
    }
}
