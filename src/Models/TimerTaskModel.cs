/*
 * Implements a schedulable task that is either one-shot (due once at an execute time) or cyclic
 * (due every interval after its last run). Validity, the execute time or interval, and the last
 * run time together decide when IsExecuteRightAway reports the task as due, within a five-second
 * window. A run is claimed under a lock by ExecuteTask or AsyncExecuteTask, which then call the
 * overridable onExecuteTask; a one-shot task turns invalid after its run. An optional private
 * BackgroundWorker polls every 100 ms and raises hEventTaskExecuteApply while the task is due,
 * leaving it to listeners to start the run.
 */
using System;
using System.ComponentModel;
using System.Threading;

using BIMS_GlobalSTR;

namespace BIMS_ISoftControler.Models
{
    public class TimerTaskModel : ITimerTask
    {
        #region Event
        /// <summary>
        /// 当前任务是否开启定时监控的事件
        /// </summary>
        public event BIMSTaskAutoWatchedChange hEventAutoWatchedChange = null;
        /// <summary>
        /// 当前任务是否有效的事件
        /// </summary>
        public event BIMSTaskValidChange hEventTaskValidChange = null;
        /// <summary>
        /// 任务自动调度时需要执行的事件
        /// </summary>
        public event EventHandler hEventTaskExecuteApply = null;
        /// <summary>
        /// 任务执行过程中的进度事件
        /// </summary>
        public event BIMSTaskExecuteProgressReport hEventExecuteProgressReport = null;
        #endregion

        #region private Field && Properties

        private string mGuid = null;
        private string mName = null;
        private bool mIsCycle = false;
        private eTaskPriority mPriority = eTaskPriority.Normal;
        private bool mIsValid = false;
        private bool mIsOwnThread = false;
        /// <summary>
        /// MaxValue here stands for no interval. The ExecuteInterval setter rejects MaxValue and
        /// MinValue, so a configured cycle never holds them.
        /// </summary>
        private TimeSpan mExecuteInterval = TimeSpan.MaxValue;
        /// <summary>
        /// MaxValue stands for no planned time. The ExecuteTime setter rejects MaxValue and
        /// MinValue.
        /// </summary>
        private DateTime mExecuteTime = DateTime.MaxValue;
        /// <summary>
        /// Volatile, so the watcher thread and pool threads see changes to the running flag without
        /// taking mExecuteLock; only the claim itself is locked.
        /// </summary>
        private volatile bool mIsExecuting = false;
        /// <summary>
        /// Makes the check and the claim of mIsExecuting one step, so two threads never both
        /// start a run.
        /// </summary>
        private readonly object mExecuteLock = new object();
        /// <summary>
        /// MaxValue means "never run since last (re)configuration"; cyclic tasks then fall due at
        /// their first execute time.
        /// </summary>
        private DateTime mLastExecuteTime = DateTime.MaxValue;
        /// <summary>
        /// Created the first time IsOwnWatchedThread turns true, and disposed and dropped when it
        /// turns false.
        /// </summary>
        private BackgroundWorker mBackWorker = null;

        /// <summary>
        /// Protected so that derived onExecuteTask overrides can read the parameter directly.
        /// </summary>
        protected object mExecuteParam = null;

        #endregion

        #region 属性

        public string strGuid
        {
            get { return mGuid; }
        }

        public string strName
        {
            get { return mName; }
        }

        public bool IsCycle
        {
            get { return mIsCycle; }
        }

        public eTaskPriority Priority
        {
            get { return mPriority; }
        }

        public bool IsValid
        {
            get { return mIsValid; }
            set
            {
                // Only a change from true to false does anything. Setting the current value is a
                // no-op, so the event fires once per invalidation.
                if (mIsValid != value)
                {
                    if (value)
                    {
                        // Validity can be restored only through the ExecuteInterval or ExecuteTime
                        // setters, or set by a constructor, because those also supply the schedule
                        // it depends on.
                        throw new GSTR_AppException("BIMS软件异常：ITimerTask.IsValid不允许手动设置为true。");
                    }

                    mIsValid = false;
                    if (null != hEventTaskValidChange)
                    {
                        hEventTaskValidChange.Invoke(mGuid, mName, false);
                    }
                }
            }
        }

