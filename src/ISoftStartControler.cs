using System;
using System.Collections.Generic;

namespace BIMS_ISoftControler
{
    #region ISoftStartControler 接口

    // 模块启动控制接口
    /// <summary>
    /// 软件启动控制接口定义
    /// </summary>
    public interface ISoftStartControler
    {
        /// <summary>
        /// 标记该软件是否正在执行中？
        /// </summary>
        bool IsBusy
        {
            // True while a startup sequence started by AsyncStart is still running.
            get;
        }

        /// <summary>
        /// 记载错误信息列表
        /// </summary>
        List<ErrorItem> ErrorItemList
        {
            // Errors gathered during startup; a Failed progress item's error text is meant to end
            // up here.
            get;
        }

        /// <summary>
        /// 关联软件启动进度事件
        /// </summary>
        event ProgressReport hEventProgressReport;
        /// <summary>
        /// 关联软件启动完成事件
        /// </summary>
        event EventHandler hEventProgressComplete;
        /// <summary>
        /// 关联软件启动取消事件
        /// </summary>
        event EventHandler hEventProgressCancel;

        /// <summary>
        /// 异步执行软件启动过程
        /// </summary>
        void AsyncStart();
        /// <summary>
        /// 取消软件启动过程
        /// </summary>
        void Cancel();
    } 
    #endregion
}
