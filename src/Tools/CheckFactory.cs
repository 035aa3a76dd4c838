/*
 * Builds a check object from its data. The FCheckClassName value is resolved to a type through
 * TypesContainer and instantiated with its parameterless constructor. The new instance must derive
 * from AbstractCheckObject. SetCheckObject then builds its check items before the object is
 * returned.
 */
using System;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.Mobile.App.Core.Tools
{
    /// <summary>
    /// 检测工厂类，负责创建检测对象
    /// </summary>
    public class CheckFactory
    {
        /// <summary>
        /// 根据检测服务传入的检测对象，去解析方法生成检测执行对象
        /// </summary>
        /// <param name="checkObject"></param>
        /// <returns></returns>
        public static AbstractCheckObject GetCheckObject(DynamicObject checkObject)
        {
            var checkObjectClassName = Convert.ToString(checkObject["FCheckClassName"]);
            Type type = TypesContainer.GetOrRegister(checkObjectClassName);
            var obj = Activator.CreateInstance(type);
            if (!(obj is AbstractCheckObject))
            {
                // Instantiation happens before the type test, so a non-matching type's constructor
                // still runs before this throw.
                throw new ApplicationException(ResManager.LoadKDString("检测对象的解析类不正确，不是继承自AbstractCheckObject", "0021177000003024", SubSystemType.MOB));
            }
            AbstractCheckObject abstractCheckObject = obj as AbstractCheckObject;
            abstractCheckObject.SetCheckObject(checkObject);
            return abstractCheckObject;
        }
    }
}
