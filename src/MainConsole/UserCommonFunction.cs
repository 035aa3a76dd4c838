/*
 * Holds one function entry on a user's mobile console, with its display data and whether the user
 * has it among the common functions.
 */
namespace Kingdee.BOS.Mobile.App.Core.MainConsole
{
    /// <summary>
    /// 用户常用功能
    /// </summary>
    public class UserCommonFunction
    {
        /// <summary>
        /// 常用功能记录Id，0 为未保存
        /// </summary>
        public int Id { get; set; }
        public int UserId { get; set; }
        public string FunctionId { get; set; }
        public string FunctionName { get; set; }
        public string FormId { get; set; }
        public string AppIcon { get; set; }
        public string ShowType { get; set; }
        public string PermissionItemId { get; set; }
        public bool IsSysPreSet { get; set; }
        /// <summary>
        /// 是否已加入常用
        /// </summary>
        public bool IsAdd { get; set; }
    }
}