        public bool IsOwnWatchedThread
        {
            get { return mIsOwnThread; }
            set
            {
                if (mIsOwnThread != value)
                {
                    if (value)
                    {
                        if (null == mBackWorker)
                        {
                            mBackWorker = new BackgroundWorker();
                            mBackWorker.WorkerReportsProgress = true;
                            mBackWorker.WorkerSupportsCancellation = true;
                            mBackWorker.DoWork += new DoWorkEventHandler(mBackWorker_DoWork);
                            mBackWorker.ProgressChanged += new ProgressChangedEventHandler(mBackWorker_ProgressChanged);
                            mBackWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(mBackWorker_RunWorkerCompleted);
                        }

                        // A worker still busy from earlier is reused rather than started again,
                        // because RunWorkerAsync throws while the worker is busy.
                        if (!mBackWorker.IsBusy)
                        {
                            mBackWorker.RunWorkerAsync();
                        }
                        mIsOwnThread = true;
                    }
                    else
                    {
                        if (null != mBackWorker)
                        {
                            if (mBackWorker.IsBusy)
                            {
                                // CancelAsync only sets CancellationPending; the DoWork loop sees
                                // it at its next poll, within about 100 ms. The reference is
                                // dropped at once, so a later true creates a fresh worker.
                                mBackWorker.CancelAsync();
                            }
                            mBackWorker.Dispose();
                            mBackWorker = null;
                        }
                        mIsOwnThread = false;
                    }

                    if (null != hEventAutoWatchedChange)
                    {
                        // Raised asynchronously, one listener at a time, so the setter returns
                        // without waiting on listeners.
                        foreach (BIMSTaskAutoWatchedChange listener in hEventAutoWatchedChange.GetInvocationList())
                        {
                            listener.BeginInvoke(mGuid, mName, mIsOwnThread, null, null);
                        }
                    }
                }
            }
        }

        public TimeSpan ExecuteInterval
        {
            get
            {
                // An invalid task reports MaxValue so callers treat it as having no schedule.
                if (!mIsValid)
                {
                    return TimeSpan.MaxValue;
                }
                else
                {
                    return mExecuteInterval;
                }
            }
            set
            {
                // Only cyclic tasks have an interval; a one-shot task is scheduled through
                // ExecuteTime instead.
                if (!mIsCycle)
                {
                    throw new GSTR_AppException("BIMS软件异常：ITimerTask.IsCycle=false时，不允许设置ITimerTask.ExecuteInterval的值。");
                }

                if (value == TimeSpan.MinValue || value == TimeSpan.MaxValue)
                {
                    throw new GSTR_AppException("BIMS软件异常：为ITimerTask.ExecuteInterval设置无效值。");
                }

                mExecuteInterval = value;
                // Setting the interval restarts the cycle from now. Example: an interval of 10
                // minutes set at time t makes the task due at t+10 minutes, not at the first
                // execute time.
                mLastExecuteTime = DateTime.Now;

                // This is how a task built by the first constructor as cyclic becomes valid.
                if (!mIsValid)
                {
                    mIsValid = true;
                    // An own watcher that ended when the task turned invalid starts polling again.
                    if (mIsOwnThread && !mBackWorker.IsBusy)
                    {
                        mBackWorker.RunWorkerAsync();
                    }
                    if (null != hEventTaskValidChange)
                    {
                        hEventTaskValidChange.Invoke(mGuid, mName, true);
                    }
                }
            }
        }

