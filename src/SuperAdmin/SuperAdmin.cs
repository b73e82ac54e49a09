using System.Collections.Generic;

namespace SuperAdmin
{
    /// <summary>
    /// Every member is a stub that does nothing, so callers gain no behaviour from this role.
    /// </summary>
    public class SuperAdmin: ISuperAdmin
    {
        public void Login()
        {
            //不处理
        }

        /// <summary>
        /// 显示统计报表
        /// </summary>
        public System.Collections.Generic.List<object> DisplayReport()
        {
            //不处理
            return null;
        }

        /// <summary>
        /// 打印统计报表
        /// </summary>
        public void PrintReport()
        {
            //不处理
        }

        /// <summary>
        /// 导出统计报表
        /// </summary>
        /// <param name="page">查询页码</param>
        public void ExportReport(int page)
        {
            //不处理
        }
    }
}
