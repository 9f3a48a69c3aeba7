/*
 * Runs queued actions one at a time, in queue order, on a single background thread that starts on
 * first use of the class. QueueUserWorkItem only adds to a blocking collection. The thread waits
 * on it with no timeout and logs any exception, so a failing action does not stop later ones.
 */
using System;
using System.Threading;
using System.Collections.Concurrent;

namespace Drarovia.Scatter
{
    class MyThreadPool
    {
        static Thread thread;
        static BlockingCollection<Action> actions;

        static MyThreadPool()
        {
            actions = new BlockingCollection<Action>();
            thread = new Thread(RunThread);
            thread.Name = "Dispatcher";
            thread.IsBackground = true;
            thread.Start();
        }

        public static void QueueUserWorkItem(Action action)
        {
            actions.Add(action);
        }

        static void RunThread()
        {
            Action action;
            while (actions.TryTake(out action, Timeout.Infinite))
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Logger.LogException("Exception in Dispatcher", ex);
                }
            }
        }
    }
}
