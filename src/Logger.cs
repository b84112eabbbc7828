using System;
using System.IO;

namespace TalviLor
{
    /// <summary>
    /// Appends time-stamped lines to "&lt;name&gt;.log" in the Logs folder beside the settings. Writing
    /// never fails for the caller: a line that can't be written is dropped.
    /// </summary>
    public class Logger
    {
        private static readonly Object WriteLock = new Object();

        private readonly String _name;

        public Logger(String name)
        {
            _name = name;
        }

        public void WriteLine(String text)
        {
            try
            {
                String folder = Path.Combine(Settings.AppDataPath, "Logs");

                lock (WriteLock)
                {
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, _name + ".log"),
                        String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}", DateTime.Now, text, Environment.NewLine));
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
