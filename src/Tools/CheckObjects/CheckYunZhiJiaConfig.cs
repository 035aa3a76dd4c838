/*
 * Yunzhijia check object that loads the BOS_XunTongConfig system parameters into the XunTongConfig
 * running variable. It then hands over to the base check, which runs the check items.
 */
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Mobile.App.Core.Tools.CheckObjects
{
    /// <summary>
    /// 云之家检测
    /// </summary>
    public class CheckYunZhiJiaConfig : AbstractCheckObject
    {
        protected override DynamicObject DoCheck(Context context)
        {
            // 加载配置
            var xunTongConfig = ServiceHelper.GetService<ISystemParameterService>().Load(context, 0, 0, "BOS_XunTongConfig", 0, true);


            // Set before the base call, so every item run there can read the config through
            // Parent.GetRunningVariable.
            _runningVariables["XunTongConfig"] = xunTongConfig;
            return base.DoCheck(context);
        }
    }
}
