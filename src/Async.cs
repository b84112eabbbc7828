using System;
using System.Threading;

namespace TalviLor
{
    public static class Async
    {
        /// <summary>
        /// Runs the action on a background thread and returns at once. An exception inside it is
        /// logged and goes no further, so a failed background step can't end the program.
        /// The actions block on web requests, so each gets a thread of its own rather than one of
        /// the pool's, which MainForm_Load caps at 10: under Mono a blocking request needs a free
        /// pool thread to complete, and ten blocked ones would wait for each other forever.
        /// </summary>
        public static void Run(System.Action action)
        {
            Thread thread = new Thread(delegate()
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    new Logger("Async").WriteLine(e.ToString());
                }
            });

            thread.IsBackground = true;
            thread.Start();
        }
    }
}
