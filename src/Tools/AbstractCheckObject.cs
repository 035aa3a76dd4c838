/*
 * Base class for a check object. It holds the data object being checked and builds one item per
 * non-null row of its FCheckItems collection. SetCheckObject must run first: it creates the items,
 * each with Parent set to this object so the items can read running variables. Check clears the
 * variable dictionary for a new run and then calls DoCheck. By default DoCheck runs every item in
 * list order and returns the checked data object.
 */
using Kingdee.BOS.Orm.DataEntity;
using System.Collections.Generic;

namespace Kingdee.BOS.Mobile.App.Core.Tools
{
    /// <summary>
    /// 抽象检测对象
    /// </summary>
    public class AbstractCheckObject
    {
        /// <summary>
        /// 检测数据
        /// </summary>
        protected DynamicObject _checkObject;
        /// <summary>
        /// 设置检测数据包对象
        /// </summary>
        /// <param name="checkObject"></param>
        internal void SetCheckObject(DynamicObject checkObject)
        {
            // Setting new data rebuilds the item list and discards items from any earlier object.
            this._checkObject = checkObject;
            this.InitItems();
        }

        /// <summary>
        /// 检测项
        /// </summary>
        public List<AbstractCheckItem> CheckItems { get; private set; }

        /// <summary>
        /// 初始化检测项
        /// </summary>
        protected virtual void InitItems()
        {
            this.CheckItems = new List<AbstractCheckItem>();
            // The list is created before the null check, so after this throw CheckItems is an
            // empty list.
            if (this._checkObject == null)
            {
                throw new System.ArgumentNullException("CheckObject");
            }
            // The entry must be a DynamicObjectCollection; a missing or non-collection entry
            // leaves this null and the foreach throws.
            var collection = this._checkObject["FCheckItems"] as DynamicObjectCollection;

            AbstractCheckItem item;
            foreach (DynamicObject obj in collection)
            {
                if (obj != null)
                {
                    // The item type comes from the row's FClassName (see CheckItemFactory). Parent
                    // is set here because the factory does not set it.
                    item = CheckItemFactory.GetCheckObject(obj);
                    item.Parent = this;
                    this.CheckItems.Add(item);
                }
            }
        }

        /// <summary>
        /// 运行中的变量容器，存在多个对象，因为检测项是递归的，有的检测项需要这些变量
        /// </summary>
        protected Dictionary<string, DynamicObject> _runningVariables;

        /// <summary>
        /// 递归遍历检测
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public DynamicObject Check(Context context)
        {
            // A fresh dictionary for each run, so variables never carry over between runs;
            // subclasses fill it.
            this._runningVariables = new Dictionary<string, DynamicObject>();
            return this.DoCheck(context);
        }

        /// <summary>
        /// 字节子类各有各自的逻辑去实现
        /// </summary>
        /// <returns></returns>
        protected virtual DynamicObject DoCheck(Context context)
        {
            this.CheckItems.ForEach(t =>
            {
                t.Check(context);
            });
            // Returns the same object that was passed to SetCheckObject.
            return this._checkObject;
        }

        /// <summary>
        /// 获取运行中的变量
        /// </summary>
        /// <remarks>检测实现类使用</remarks>
        /// <param name="key">变量key，变量由抽象的实现方法动态赋值，而Get方法是资源类调用的，于是传入key获取值</param>
        /// <returns></returns>
        internal DynamicObject GetRunningVariable(string key)
        {
            DynamicObject retObject;
            // Returns null for an unknown key. Before the first Check the dictionary is null, and
            // this call throws.
            if (this._runningVariables.TryGetValue(key, out retObject))
            {
                return retObject;
            }
            return null;
        }
    }
}
