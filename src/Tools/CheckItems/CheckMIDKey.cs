/*
 * Fails the check when no MID can be read, or when the App_Data folder under the web application's
 * physical path holds no file named after the MID with a .key extension.
 */
using Kingdee.BOS.Orm.DataEntity;
using System.IO;
using System.Web;

namespace Kingdee.BOS.Mobile.App.Core.Tools.CheckItems
{
    public class CheckMIDKey: AbstractCheckItem
    {
        protected override void DoCheck()
        {
            base.DoCheck();
            var mid= CheckMID.GetMId(this);
            if (!string.IsNullOrWhiteSpace(mid))
            {
                // Needs a current HTTP request, because the application's physical folder is taken
                // from it.
                string folder= HttpContext.Current.Request.PhysicalApplicationPath + "App_Data";
                string keyFile= Path.Combine(folder, $"{mid}.key");
                if(!File.Exists(keyFile))
                {
                    // Only failures are written here; when the key file exists, _result keeps
                    // whatever base.DoCheck left.
                    _result = false;
                    return;
                }
            }
            else
            {
                _result = false;
            }
        }
    }
}
