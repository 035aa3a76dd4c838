/*
 * Tests DingDingService and OtherOpenService message sending, each against a fresh data center.
 * DingDingTests seeds one app for cloud app 7 and maps users 1 and 2 under its corp and user 3
 * under another corp. A send reaches only users mapped for the app's corp, and a successful send
 * writes one log row whose task id the progress and result queries take. OtherOpenTests stores an
 * assembly-qualified sender type name per cloud app, and SendMessage returns the answer of that
 * app's sender and logs it. Failures come back as error codes with no log row, while missing
 * arguments throw.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.Mobile.App.Core;
using Kingdee.BOS.Mobile.Contract;
using Kingdee.BOS.Mobile.DataEnties;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class DingDingTests
    {
        private readonly Context _ctx = TestHost.NewContext();
        private readonly DingDingService _service = new DingDingService();

        public DingDingTests()
        {
            // The one app row: cloud app 7, corp 'corp', agent 880001.
            App(7, "corp", "880001", "key", "secret");
            TestHost.Sql(_ctx, "INSERT INTO T_MOB_DDUSERMAP (FCORPID, FUSERID, FOPENID) VALUES ('corp', 1, 'dd1'), ('corp', 2, 'dd2'), ('other', 3, 'dd3')");
        }

        private void App(int cloudAppId, string corpId, string agentId, string appKey, string appSecret) =>
            TestHost.Sql(_ctx, "INSERT INTO T_MOB_DDCORPINFO (FCLOUDAPPID, FCORPID, FAGENTID, FAPPKEY, FAPPSECRET) VALUES (@p0, @p1, @p2, @p3, @p4)", cloudAppId, corpId, agentId, appKey, appSecret);

        /// <summary>
        /// Sets a MessageUrl because a null one makes the send fail, as a later test shows.
        /// </summary>
        private static MobileMessage Message(int cloudAppId, params string[] users) =>
            new MobileMessage { CloudAppId = cloudAppId, Users = new List<string>(users), Title = "T", Text = "X", MessageUrl = "http://localhost/m", SourceId = "S1" };

        private long Logs() => TestHost.Scalar<long>(_ctx, "SELECT COUNT(1) FROM T_MOB_DDMessageLogs");

        [Fact]
        public void GetDingDingAppInfo_ReturnsTheAppRow()
        {
            var app = _service.GetDingDingAppInfo(_ctx, 7);

            Assert.Equal("corp", app["FCorpId"]);
            Assert.Equal("880001", app["FAgentId"]);
            Assert.Equal("secret", app["FAppSecret"]);
        }

        [Fact]
        public void GetDingDingAppInfo_NullWhenNoneThrowsForZeroOrDuplicate()
        {
            // Cloud app 8 has no row and gives null. Id 0 throws ArgumentNullException. A second
            // row for app 7 makes the lookup ambiguous and throws KDBusinessException.
            Assert.Null(_service.GetDingDingAppInfo(_ctx, 8));
            Assert.Throws<ArgumentNullException>(() => _service.GetDingDingAppInfo(_ctx, 0));
            App(7, "corp2", "880002", "key2", "secret2");
            Assert.Throws<KDBusinessException>(() => _service.GetDingDingAppInfo(_ctx, 7));
        }

        [Fact]
        public void AsyncSend_SendsToMappedUsersAndLogsTheTask()
        {
            // User 3 belongs to another corp and 9 has no map, so only dd1 and dd2 are sent. One
            // log row records source S1, agent 880001, code 0 and cloud app 7.
            var response = _service.AsyncSend(_ctx, Message(7, "1", "2", "3", "9"));

            Assert.Equal(0, response.Errcode);
            Assert.Equal("ok", response.Errmsg);
            Assert.Equal(1, Logs());
            Assert.Equal("S1|880001|0|7", TestHost.Scalar<string>(_ctx, "SELECT FSOURCEID || '|' || FAGENTID || '|' || FERRCODE || '|' || FCLOUDAPPID FROM T_MOB_DDMessageLogs"));
            Assert.EndsWith("UseridList:dd1,dd2", TestHost.Scalar<string>(_ctx, "SELECT FREMARK FROM T_MOB_DDMessageLogs"));
        }

        [Fact]
        public void GetSendProgressAndResult_FindTheLoggedTask()
        {
            _service.AsyncSend(_ctx, Message(7, "1", "2"));
            // The task id is read from the log as text and parsed, then passed with the agent id
            // to both queries.
            var taskId = long.Parse(TestHost.Scalar<string>(_ctx, "SELECT FTASKID FROM T_MOB_DDMessageLogs"));

            var progress = JObject.Parse(_service.GetSendProgress(_ctx, "880001", taskId));
            var result = JObject.Parse(_service.GetSendResult(_ctx, "880001", taskId));

            Assert.Equal(0, (long)progress["Errcode"]);
            Assert.Equal(100, (long)progress["Progress"]["ProgressInPercent"]);
            Assert.Equal(0, (long)result["Errcode"]);
            Assert.Equal(new[] { "dd1", "dd2" }, result["SendResult"]["UnreadUserIdList"].ToObject<string[]>());
            // An agent id without an app row throws instead of answering.
            Assert.Throws<KDBusinessException>(() => _service.GetSendProgress(_ctx, "999", taskId));
        }

        [Fact]
        public void AsyncSend_NoAppOrNoMappedUserAnswersWithoutSending()
        {
            Assert.Equal(-1, _service.AsyncSend(_ctx, Message(8, "1")).Errcode);
            // -1 when the app is missing; -100001 when no user maps to the app's corp. Neither
            // case writes a log row.
            Assert.Equal(-100001, _service.AsyncSend(_ctx, Message(7, "3", "9")).Errcode);
            Assert.Equal(0, Logs());
        }

        [Fact]
        public void AsyncSend_FailedSendAnswersMinusOneWithTheError()
        {
            var message = Message(7, "1");
            // A null MessageUrl makes the send fail. The error message names that field and
            // nothing is logged.
            message.MessageUrl = null;

            var response = _service.AsyncSend(_ctx, message);

            Assert.Equal(-1, response.Errcode);
            Assert.Contains("MessageUrl", response.Errmsg);
            Assert.Equal(0, Logs());
        }

        /// <summary>
        /// Each row leaves one credential unusable: empty corp id, blank agent id, null app key or
        /// empty secret.
        /// </summary>
        [Theory]
        [InlineData("", "880001", "key", "secret")]
        [InlineData("corp", " ", "key", "secret")]
        [InlineData("corp", "880001", null, "secret")]
        [InlineData("corp", "880001", "key", "")]
        public void AsyncSend_EmptyCredentialAnswersMinusOne(string corpId, string agentId, string appKey, string appSecret)
        {
            App(8, corpId, agentId, appKey, appSecret);

            var response = _service.AsyncSend(_ctx, Message(8, "1"));

            Assert.Equal(-1, response.Errcode);
            Assert.NotEmpty(response.Errmsg);
            Assert.Equal(0, Logs());
        }

        [Fact]
        public void AsyncSend_ArgumentErrorsThrow()
        {
            // A null message, cloud app 0 and an empty user list each throw ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => _service.AsyncSend(_ctx, null));
            Assert.Throws<ArgumentNullException>(() => _service.AsyncSend(_ctx, Message(0, "1")));
            Assert.Throws<ArgumentNullException>(() => _service.AsyncSend(_ctx, Message(7)));
        }
    }

    public class OtherOpenTests
    {
        /// <summary>
        /// The "FullName, AssemblyName" form stored in FASSEMBLYNAME, naming OtherPlatformMessage
        /// as the sender type.
        /// </summary>
        private static readonly string Sender = typeof(OtherPlatformMessage).FullName + ", " + typeof(OtherPlatformMessage).Assembly.GetName().Name;
        private readonly Context _ctx = TestHost.NewContext();
        private readonly OtherOpenService _service = new OtherOpenService();

        public OtherOpenTests()
        {
            App(5, Sender);
            TestHost.Sql(_ctx, "INSERT INTO T_MOB_OPENUSERMAP (FCORPID, FUSERID, FOPENID) VALUES ('corp', 1, 'oo1'), ('corp', 2, 'oo2'), ('other', 3, 'oo3')");
        }

        /// <summary>
        /// Every app row uses corp 'corp' and app id app1, so the maps in the constructor apply to
        /// it.
        /// </summary>
        private void App(int cloudAppId, string assemblyName) =>
            TestHost.Sql(_ctx, "INSERT INTO T_MOB_INTEGRATIONINFO (FCLOUDAPPID, FCORPID, FASSEMBLYNAME, FAPPID) VALUES (@p0, 'corp', @p1, 'app1')", cloudAppId, assemblyName);

        private static MobileMessage Message(int cloudAppId) =>
            new MobileMessage { CloudAppId = cloudAppId, Users = new List<string> { "1" }, Title = "T", Text = "X", AppId = "app1" };

        private long Logs() => TestHost.Scalar<long>(_ctx, "SELECT COUNT(1) FROM T_MOB_OOMessageLogs");

        [Fact]
        public void GetAppInfoAndMapOpenIds_ReadTheCorpsRows()
        {
            Assert.Equal(Sender, _service.GetAppInfo(_ctx, 5)["FAssemblyName"]);
            Assert.Null(_service.GetAppInfo(_ctx, 6));
            // Duplicate 2, user 3 of the other corp and unmapped 9 are dropped, leaving oo1 and
            // oo2 once each.
            Assert.Equal(new[] { "oo1", "oo2" }, _service.GetMapOpenIds(_ctx, "corp", new List<string> { "1", "2", "2", "3", "9" }));
            App(5, Sender);
            // A second row for app 5 makes the lookup ambiguous and throws.
            Assert.Throws<KDBusinessException>(() => _service.GetAppInfo(_ctx, 5));
        }

        [Fact]
        public void SendMessage_CallsTheAppsSenderAndLogs()
        {
            var response = _service.SendMessage(_ctx, Message(5));

            Assert.Equal(0, response.Errcode);
            Assert.Equal("Test", response.Errmsg);
            // The log row keeps title, app id, error code and the sender's message.
            Assert.Equal("T|app1|0|Test", TestHost.Scalar<string>(_ctx, "SELECT FTITLE || '|' || FAPPID || '|' || FERRCODE || '|' || FERRMSG FROM T_MOB_OOMessageLogs"));
        }

        [Fact]
        public void SendMessage_NoAppOrEmptyAssemblyAnswersMinusOne()
        {
            // App 6 has a blank assembly name, and app 7 has no row at all. Both answer -1 without
            // logging.
            App(6, " ");

            Assert.Equal(-1, _service.SendMessage(_ctx, Message(7)).Errcode);
            Assert.Equal(-1, _service.SendMessage(_ctx, Message(6)).Errcode);
            Assert.Equal(0, Logs());
        }

        [Fact]
        public void SendMessage_UnknownAssemblyAnswersMinusOneAndLogsNothing()
        {
            // A type name that cannot be resolved answers -1 with a message and writes no log.
            App(6, "No.Such.Sender, No.Such.Assembly");

            var response = _service.SendMessage(_ctx, Message(6));

            Assert.Equal(-1, response.Errcode);
            Assert.NotEmpty(response.Errmsg);
            Assert.Equal(0, Logs());
        }

        [Fact]
        public void SendMessage_EachAppUsesItsOwnSender()
        {
            // Sending to app 5, then 6, then 5 again shows that each send uses its own app's
            // sender type rather than the one used before.
            App(6, typeof(TitleSender).FullName + ", " + typeof(TitleSender).Assembly.GetName().Name);

            Assert.Equal("Test", _service.SendMessage(_ctx, Message(5)).Errmsg);
            Assert.Equal("Sent T", _service.SendMessage(_ctx, Message(6)).Errmsg);
            Assert.Equal("Test", _service.SendMessage(_ctx, Message(5)).Errmsg);
        }

        /// <summary>A second app's sender, told apart by its answer.</summary>
        public class TitleSender : IOtherPlatformMessage
        {
            public MobileResponse Send(Context ctx, MobileMessage message) => new MobileResponse { Errmsg = "Sent " + message.Title };
        }

        [Fact]
        public void OtherPlatformMessageSend_AlwaysReportsSuccess()
        {
            var response = new OtherPlatformMessage().Send(_ctx, Message(5));

            Assert.Equal(0, response.Errcode);
            Assert.Equal("Test", response.Errmsg);
        }
    }
}
