/*
 * Tests PushNotificationService registration and sending against an in-process PushServer. Each
 * test has two contexts: a local one for the enterprise settings, and a remote one on the first
 * listed data center. The remote one holds the push server's Client table and the registration
 * row. Register saves a MOB_PushRegister object through RegisterEnterPrice and returns it with
 * FSecret filled in. Config writes the push settings Send reads, so tests register first and then
 * configure with the issued or a chosen secret.
 */
using System;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Mobile.App.Core;
using Kingdee.BOS.Mobile.Push;
using Kingdee.BOS.Orm.DataEntity;
using Newtonsoft.Json.Linq;
using PushPlatform;
using Xunit;

namespace Tests
{
    public class PushTests : IDisposable
    {
        private readonly Context _ctx = TestHost.NewContext();
        /// <summary>The registration's proxies log in to the first data center the host lists: the push server's clients are there.</summary>
        private readonly Context _remote = new Context { DBId = DataCenter.All[0].Id };
        private readonly PushServer _push;
        private readonly PushNotificationService _service = new PushNotificationService();
        private readonly string _eid;

        public PushTests()
        {
            // The server works on the remote data center, where Client rows are checked.
            _push = new PushServer(_remote);
            // Built from the local DBId, so each test's enterprise id is distinct.
            _eid = "E-" + _ctx.DBId;
        }

        public void Dispose() => _push.Dispose();

        private DynamicObject Register(string name, string secret = null, string url = null)
        {
            var data = ServiceHelper.GetService<IMetaDataService>().Load(_ctx, "MOB_PushRegister").BusinessInfo.NewObject();
            data["FPushUrl"] = url ?? _push.Url;
            data["FEID"] = _eid;
            data["FEName"] = name;
            data["FContacts"] = "Alice";
            data["FMobileNumber"] = "13800000000";
            data["FEmail"] = "alice@acme.test";
            // Null on first registration; a later registration passes the issued secret to be
            // allowed to rename.
            data["FSecret"] = secret;
            _service.RegisterEnterPrice(_ctx, data);
            return data;
        }

        private void Config(bool pushOn, string secret)
        {
            TestHost.Sql(_ctx, "INSERT INTO T_BAS_XUNTONGCONFIG (FID, FPUSHURL, FPUSHNOTIFICATION, FEID, FSECRET) VALUES (1, @p0, @p1, @p2, @p3)", _push.Url, pushOn ? "1" : "0", _eid, secret);
        }

        private void Send()
        {
            // The second title holds a quote, a backslash and a newline to test JSON escaping, and
            // the message has no payload.
            _service.Send(_ctx, new[]
            {
                new PushMessage { Title = "T1", Payload = "P1", UserNames = new[] { "alice", "bob" } },
                new PushMessage { Title = "Say \"hi\"\\\n", UserNames = new[] { "carol" } }
            });
        }

        /// <summary>
        /// The trailing count proves there is a single Client row. When no row exists the failure
        /// test expects null.
        /// </summary>
        private string Client() => TestHost.Scalar<string>(_remote, "SELECT Name || '|' || ClientSecret || '|' || COUNT(1) FROM Client WHERE ClientIdentifier = @p0", _eid);

        [Fact]
        public void RegisterEnterPrice_NewEnterpriseGetsClientRowAndSecret()
        {
            var secret = (string)Register("Acme")["FSecret"];

            // The issued secret is ten uppercase hex byte pairs joined by hyphens.
            Assert.Matches("^([0-9A-F]{2}-){9}[0-9A-F]{2}$", secret);
            Assert.Equal("Acme|" + secret + "|1", Client());
            Assert.Equal("A|Acme|" + secret, TestHost.Scalar<string>(_remote, "SELECT FBILLSTATUS || '|' || FNAME || '|' || FSECRET FROM T_MOB_MSG_REGISTER WHERE FID = @p0", _eid));
        }

        [Fact]
        public void RegisterEnterPrice_PushUrlWithoutTrailingSlash()
        {
            // The push URL works with or without a trailing slash.
            var secret = (string)Register("Acme", url: _push.Url.TrimEnd('/'))["FSecret"];

            Assert.Equal("Acme|" + secret + "|1", Client());
        }

        [Fact]
        public void Send_DeliversEachMessageToUsersOfTheEnterprise()
        {
            // Seeds a Client row directly with secret S1, without a registration.
            TestHost.Sql(_remote, "INSERT INTO Client (ClientIdentifier, ClientSecret, Name) VALUES (@p0, 'S1', 'Acme')", _eid);
            Config(true, "S1");

            Send();

            Assert.Equal(2, _push.Messages.Count);
            Assert.Contains("\"title\":\"T1\"", _push.Messages.First());
            // Receivers are each user name followed by @ and the enterprise id, joined by commas.
            Assert.Contains($"\"receiver\":\"alice@{_eid},bob@{_eid}\"", _push.Messages.First());
            var second = JObject.Parse(_push.Messages.Last());
            Assert.Equal("Say \"hi\"\\\n", (string)second["title"]);
            Assert.Equal("carol@" + _eid, (string)second["receiver"]);
        }

        [Fact]
        public void RegisterThenSend_DeliversWithTheReturnedSecret()
        {
            Config(true, (string)Register("Acme")["FSecret"]);

            Send();

            Assert.Contains("\"payload\":\"P1\"", _push.Messages.First());
        }

        /// <summary>
        /// Push on with a wrong secret, or push off with the right one, both deliver nothing.
        /// </summary>
        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void Send_DeliversNothingWithAWrongSecretOrPushOff(bool pushOn, bool rightSecret)
        {
            var secret = (string)Register("Acme")["FSecret"];
            Config(pushOn, rightSecret ? secret : "wrong");

            Send();

            Assert.Empty(_push.Messages);
        }

        [Fact]
        public void RegisterEnterPrice_AgainRenamesOnlyWithTheIssuedSecret()
        {
            var secret = (string)Register("Acme")["FSecret"];

            // A wrong secret leaves the name and secret as they were.
            Register("Other", "wrong");
            Assert.Equal("Acme|" + secret + "|1", Client());

            // The issued secret renames the enterprise and comes back unchanged, still with one
            // Client row.
            var again = Register("Acme Group", secret);
            Assert.Equal(secret, again["FSecret"]);
            Assert.Equal("Acme Group|" + secret + "|1", Client());
        }

        [Fact]
        public void RegisterEnterPrice_FailureSurfacesAsBusinessException()
        {
            // A null enterprise name throws KDBusinessException and creates no Client row.
            Assert.Throws<KDBusinessException>(() => Register(null));
            Assert.Null(Client());
        }
    }
}
