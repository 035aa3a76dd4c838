/*
 * Answers a configuration check by building a ConfigCheckServer for the context and returning what
 * its Check produces for the data object.
 */
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Mobile.Contract;
using Kingdee.BOS.Mobile.App.Core.Push;

namespace Kingdee.BOS.Mobile.App.Core
{
    public class ToolsService : IToolsService
    {
        /// <summary>
        /// 检查配置
        /// </summary>
        /// <param name="dataObject"></param>
        /// <returns></returns>
        public DynamicObject ConfigCheck(Context ctx, DynamicObject dataObject)
        {
            ConfigCheckServer configCheckServer = new ConfigCheckServer(ctx);
            return configCheckServer.Check(dataObject);
        }

    }
}