        public DateTime ExecuteTime
        {
            get
            {
                if (!mIsValid)
                {
                    return DateTime.MaxValue;
                }
                else
                {
                    return mExecuteTime;
                }
            }
            set
            {
                // Only one-shot tasks have an execute time; a cyclic task's first execute time
                // comes only from its constructor.
                if (mIsCycle)
                {
                    throw new GSTR_AppException("BIMS软件异常：ITimerTask.IsCycle=true时，不允许设置ITimerTask.ExecuteTime的值。");
                }

                if (value == DateTime.MinValue || value == DateTime.MaxValue)
                {
                    throw new GSTR_AppException("BIMS软件异常：为ITimerTask.ExecuteTime设置无效值。");
                }

                mExecuteTime = value;

                // A time strictly after now validates the task and clears the last run so it
                // counts as not yet run. A time now or in the past invalidates the task instead of
                // scheduling a run.
                if (mExecuteTime.CompareTo(DateTime.Now) > 0)
                {
                    mLastExecuteTime = DateTime.MaxValue;
                    if (!mIsValid)
                    {
                        mIsValid = true;
                        // An own watcher that ended when the task turned invalid starts polling again.
                        if (mIsOwnThread && !mBackWorker.IsBusy)
                        {
                            mBackWorker.RunWorkerAsync();
                        }
                        if (null != hEventTaskValidChange)
                        {
                            hEventTaskValidChange.Invoke(mGuid, mName, true);
                        }
                    }
                }
                else
                {
                    mLastExecuteTime = DateTime.MaxValue;
                    if (mIsValid)
                    {
                        mIsValid = false;
                        if (null != hEventTaskValidChange)
                        {
                            hEventTaskValidChange.Invoke(mGuid, mName, false);
                        }
                    }
                }
            }
        }

        public object ExecuteParam
        {
            get { return mExecuteParam; }
            set { mExecuteParam = value; }
        }

        public bool IsExecuteRightAway
        {
            get
            {
                // The validity and running checks come first, so an invalid or already running
                // task is never reported due, whatever its schedule.
                if (!mIsValid)
                {
                    return false;
                }

                if (mIsExecuting)
                {
                    return false;
                }

                DateTime nextTime = DateTime.MaxValue;
                DateTime now = DateTime.Now;

                // For a cyclic task never run, the next time is its first execute time.
                if (mIsCycle)
                {
                    if (mLastExecuteTime == DateTime.MaxValue)
                    {
                        nextTime = mExecuteTime;
                    }
                    else
                    {
                        nextTime = mLastExecuteTime.Add(mExecuteInterval);
                    }
                }
                else
                {
                    // A one-shot task is due only while it has not run since its time was set.
                    // Once mLastExecuteTime holds a real run time, nextTime stays MaxValue.
                    if (mLastExecuteTime == DateTime.MaxValue || mLastExecuteTime == DateTime.MinValue)
                    {
                        nextTime = mExecuteTime;
                    }
                    else
                    {
                        nextTime = DateTime.MaxValue;
                    }
                }

                // MaxValue or MinValue means there is no planned time, so the task is not due.
                if (nextTime.Equals(DateTime.MaxValue) || nextTime.Equals(DateTime.MinValue))
                {
                    return false;
                }

                TimeSpan span = TimeSpan.MaxValue;
                if (nextTime.CompareTo(now) <= 0)
                {
                    // An overdue cyclic run is due at once, however late the check comes.
                    span = mIsCycle ? TimeSpan.Zero : now.Subtract(nextTime);
                }
                else
                {
                    span = nextTime.Subtract(now);
                }

                // For a one-shot task planned at t, checks from t-5 s to t+5 s return true, while
                // a check at t+8 s returns false and the task does not fire for that time. A
                // cyclic task is due from 5 s before its time onward, with no upper limit.
                return span.TotalSeconds <= 5d;     // 与计划时刻相差5秒以内即可执行
            }
        }

        public bool IsExecuting
        {
            get { return mIsExecuting; }
        }

        public DateTime LastExecuteTime
        {
            get { return mLastExecuteTime; }
        }

        public DateTime NextExecuteTime
        {
            get
            {
                if (!mIsValid)
                {
                    return DateTime.MaxValue;
                }

                if (mIsCycle)
                {
                    if (mLastExecuteTime == DateTime.MaxValue)
                    {
                        return mExecuteTime;
                    }
                    else
                    {
                        // Measured from the start of the last run, because mLastExecuteTime is
                        // stamped when a run is claimed. Example: with an interval of 60 s, a run
                        // started at t that lasts 10 s makes the next run due at t+60 s, not t+70
                        // s.
                        return mLastExecuteTime.Add(mExecuteInterval);
                    }
                }
                else
                {
                    // For a one-shot task, the planned time stays reported for up to 60 s after it
                    // passes, which is longer than the 5 s window in IsExecuteRightAway; after
                    // that the result is MaxValue. Example: planned at t, a read at t+30 s gives t
                    // and a read at t+90 s gives MaxValue.
                    DateTime now = DateTime.Now;
                    if (mExecuteTime.CompareTo(now) > 0)
                    {
                        return mExecuteTime;
                    }

                    TimeSpan span = now.Subtract(mExecuteTime);
                    if (span.TotalSeconds <= 60d)
                    {
                        return mExecuteTime;
                    }
                    else
                    {
                        return DateTime.MaxValue;
                    }
                }
            }
        }

