/*
 * Workflow check object that loads the BOS_XunTongConfig system parameters and stores them as the
 * XunTongConfig running variable. It then runs the base check, so the check items can read that
 * setting.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Mobile.App.Core.Tools.CheckObjects
{
    /// <summary>
    /// 工作流检测
    /// </summary>
    public class CheckWorkflowConfig : AbstractCheckObject
    {
        protected override DynamicObject DoCheck(Context context)
        {
            // 加载配置
            var xunTongConfig = ServiceHelper.GetService<ISystemParameterService>().Load(context, 0, 0, "BOS_XunTongConfig", 0, true);

            // Must be stored before base.DoCheck runs, because items such as the server URL check
            // read it during that call.
            _runningVariables["XunTongConfig"] = xunTongConfig;
            return base.DoCheck(context);
        }            
    }
}
