/*
 * Runs a configuration check on the server: Check hands the incoming object to CheckFactory, which
 * picks a check object, and that object runs with this server's context.
 */
using Kingdee.BOS.AppServer;
using Kingdee.BOS.Core;
using Kingdee.BOS.Mobile.App.Core.Tools;
using Kingdee.BOS.Orm.DataEntity;


namespace Kingdee.BOS.Mobile.App.Core.Push
{
    class ConfigCheckServer : AppServerObject
    {
        public ConfigCheckServer(Context ctx):base(ctx)
        {
        }
        internal DynamicObject Check(DynamicObject checkObject)
        {
            var abstractCheckObject = CheckFactory.GetCheckObject(checkObject);
            return abstractCheckObject.Check(this.Context);
        }        
    }
}
