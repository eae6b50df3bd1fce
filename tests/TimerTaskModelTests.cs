/*
 * xUnit tests for TimerTaskModel, driven through SampleTask, a derived task that counts runs,
 * reports progress, signals when its body starts and can block on a gate or throw. The three
 * SampleTask constructors build a one-shot task, a cyclic task with an adjustable first time, and
 * an unset task carrying only the cycle flag, each with a fixed GUID and name that the ToString
 * and progress tests compare against. The tests check when a task is due and valid, the
 * validity-change events, synchronous and asynchronous runs, the task's own watcher thread, a
 * throwing body, the interface hooks, illegal settings and ToString. Cross-thread tests
 * synchronise with wait handles and SpinWait, using five-second timeouts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using BIMS_GlobalSTR;
using BIMS_ISoftControler.Models;
using Xunit;

namespace BIMS_ISoftControler.Tests
{
    /// <summary>
    /// 调用者编写的派生任务：记录执行次数、报告进度，可用闸门阻塞执行
    /// </summary>
    public class SampleTask : TimerTaskModel
    {
        /// <summary>
        /// Incremented with Interlocked because the body may run on a worker thread.
        /// </summary>
        public int mRuns = 0;
        public bool mCancelled = false;
        public bool mRead = false;
        public bool mSaved = false;
        /// <summary>
        /// Set on every run before the gate, so a test knows a run has begun and is still inside
        /// the body.
        /// </summary>
        public ManualResetEventSlim mStarted = new ManualResetEventSlim(false);
        /// <summary>
        /// When set, the body waits on it up to 5000 ms, keeping IsExecuting true until the test
        /// releases it.
        /// </summary>
        public ManualResetEventSlim mGate = null;
        /// <summary>
        /// When true, the body throws after reporting progress and setting mStarted.
        /// </summary>
        public bool mThrow = false;

        public SampleTask(DateTime _executeTime) : base("G1", "OneShot", _executeTime, eTaskPriority.Normal)
        {
        }

        public SampleTask(TimeSpan _interval, double _firstInSeconds = 0) : base("G2", "Cycle", DateTime.Now.AddSeconds(_firstInSeconds), _interval, eTaskPriority.Higher)
        {
        }

        /// <summary>
        /// Task with only the cycle flag; the tests show it stays invalid until ExecuteTime or
        /// ExecuteInterval is set.
        /// </summary>
        public SampleTask(bool _bCycle) : base("G3", "Unset", _bCycle, eTaskPriority.Lowest)
        {
        }

        public override void ReadConfig()
        {
            mRead = true;
        }

        public override void SaveConfig()
        {
            mSaved = true;
        }

        protected override void cancelExecuteTask()
        {
            mCancelled = true;
        }

        protected override void onExecuteTask(object sender, EventArgs _args)
        {
            // The run number includes this run, so the first report is item 1 of 3.
            int run = Interlocked.Increment(ref mRuns);
            reportProgress("item", run, 3);
            mStarted.Set();
            if (mThrow)
            {
                throw new InvalidOperationException("body failed");
            }
            if (null != mGate)
            {
                mGate.Wait(5000);
            }
        }
    }

    public class TimerTaskModelTests
    {
        /// <summary>
        /// Returns a live list that gains one entry for each raised validity change, so comparing
        /// it with an array checks both order and that nothing extra was raised.
        /// </summary>
        private static List<bool> recordValidity(ITimerTask _task)
        {
            List<bool> changes = new List<bool>();
            _task.hEventTaskValidChange += (g, n, v) => changes.Add(v);
            return changes;
        }

        [Fact]
        public void ErrorItem_ToStringUsesGradeLabel()
        {
            Assert.Equal("[Db]---[Open]---[timeout]---[比较重要]", new ErrorItem("Db", "Open", "timeout", 1).ToString());
            // Grade 7 is above the highest label index 4 and gets the same label as grade 4.
            Assert.Equal("[Db]---[Open]---[timeout]---[致命]", new ErrorItem("Db", "Open", "timeout", 7).ToString());
            Assert.Equal(new[] { "可忽略", "比较重要", "非常重要", "相当重要", "致命" },
                new[] { 0, 1, 2, 3, 4 }.Select(g => ErrorItem.GradeToString((ushort)g)));
        }

        [Fact]
        public void OneShotTask_RunsOnceWhenDue_ThenTurnsInvalid()
        {
            // Two seconds ahead counts as due now, and NextExecuteTime returns the time unchanged.
            DateTime due = DateTime.Now.AddSeconds(2);
            SampleTask task = new SampleTask(due);
            List<bool> changes = recordValidity(task);
            string err;

            Assert.True(task.IsExecuteRightAway);
            Assert.Equal(due, task.NextExecuteTime);
            Assert.True(task.ExecuteTask(out err));
            Assert.Null(err);

            Assert.Equal(1, task.mRuns);
            // One run leaves a one-shot task invalid with exactly one change, to false; the second
            // call is refused and the body does not run again.
            Assert.False(task.IsValid);
            Assert.Equal(new[] { false }, changes);
            Assert.False(task.ExecuteTask(out err));
            Assert.Equal("任务已失效", err);
            Assert.Equal(1, task.mRuns);
        }

        [Fact]
        public void OneShotTask_ExecuteTimeSetsValidity_AndTooEarlyIsRefused()
        {
            SampleTask task = new SampleTask(false);
            List<bool> changes = recordValidity(task);
            string err;

            // A future time makes the unset task valid, but one minute ahead is not due, so the
            // run is refused; a past time then makes it invalid.
            task.ExecuteTime = DateTime.Now.AddMinutes(1);
            Assert.True(task.IsValid);
            Assert.False(task.IsExecuteRightAway);
            Assert.False(task.ExecuteTask(out err));
            Assert.Equal("该任务不能在当前时间执行或已失效", err);

            task.ExecuteTime = DateTime.Now.AddMinutes(-1);
            Assert.False(task.IsValid);
            Assert.Equal(new[] { true, false }, changes);
            Assert.Equal(0, task.mRuns);
        }

        [Fact]
        public void OneShotTask_LateRunIsNotDue_AndNextTimeExpiresAfterAMinute()
        {
            // Ten seconds late is not due, yet NextExecuteTime still returns it; two minutes late
            // returns DateTime.MaxValue.
            DateTime late = DateTime.Now.AddSeconds(-10);
            SampleTask task = new SampleTask(late);
            Assert.False(task.IsExecuteRightAway);
            Assert.Equal(late, task.NextExecuteTime);
            Assert.Equal(DateTime.MaxValue, new SampleTask(DateTime.Now.AddMinutes(-2)).NextExecuteTime);
        }

        [Fact]
        public void CyclicTask_IsDueAtOnce_AndStaysValidAfterRun()
        {
            SampleTask task = new SampleTask(TimeSpan.FromMinutes(1));
            string err;

            Assert.True(task.IsExecuteRightAway);
            Assert.True(task.ExecuteTask(out err));
            Assert.True(task.IsValid);
            // The next time is the last run plus the interval: a run at t with a one-minute
            // interval is next due at t + 1 min, so it is not due right after the run.
            Assert.Equal(task.LastExecuteTime.AddMinutes(1), task.NextExecuteTime);
            Assert.False(task.IsExecuteRightAway);

            SampleTask later = new SampleTask(TimeSpan.FromMinutes(1), 60);
            Assert.False(later.IsExecuteRightAway);
            // The range allows for time elapsed since construction; a first time 60 s in the past
            // counts as due.
            Assert.InRange(later.NextExecuteTime, DateTime.Now.AddSeconds(55), DateTime.Now.AddSeconds(60));
            Assert.True(new SampleTask(TimeSpan.FromMinutes(1), -60).IsExecuteRightAway);
        }

        [Fact]
        public void CyclicTask_ExecuteIntervalMakesValid_AndRestartsCycle()
        {
            SampleTask task = new SampleTask(true);
            List<bool> changes = recordValidity(task);
            DateTime before = DateTime.Now;

            // Setting the interval validates the task and restarts the cycle from now, so the next
            // run is a full interval away rather than due at once.
            task.ExecuteInterval = TimeSpan.FromMinutes(1);

            Assert.True(task.IsValid);
            Assert.Equal(new[] { true }, changes);
            Assert.InRange(task.LastExecuteTime, before, DateTime.Now);
            Assert.Equal(task.LastExecuteTime.AddMinutes(1), task.NextExecuteTime);
            Assert.False(task.IsExecuteRightAway);
        }

        [Fact]
        public void AsyncExecuteTask_RunsOnOtherThread_AndRefusesWhileExecuting()
        {
            SampleTask task = new SampleTask(TimeSpan.FromMinutes(1));
            // The closed gate holds the asynchronous run inside the body so the second start below
            // finds the task executing.
            task.mGate = new ManualResetEventSlim(false);
            string err;

            Assert.True(task.AsyncExecuteTask(out err));
            Assert.True(task.mStarted.Wait(5000));
            Assert.True(task.IsExecuting);
            // The refused start does not run the body, so mRuns is still 1 after the gate opens.
            Assert.False(task.AsyncExecuteTask(out err));
            Assert.Equal("任务正在被执行", err);

            task.mGate.Set();
            Assert.True(SpinWait.SpinUntil(() => !task.IsExecuting, 5000));
            Assert.Equal(1, task.mRuns);
        }

        [Fact]
        public void OwnWatchedThread_AppliesForDueTask_AndSwitchesOff()
        {
            SampleTask task = new SampleTask(TimeSpan.FromMinutes(1));
            List<bool> watched = new List<bool>();
            AutoResetEvent watchedChanged = new AutoResetEvent(false);
            string err;
            // The lock guards the list against adds from other threads; the AutoResetEvent lets
            // each WaitOne below take one change.
            task.hEventAutoWatchedChange += (g, n, b) => { lock (watched) { watched.Add(b); } watchedChanged.Set(); };
            task.hEventAutoWatchedChange += (g, n, b) => { };
            // The apply handler starts an asynchronous run on the task passed as sender.
            task.hEventTaskExecuteApply += (s, e) => ((ITimerTask)s).AsyncExecuteTask(out err);
            task.hEventTaskExecuteApply += (s, e) => { };

            task.IsOwnWatchedThread = true;
            // This wait takes the change to true; the wait after switching off takes the change to
            // false.
            Assert.True(watchedChanged.WaitOne(5000));
            Assert.True(task.mStarted.Wait(5000));
            Assert.True(SpinWait.SpinUntil(() => !task.IsExecuting, 5000));

            task.IsOwnWatchedThread = false;
            Assert.True(watchedChanged.WaitOne(5000));
            Assert.Equal(new[] { true, false }, watched);
        }

        [Fact]
        public void ThrowingTaskBody_LeavesTaskFreeToRunAgain()
        {
            SampleTask task = new SampleTask(TimeSpan.FromMinutes(1));
            SampleTask asyncTask = new SampleTask(TimeSpan.FromMinutes(1));
            string err;
            task.mThrow = asyncTask.mThrow = true;

            // ExecuteTask passes the body's exception to the caller, yet IsExecuting is false
            // afterwards; the asynchronous run below must also clear IsExecuting after throwing.
            Assert.Throws<InvalidOperationException>(() => task.ExecuteTask(out err));
            Assert.False(task.IsExecuting);

            Assert.True(asyncTask.AsyncExecuteTask(out err));
            Assert.True(asyncTask.mStarted.Wait(5000));
            Assert.True(SpinWait.SpinUntil(() => !asyncTask.IsExecuting, 5000));
        }

        [Fact]
        public void ReportProgress_RaisesProgressEventWithTaskIdentity()
        {
            SampleTask task = new SampleTask(TimeSpan.FromMinutes(1));
            string report = null;
            string err;
            // The handler receives GUID, name, item, current and total, which the cyclic
            // constructor fixes as G2 and Cycle.
            task.hEventExecuteProgressReport += (g, n, item, cur, total) => report = String.Format("{0}/{1}/{2}/{3}/{4}", g, n, item, cur, total);

            task.ExecuteTask(out err);

            Assert.Equal("G2/Cycle/item/1/3", report);
        }

        [Fact]
        public void InterfaceHooks_ReachDerivedOverrides()
        {
            SampleTask task = new SampleTask(true);
            ITimerTask itask = task;

            itask.ReadConfig();
            itask.SaveConfig();
            // The public interface method reaches the protected cancelExecuteTask override.
            itask.CancelExecuteTask();

            Assert.True(task.mRead && task.mSaved && task.mCancelled);
        }

        [Fact]
        public void IllegalSettings_ThrowAppException()
        {
            SampleTask oneShot = new SampleTask(DateTime.Now.AddMinutes(1));
            SampleTask cycle = new SampleTask(TimeSpan.FromMinutes(1));
            // Setting IsValid to false is allowed; setting it back to true throws.
            oneShot.IsValid = false;

            Assert.Contains("IsValid不允许手动设置为true", Assert.Throws<GSTR_AppException>(() => oneShot.IsValid = true).Message);
            // Each setter belongs to only one kind of task, and both setters refuse their type's
            // MinValue and MaxValue.
            Assert.Contains("IsCycle=false", Assert.Throws<GSTR_AppException>(() => oneShot.ExecuteInterval = TimeSpan.FromSeconds(1)).Message);
            Assert.Contains("IsCycle=true", Assert.Throws<GSTR_AppException>(() => cycle.ExecuteTime = DateTime.Now).Message);
            Assert.Contains("设置无效值", Assert.Throws<GSTR_AppException>(() => oneShot.ExecuteTime = DateTime.MinValue).Message);
            Assert.Contains("设置无效值", Assert.Throws<GSTR_AppException>(() => oneShot.ExecuteTime = DateTime.MaxValue).Message);
            Assert.Contains("设置无效值", Assert.Throws<GSTR_AppException>(() => cycle.ExecuteInterval = TimeSpan.MinValue).Message);
            Assert.Contains("设置无效值", Assert.Throws<GSTR_AppException>(() => cycle.ExecuteInterval = TimeSpan.MaxValue).Message);
        }

        [Fact]
        public void InvalidTask_ReportsMaxValue_AndToStringFormatsBothKinds()
        {
            // A fixed time keeps the ToString text predictable; one-shot tasks show ExecuteTime,
            // cyclic ones ExecuteInterval, e.g. 90 s as 00:01:30.
            SampleTask oneShot = new SampleTask(new DateTime(2030, 1, 2, 3, 4, 5));
            SampleTask cycle = new SampleTask(TimeSpan.FromSeconds(90));

            Assert.Equal("BIMSTask:GUID=G1,NAME=OneShot,ExecuteTime=2030/01/02 03:04:05,IsValid=True", oneShot.ToString());
            Assert.Equal("BIMSTask:GUID=G2,NAME=Cycle,ExecuteInterval=00:01:30,IsValid=True", cycle.ToString());

            // Once invalid, the interval and both times read as MaxValue and the task is not due.
            cycle.IsValid = false;
            Assert.Equal(TimeSpan.MaxValue, cycle.ExecuteInterval);
            Assert.Equal(DateTime.MaxValue, cycle.ExecuteTime);
            Assert.Equal(DateTime.MaxValue, cycle.NextExecuteTime);
            Assert.False(cycle.IsExecuteRightAway);
        }
    }
}