        #endregion

        #region 构造函数

        /// <summary>
        /// Leaves the task invalid, with execute time and interval at MaxValue. A cyclic task
        /// becomes valid once ExecuteInterval is set; a one-shot task becomes valid once a future
        /// ExecuteTime is set.
        /// </summary>
        public TimerTaskModel(string _strGuid, string _strName, bool _bCycle, eTaskPriority _priority)
        {
            this.mGuid = _strGuid;
            this.mName = _strName;

            this.mIsCycle = _bCycle;
            this.mPriority = _priority;

            this.mIsValid = false;
        }

        /// <summary>
        /// Cyclic constructor marks the task valid directly without checking the interval or
        /// raising the validity event; the first run is due at the first execute time.
        /// </summary>
        public TimerTaskModel(string _strGuid, string _strName, DateTime _firstExecuteTime, TimeSpan _ExecuteInterval, eTaskPriority _priority)
        {
            this.mGuid = _strGuid;
            this.mName = _strName;

            this.mIsCycle = true;
            this.mExecuteTime = _firstExecuteTime;
            this.mExecuteInterval = _ExecuteInterval;
            this.mPriority = _priority;

            this.mIsValid = true;
        }

        /// <summary>
        /// The one-shot task is marked valid even if the time has already passed.
        /// IsExecuteRightAway then decides whether it may still run.
        /// </summary>
        public TimerTaskModel(string _strGuid, string _strName, DateTime _ExecuteTime, eTaskPriority _priority)
        {
            this.mGuid = _strGuid;
            this.mName = _strName;

            this.mIsCycle = false;
            this.mExecuteTime = _ExecuteTime;
            this.mPriority = _priority;

            this.mIsValid = true;
        }
        #endregion

        #region 公共方法

        /// <summary>
        /// Empty default; derived tasks override it to load their own settings.
        /// </summary>
        public virtual void ReadConfig()
        {
        }

        /// <summary>
        /// Empty default; derived tasks override it to store their own settings.
        /// </summary>
        public virtual void SaveConfig()
        {
        }

        /// <summary>
        /// Runs the override on the caller's thread. If onExecuteTask throws, the exception reaches
        /// the caller and the task is left as after a finished run.
        /// </summary>
        public bool ExecuteTask(out string _errContext)
        {
            // The checks and the claim share the lock, so concurrent callers cannot both pass. The
            // body then runs outside the lock, so a long run does not block other callers, who get
            // the busy message instead.
            lock (mExecuteLock)
            {
                if (!mIsValid)
                {
                    _errContext = "任务已失效";
                    return false;
                }

                if (mIsExecuting)
                {
                    _errContext = "任务正在被执行";
                    return false;
                }

                if (!IsExecuteRightAway)
                {
                    _errContext = "该任务不能在当前时间执行或已失效";
                    return false;
                }

                mIsExecuting = true;
                _errContext = null;
                // Stamped when the run is claimed, before it starts, so the next cyclic due time
                // counts from the start of this run.
                mLastExecuteTime = DateTime.Now;
            }

            try
            {
                onExecuteTask(null, null);
            }
            finally
            {
                if (!mIsCycle)
                {
                    // Going through the IsValid setter raises hEventTaskValidChange with false for
                    // a one-shot task.
                    IsValid = false;
                }

                mIsExecuting = false;
            }
            return true;
        }

        public bool AsyncExecuteTask(out string _errContext)
        {
            lock (mExecuteLock)
            {
                if (!mIsValid)
                {
                    _errContext = "任务已失效";
                    return false;
                }

                if (mIsExecuting)
                {
                    _errContext = "任务正在被执行";
                    return false;
                }

                if (!IsExecuteRightAway)
                {
                    _errContext = "该任务不能在当前时间执行或已失效";
                    return false;
                }

                _errContext = null;
                mLastExecuteTime = DateTime.Now;
                mIsExecuting = true;
            }

            // The delegate is passed as the async state so onExecuteTaskCallback can call
            // EndInvoke on it. The callback, not this method, clears mIsExecuting.
            EventHandler d = new EventHandler(onExecuteTask);
            d.BeginInvoke(null, null, new AsyncCallback(onExecuteTaskCallback), d);

            // A one-shot task is invalidated as soon as the run is launched, possibly before
            // onExecuteTask finishes. So IsValid being false does not mean the run has ended;
            // IsExecuting tells that.
            if (!mIsCycle)
            {
                IsValid = false;
            }

            return true;
        }

