using System;

namespace BIMS_GlobalSTR
{
    /// <summary>
    /// BIMS软件的应用程序异常
    /// </summary>
    public class GSTR_AppException : Exception
    {
        /// <summary>
        /// 以异常信息构造
        /// </summary>
        /// <param name="_strMessage">异常信息</param>
        public GSTR_AppException(string _strMessage)
            : base(_strMessage)
        {
        }
    }
}
