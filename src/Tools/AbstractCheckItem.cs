/*
 * Base for one configuration check: Check stores the context, runs the subclass's DoCheck, and
 * writes _result, which starts true, into ItemObject's FResult, so ItemObject must be set first.
 */
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Mobile.App.Core.Tools
{
    /// <summary>
    /// 用于校验自定义检查项
    /// </summary>
    public abstract class AbstractCheckItem
    {
        protected Context _context;
        internal AbstractCheckObject Parent { get; set; }
        internal DynamicObject ItemObject { get; set; }

        protected bool _result = true;

        public void Check(Context context)
        {
            _context = context;
            this.DoCheck();
            ItemObject["FResult"] = _result;
        }

        protected virtual void DoCheck()
        { }
    }

}
