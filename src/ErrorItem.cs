/*
 * Holds one error record (name, function, error text and a numeric grade) and renders it as a
 * single bracketed line. The static grade lookup is used by ToString and can also be called on its
 * own.
 */
using System;

namespace BIMS_ISoftControler
{
    public class ErrorItem
    {
        /// <summary>
        /// 等级到字符串的转换静态方法
        /// </summary>
        /// <param name="_uiGrade"></param>
        /// <returns></returns>
        public static string GradeToString(ushort _uiGrade)
        {
            String sRetValue = null;

            // Grades 0 to 3 each have their own label. Every value above 3, up to ushort's 65535,
            // falls to the default label, so the result is never null.
            switch(_uiGrade)
            {
                case 0:
                    sRetValue = "可忽略";
                    break;
                case 1:
                    sRetValue = "比较重要";
                    break;
                case 2:
                    sRetValue = "非常重要";
                    break;
                case 3:
                    sRetValue = "相当重要";
                    break;
                default:
                    sRetValue = "致命";
                    break;
            }

            return sRetValue;
        }

        #region 属性 名字 _Name
        private String _strName;
        /// <summary>
        /// 错误项目的名字
        /// </summary>
        public String _Name
        {
            get { return _strName; }
            private set { _strName = value; }
        }
        #endregion

        #region 属性 功能 _Function
        private String _strFunction;
        /// <summary>
        /// 错误项目的功能
        /// </summary>
        public String _Function
        {
            get { return _strFunction; }
            private set { _strFunction = value; }
        }
        #endregion

        #region 属性 错误信息 _Error
        private String _strError;
        /// <summary>
        /// 错误信息
        /// </summary>
        public String _Error
        {
            get { return _strError; }
            private set { _strError = value; }
        }
        #endregion

        #region 属性 错误等级 _Grade
        private ushort _uiGrade;
        /// <summary>
        /// 错误等级
        /// </summary>
        public ushort _Grade
        {
            get { return _uiGrade; }
            private set { _uiGrade = value; }
        }
        #endregion

        #region Function
        /// <summary>
        /// 以 [名字]---[功能]---[错误信息]---[等级] 的形式输出错误项目
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Example: name A, function B, error C and grade 1 give [A]---[B]---[C]---[label for
            // 1]. A null field prints as nothing between its brackets.
            return String.Format("[{0}]---[{1}]---[{2}]---[{3}]", this._Name, this._Function, this._Error, GradeToString(this._Grade));
        }
        #endregion

        #region 构造函数

        /// <summary>
        /// All four values are set once here. The setters are private, so no code outside the class
        /// can change them afterward.
        /// </summary>
        public ErrorItem(string _strName, string _strFunc, string _strError, ushort _uiGrade)
        {
            this._Name = _strName;
            this._Function = _strFunc;
            this._Error = _strError;
            this._Grade = _uiGrade;
        }

        #endregion

    }
}
