/*
 * Creates or updates a row in table Client when an entity is saved. The entity's Id becomes
 * ClientIdentifier and its Name becomes the client name. A new client gets a random secret, which
 * is written back into the entity's FSecret so it is saved with the entity.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Kingdee.BOS.Mobile.App.Core.Push
{
    /// <summary>
    /// 企业注册保存插件
    /// </summary>
    public class RegisterSavePlugIn : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// 开始操作事务
        /// </summary>
        /// <param name="e"></param>
        public override void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
            // Called when the save operation's transaction begins, with the entities being saved.
            RegisterOAuthClient(e.DataEntitys);
        }

        /// <summary>
        /// 注册OAuth客户端
        /// </summary>
        private void RegisterOAuthClient(DynamicObject[] dynamicObjects)
        {
            // Nothing is done for an empty batch; otherwise only the first entity is handled.
            if (dynamicObjects == null || dynamicObjects.Length == 0)
            {
                return;
            }
            // Id and Name are read with ToString, so either one being null throws; a null FSecret
            // becomes "".
            var clientId = dynamicObjects[0]["Id"].ToString();
            var clientSecret = "";
            if (dynamicObjects[0]["FSecret"] != null)
            {
                clientSecret = dynamicObjects[0]["FSecret"].ToString();
            }
            var name = dynamicObjects[0]["Name"].ToString();
            // ExecuteScalar falls back to 0 when no row matches, so a result of 0 means the client
            // does not exist yet.
            var result = DBUtils.ExecuteScalar<int>(Context, "select ClientId from Client where ClientIdentifier = @ClientIdentifier", 0,
                new SqlParam("@ClientIdentifier", KDDbType.String, clientId));
            if (result > 0)
            {
                // The name changes only when the stored secret equals the entity's FSecret. With a
                // different secret no row matches and nothing changes.
                var sql = "Update Client Set Name = @Name Where ClientId = @ClientId and ClientSecret = @ClientSecret";
                var paramList = new List<SqlParam>();
                paramList.Add(new SqlParam("@Name", KDDbType.String, name));
                paramList.Add(new SqlParam("@ClientId", KDDbType.Int32, result));
                paramList.Add(new SqlParam("@ClientSecret", KDDbType.String, clientSecret));
                DBUtils.Execute(Context, sql, paramList);
            }
            else
            {
                // A new client gets a fresh secret, an empty callback and ClientType 0.
                clientSecret = GetSecretString();
                var sql = "Insert into Client(ClientIdentifier,ClientSecret,Callback,Name,ClientType) Values (@ClientIdentifier,@ClientSecret,@Callback,@Name,@ClientType)";
                var paramList = new List<SqlParam>();
                paramList.Add(new SqlParam("@ClientIdentifier", KDDbType.String, clientId));
                paramList.Add(new SqlParam("@ClientSecret", KDDbType.String, clientSecret));
                paramList.Add(new SqlParam("@Callback", KDDbType.String, ""));
                paramList.Add(new SqlParam("@Name", KDDbType.String, name));
                paramList.Add(new SqlParam("@ClientType", KDDbType.Int32, 0));
                DBUtils.Execute(Context, sql, paramList);
                // Writes the secret back so the saved entity holds the same value as the Client
                // row.
                dynamicObjects[0]["FSecret"] = clientSecret;
            }
        }

        /// <summary>
        /// 获取秘钥的字符
        /// </summary>
        /// <returns></returns>
        private string GetSecretString()
        {
            // Ten bytes come from the cryptographic generator, and BitConverter renders them as
            // hyphen-separated hex pairs. For example, bytes 0x0A, 0xFF, … give "0A-FF-…", 29
            // characters in all.
            RNGCryptoServiceProvider random = new RNGCryptoServiceProvider();
            byte[] byteArray = new byte[10];
            random.GetBytes(byteArray);
            random.Dispose();
            return BitConverter.ToString(byteArray);
        }
    }
}
