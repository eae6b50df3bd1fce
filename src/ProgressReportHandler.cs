namespace BIMS_ISoftControler
{
    /// <summary>
    /// 监控系统进度时的回调函数定义
    /// </summary>
    /// <param name="_totalItems">总的项目个数，调用者应当已知，除非总的项目个数不知道！</param>
    /// <param name="_itemIndex">当前项目的索引: 1..._totalItems 范围，该索引一般是递增的，1表示第一个项目，_totalItemis表示最后一个项目，但不一定绝对是这样的递增序列，调用者负责确定递增率</param>
    /// <param name="_itemName">当前项目的名字</param>
    /// <param name="_itemStatus">项目当前的处理状态</param>
    /// <param name="_errorContext">当_itemStatus==eProgressItemStatus.Failed时，表示当前项目处理错误的声明，将会记录到总的错误列表中</param>
    public delegate void ProgressReport(int _totalItems, int _itemIndex, string _itemName, eProgressItemStatus _itemStatus, string _errorContext);
    
    /// <summary>
    /// 启动远程网络管理平台时可能需要的进度报告或者某个计算过程的报告等等
    /// </summary>
    public enum eProgressItemStatus
    {
        /// <summary>
        /// Values are reported in order: Start first, then one of Cancel, OK or Failed for the same
        /// item; only Failed carries an error context.
        /// </summary>
        Start = 0,      // 启动报告
        Cancel,         // 取消报告
        OK,             // 成功
        Failed          // 失败
    }
}
