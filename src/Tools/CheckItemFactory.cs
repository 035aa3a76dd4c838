/*
 * Builds a check item from one FCheckItems row. FClassName is resolved through TypesContainer, and
 * the type is created with its parameterless constructor; it must derive from AbstractCheckItem.
 * The row is stored as ItemObject, and AbstractCheckObject.InitItems sets Parent afterwards.
 */
using System;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Mobile.App.Core.Tools
{
    /// <summary>
    /// 检测项工厂类
    /// </summary>
    public class CheckItemFactory
    {
        /// <summary>
        ///  根据检测项数据包对象，获取检测项对象
        /// </summary>
        /// <param name="checkItem">检测项数据包对象</param>
        /// <returns></returns>
        public static AbstractCheckItem GetCheckObject(DynamicObject checkItem)
        {
            var checkItemClassName = Convert.ToString(checkItem["FClassName"]);
            Type type = TypesContainer.GetOrRegister(checkItemClassName);
            var obj = Activator.CreateInstance(type);
            if (!(obj is AbstractCheckItem))
            {
                throw new ApplicationException(ResManager.LoadKDString("检测项的解析类不正确，不是继承自AbstractCheckItem", "0021177000003025", SubSystemType.MOB));
            }
            AbstractCheckItem abstractCheckItem = obj as AbstractCheckItem;
            // Items read their settings through ItemObject. K3CloudUserMobile and the workflow
            // checks also use ItemObject.Parent as the row that holds the item.
            abstractCheckItem.ItemObject = checkItem;
            return abstractCheckItem;
        }
    }
}
