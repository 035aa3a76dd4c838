// Stand-in for the host platform's service-facade client proxies: a "remote" server of the same platform, acted on in this process.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Authentication;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Authentication
{
    public enum AuthenticationType { OP }

    public enum LoginType { CTX }

    public enum LoginResultType { Failure, Success }

    public class LoginInfo
    {
        public string AcctID { get; set; }
        public AuthenticationType AuthenticateType { get; set; }
        public string Password { get; set; }
        public string Username { get; set; }
        public int Lcid { get; set; }
        public LoginType LoginType { get; set; }
    }

    public class LoginResult
    {
        public LoginResultType LoginResultType { get; set; }
        public Context Context { get; set; }
        public string Message { get; set; }
        public string ErrorStackTrace { get; set; }
    }
}

namespace Kingdee.BOS.ServiceFacade.KDServiceClient
{
    /// <summary>A proxy of the remote server at HostURL; the context its data-center login returned is kept as that URL's session.</summary>
    public abstract class ServiceProxy
    {
        private static readonly ConcurrentDictionary<string, Context> Sessions = new ConcurrentDictionary<string, Context>();

        public string HostURL { get; set; }

        /// <summary>The server is reached only at a well-formed address: a malformed HostURL throws.</summary>
        private string Address => new System.Uri(HostURL).AbsoluteUri;

        protected Context Session
        {
            get { return Sessions.TryGetValue(Address, out var ctx) ? ctx : throw new KDBusinessException("Session", "Not logged in to " + HostURL); }
            set { Sessions[Address] = value; }
        }
    }

    public class DataCenterServiceProxy : ServiceProxy
    {
        public Context GetDataCenterContextByID(string id)
        {
            return Session = new Context { DBId = DataCenter.Get(id).Id };
        }
    }
}

namespace Kingdee.BOS.ServiceFacade.KDServiceClient.Account
{
    public class AccountClientProxy : ServiceProxy
    {
        public List<DataCenter> GetDataCenterList() => DataCenter.All.ToList();
    }
}

namespace Kingdee.BOS.ServiceFacade.KDServiceClient.Metadata
{
    public class MetadataServiceV9Proxy : ServiceProxy
    {
        public FormMetadata Load(string formId, bool loadReference) => FormMetadata.Load(formId);
    }
}

namespace Kingdee.BOS.ServiceFacade.KDServiceClient.BusinessData
{
    public class NewBusinessDataServiceProxy : ServiceProxy
    {
        /// <summary>Runs the form's Save operation (with its plug-ins) and answers the saved object.</summary>
        public DynamicObject Save(string formId, DynamicObject dataObject)
        {
            FormStore.Save(Session, new[] { dataObject });
            return dataObject;
        }

        public DynamicObject[] Load(object[] ids, DynamicObjectType type) => FormStore.Load(Session, ids, type);
    }
}

namespace Kingdee.BOS.ServiceFacade.KDServiceClient.User
{
    public class UserServiceProxy : ServiceProxy
    {
        public LoginResult ValidateUser(string url, LoginInfo loginInfo)
        {
            // Only the data-center id is checked here. The url, user name and password are
            // ignored, so any credentials log in to a known data center, unlike the platform,
            // which rejects a wrong password.
            if (DataCenter.All.All(d => d.Id != loginInfo.AcctID))
            {
                return new LoginResult { LoginResultType = LoginResultType.Failure, Message = "Unknown data center: " + loginInfo.AcctID };
            }
            return new LoginResult { LoginResultType = LoginResultType.Success, Context = Session = new Context { DBId = loginInfo.AcctID } };
        }
    }
}