        public void CancelExecuteTask()
        {
            // Only forwards to the overridable hook. The base hook does nothing, so cancelling has
            // an effect only in a derived task that overrides it.
            cancelExecuteTask();
        }

        public override string ToString()
        {
            if (mIsCycle)
            {
                return String.Format("BIMSTask:GUID={0},NAME={1},ExecuteInterval={2},IsValid={3}", mGuid, mName, mExecuteInterval, mIsValid);
            }
            else
            {
                return String.Format("BIMSTask:GUID={0},NAME={1},ExecuteTime={2:yyyy/MM/dd HH:mm:ss},IsValid={3}", mGuid, mName, mExecuteTime, mIsValid);
            }
        }

        #endregion

        #region 私有方法
        private void mBackWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;

            // Loops until cancellation is requested or the task becomes invalid. A one-shot task's
            // worker therefore stops after its run invalidates it, and setting a new future
            // ExecuteTime starts it again.
            while (true)
            {
                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                if (!mIsValid)
                {
                    e.Cancel = true;
                    return;
                }

                // Listeners are notified on every 100 ms poll while the task stays due. One due
                // time can therefore produce several notifications until a run sets mIsExecuting
                // or stamps mLastExecuteTime.
                if (IsExecuteRightAway)
                {
                    if (null != hEventTaskExecuteApply)      // 当前任务到了需要执行的时间，通知执行
                    {
                        foreach (EventHandler listener in hEventTaskExecuteApply.GetInvocationList())
                        {
                            // Each listener is invoked asynchronously with this task as sender, so
                            // a slow listener does not delay the poll.
                            listener.BeginInvoke(this, null, null, null);
                        }
                    }
                }

                Thread.Sleep(100);     // 每0.1秒轮询一次
            }
        }

        /// <summary>
        /// Left empty; the DoWork loop never calls ReportProgress, so this handler is never reached
        /// from this class.
        /// </summary>
        private void mBackWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
        }

        /// <summary>
        /// Left empty; nothing restarts the worker when it completes, which happens only through
        /// the setters that call RunWorkerAsync.
        /// </summary>
        private void mBackWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        /// <summary>
        /// 具体执行操作的虚方法
        /// </summary>
        /// <param name="sender">执行体</param>
        /// <param name="_args"></param>
        protected virtual void onExecuteTask(object sender, EventArgs _args)
        {
        }

        /// <summary>
        /// The base version does nothing; derived tasks override it to stop work begun in
        /// onExecuteTask.
        /// </summary>
        protected virtual void cancelExecuteTask()
        {
        }

        protected virtual void onExecuteTaskCallback(IAsyncResult _ar)
        {
            if (null != _ar)
            {
                EventHandler d = _ar.AsyncState as EventHandler;

                // EndInvoke rethrows any exception from onExecuteTask here; no caller waits for an
                // asynchronous run, and rethrown on this pool thread it would end the process.
                try
                {
                    d.EndInvoke(_ar);
                }
                catch (Exception)
                {
                }
            }

            // Cleared even when _ar is null, so the task can always be claimed again after an
            // asynchronous run.
            this.mIsExecuting = false;
        }

        /// <summary>
        /// 通知当前任务IsExecuting=true时的进度事件
        /// </summary>
        /// <param name="_itemName"></param>
        /// <param name="_currentValue"></param>
        /// <param name="_totalValue"></param>
        protected void reportProgress(string _itemName, int _currentValue, int _totalValue)
        {
            // Raised synchronously on the calling thread, usually the one running onExecuteTask.
            // The progress values are passed through unchecked.
            if (null != hEventExecuteProgressReport)
            {
                hEventExecuteProgressReport.Invoke(this.mGuid, this.mName, _itemName, _currentValue, _totalValue);
            }
        }
        #endregion
    }
}
