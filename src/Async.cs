using System;
using System.Threading;

namespace TalviLor
{
    public static class Async
    {
        /// <summary>
        /// Runs the action on the thread pool and returns at once. An exception inside it is logged
        /// and goes no further, so a failed background step can't end the program.
        /// </summary>
        public static void Run(System.Action action)
        {
            ThreadPool.QueueUserWorkItem(delegate(Object state)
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
        }
    }
}
