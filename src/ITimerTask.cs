using System;

namespace BIMS_ISoftControler
{
    /// <summary>
    /// 任务优先级
    /// </summary>
    public enum eTaskPriority
    {
        /// <summary>
        /// Ordered by ascending value; Lowest is 0 and Highest is 4.
        /// </summary>
        Lowest = 0,
        Lower,
        Normal,
        Higher,
        Highest
    }

    /// <summary>
    /// 当前任务是否开启定时监控的事件
    /// </summary>
    /// <param name="_strTaskGuid"></param>
    /// <param name="_strTaskName"></param>
    /// <param name="_bAuto"></param>
    public delegate void BIMSTaskAutoWatchedChange(string _strTaskGuid, string _strTaskName, bool _bAuto);
    /// <summary>
    /// 当前任务是否有效的事件
    /// </summary>
    /// <param name="_strTaskGuid"></param>
    /// <param name="_strTaskName"></param>
    /// <param name="_bValid"></param>
    public delegate void BIMSTaskValidChange(string _strTaskGuid, string _strTaskName, bool _bValid);

    /// <summary>
    /// 当前任务的处理进度变化事件
    /// </summary>
    /// <param name="_strTaskGuid"></param>
    /// <param name="_strTaskName"></param>
    /// <param name="_itemName"></param>
    /// <param name="_currentValue"></param>
    /// <param name="_totalValue"></param>
    public delegate void BIMSTaskExecuteProgressReport(string _strTaskGuid, string _strTaskName, string _itemName, int _currentValue, int _totalValue);
    

    /// <summary>
    /// 定义各个模块间通信机制的任务调度接口
    /// </summary>
    public interface ITimerTask
    {
        string strGuid { get; }
        string strName { get; }
        bool IsCycle { get; }
        eTaskPriority Priority { get; }

        /// <summary>
        /// Implementations may refuse setting true; validity is expected to follow from the
        /// schedule settings.
        /// </summary>
        bool IsValid { get; set; }
        
        /// <summary>
        /// 任务的执行是否是按照内部的Worker线程进行执行？
        /// </summary>
        bool IsOwnWatchedThread { get; set; }
        
        /// <summary>
        /// Only meaningful for cyclic tasks; setting it on a one-shot task may be rejected.
        /// </summary>
        TimeSpan ExecuteInterval { get; set; }
        
        /// <summary>
        /// 配置第一次执行的时刻，该参数仅当IsCycle=false时有效
        /// </summary>
        DateTime ExecuteTime { get; set; }

        /// <summary>
        /// 任务执行时的参数，只要未知类型object
        /// </summary>
        object ExecuteParam
        {
            get;
            set;
        }
        
        /// <summary>
        /// 派生类判断该任务是否可以立即执行？多线程环境下可能需要阻塞
        /// </summary>
        bool IsExecuteRightAway { get; }
        /// <summary>
        /// True from the moment a run is accepted until it completes.
        /// </summary>
        bool IsExecuting { get; }

        /// <summary>
        /// MaxValue serves as the "not yet run" marker.
        /// </summary>
        DateTime LastExecuteTime { get; }
        /// <summary>
        /// MaxValue when the task is invalid or has no pending run.
        /// </summary>
        DateTime NextExecuteTime { get; }
        
        #region Event
        /// <summary>
        /// 当前任务是否开启定时监控的事件
        /// </summary>
        event BIMSTaskAutoWatchedChange hEventAutoWatchedChange;
        /// <summary>
        /// 当前任务是否有效的事件
        /// </summary>
        event BIMSTaskValidChange hEventTaskValidChange;
        /// <summary>
        /// 任务自动调度时需要执行的事件
        /// </summary>
        event EventHandler hEventTaskExecuteApply;

        /// <summary>
        /// 任务执行过程中的进度事件
        /// </summary>
        event BIMSTaskExecuteProgressReport hEventExecuteProgressReport;
        #endregion

        /// <summary>
        /// 读取配置信息
        /// </summary>
        void ReadConfig();

        /// <summary>
        /// 保存配置信息
        /// </summary>
        void SaveConfig();


        /// <summary>
        /// 执行任务
        /// </summary>
        /// <param name="_err">失败时的原因</param>
        /// <returns>二元逻辑值，true成功，false失败</returns>
        bool ExecuteTask(out string _err);

        /// <summary>
        /// 异步执行任务
        /// </summary>
        /// <param name="_errContext">任务无法异步执行时的错误信息</param>
        /// <returns>true当前任务可以异步执行，false表示无法执行，请参考_errContext的输出</returns>
        bool AsyncExecuteTask(out string _errContext);

        /// <summary>
        /// 取消执行任务，例如，当异步执行ExecuteTask()时可以调用CancelExecuteTask()方法终止执行
        /// </summary>
        void CancelExecuteTask();
    }
}
