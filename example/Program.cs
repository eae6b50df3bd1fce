/*
 * Runs a derived timer task in two ways: a one-shot task straight on the calling thread, and a
 * cyclic task through its own watcher thread, whose apply event starts an asynchronous run. Each
 * run sleeps, reports three progress steps and signals a countdown shared with Main, so Main waits
 * for three cycles and then switches the watcher off. Main then waits for any run still executing,
 * sets ExecuteTime on the cyclic task, and prints any GSTR_AppException it throws as an ErrorItem.
 */
using System;
using System.Threading;

using BIMS_GlobalSTR;
using BIMS_ISoftControler;
using BIMS_ISoftControler.Models;

namespace BIMS_ISoftControler.Example
{
    /// <summary>
    /// 示例任务：分三步处理，每步报告进度
    /// </summary>
    public class BackupTask : TimerTaskModel
    {
        /// <summary>
        /// Counts finished runs down from three for Main to wait on; the IsSet check below stops
        /// later runs from signalling a zero count, which CountdownEvent rejects with
        /// InvalidOperationException.
        /// </summary>
        public CountdownEvent mCycles = new CountdownEvent(3);

        /// <summary>
        /// One-shot task with a fresh GUID in "N" format (32 hex digits, no hyphens) and Normal
        /// priority.
        /// </summary>
        public BackupTask(string _strName, DateTime _executeTime) : base(Guid.NewGuid().ToString("N"), _strName, _executeTime, eTaskPriority.Normal)
        {
        }

        /// <summary>
        /// Cyclic task whose first execution time is now, so the first watcher check already finds
        /// it due.
        /// </summary>
        public BackupTask(string _strName, TimeSpan _interval) : base(Guid.NewGuid().ToString("N"), _strName, DateTime.Now, _interval, eTaskPriority.Higher)
        {
        }

        protected override void onExecuteTask(object sender, EventArgs _args)
        {
            for (int i = 1; i <= 3; i++)
            {
                Thread.Sleep(100);
                // Reports step i of 3; watch prints these through hEventExecuteProgressReport.
                reportProgress("step" + i, i, 3);
            }
            if (!mCycles.IsSet)
            {
                mCycles.Signal();
            }
        }
    }

    public static class Program
    {
        private static void watch(ITimerTask _task)
        {
            // The handlers print the task name (second argument) and ignore the GUID.
            _task.hEventExecuteProgressReport += (g, n, item, cur, total) => Console.WriteLine("  {0}: {1} {2}/{3}", n, item, cur, total);
            _task.hEventTaskValidChange += (g, n, v) => Console.WriteLine("  {0}: IsValid -> {1}", n, v);
            _task.hEventAutoWatchedChange += (g, n, b) => Console.WriteLine("  {0}: IsOwnWatchedThread -> {1}", n, b);
        }

        public static int Main()
        {
            string err;

            BackupTask oneShot = new BackupTask("OneShot", DateTime.Now.AddSeconds(2));
            watch(oneShot);
            // The due time is two seconds ahead, which the tests expect to count as due right
            // away.
            Console.WriteLine("{0}, due now: {1}", oneShot, oneShot.IsExecuteRightAway);
            Console.WriteLine("ExecuteTask: {0}", oneShot.ExecuteTask(out err));
            // Second run of the same one-shot task; err carries the reason when it is refused.
            Console.WriteLine("ExecuteTask again: {0} ({1})", oneShot.ExecuteTask(out err), err);

            BackupTask cycle = new BackupTask("Cycle", TimeSpan.FromSeconds(1));
            watch(cycle);
            // s is the task itself; the time prints only when the asynchronous start is accepted,
            // so a start refused while a run is still executing prints nothing.
            cycle.hEventTaskExecuteApply += (s, e) =>
            {
                string applyErr;
                if (((ITimerTask)s).AsyncExecuteTask(out applyErr))
                {
                    Console.WriteLine("Cycle run at {0:HH:mm:ss.fff}", DateTime.Now);
                }
            };
            Console.WriteLine(cycle);
            cycle.IsOwnWatchedThread = true;
            // Waits up to 8000 ms for three finished runs; a timeout is ignored.
            cycle.mCycles.Wait(8000);
            cycle.IsOwnWatchedThread = false;
            // Switching the watcher off does not end a run already started, so this waits up to 2
            // s for IsExecuting to clear.
            SpinWait.SpinUntil(() => !cycle.IsExecuting, 2000);
            Thread.Sleep(200);

            try
            {
                // The task is cyclic, and the tests expect this setter to throw GSTR_AppException
                // naming IsCycle=true.
                cycle.ExecuteTime = DateTime.Now;
            }
            catch (GSTR_AppException ex)
            {
                Console.WriteLine("Error: " + new ErrorItem(cycle.strName, "ExecuteTime", ex.Message, 2));
            }
            return 0;
        }
    }
}
