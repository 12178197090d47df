using System;
using System.Collections.Concurrent;
using System.Threading;

namespace DTuneInterface
{
    /// <summary>
    /// Runs work on the UI thread, whose context the program's start hands in; until then, on a
    /// pool thread. The caller does not wait.
    /// </summary>
    public static class Execute
    {
        public static SynchronizationContext UIContext { get; set; }

        public static void OnUI(Action action)
        {
            SynchronizationContext context = UIContext;
            if (context != null)
                context.Post(state => action(), null);
            else
                ThreadPool.QueueUserWorkItem(state => action());
        }
    }

    public static class PelbenexExtension
    {
        /// <summary>
        /// True on Windows 8 (NT 6.2) and later.
        /// </summary>
        public static bool IsWindowsEight(this OperatingSystem os)
        {
            return os.Platform == PlatformID.Win32NT && os.Version >= new Version(6, 2);
        }
    }

    /// <summary>
    /// What a work item hands back.
    /// </summary>
    public class WorkItemResult
    {
    }

    public delegate WorkItemResult WorkHandlerDelegate(int id, object[] args);

    /// <summary>
    /// Runs work items one after another, in the order given, on one background thread.
    /// </summary>
    public class pelbenexSingleWorkThread : IDisposable
    {
        private readonly WorkHandlerDelegate m_Handler;
        private readonly BlockingCollection<Action> m_Queue = new BlockingCollection<Action>();
        private int m_LastId;

        public pelbenexSingleWorkThread(WorkHandlerDelegate handler)
        {
            m_Handler = handler;
            Thread thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Queues the handler with args; the callback, when given, gets its result.
        /// </summary>
        public int BeginInvoke(string name, Action<WorkItemResult> callback, params object[] args)
        {
            int id = Interlocked.Increment(ref m_LastId);
            m_Queue.Add(() =>
            {
                WorkItemResult result = m_Handler(id, args);
                if (callback != null)
                    callback(result);
            });
            return id;
        }

        private void Run()
        {
            foreach (Action work in m_Queue.GetConsumingEnumerable())
            {
                try
                {
                    work();
                }
                catch (Exception e)
                {
                    pelbenexLog.Add(e);
                }
            }
        }

        public void Dispose()
        {
            m_Queue.CompleteAdding();
        }
    }
}
