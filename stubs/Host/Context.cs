// Stand-in for the host platform: the caller's context, the host's data centers and its basic types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Kingdee.BOS
{
    public class Context
    {
        public string DBId { get; set; }
        public long UserId { get; set; }
        public CultureInfo UserLocale { get; set; } = new CultureInfo(2052);
        public ClientInfo ClientInfo { get; set; } = new ClientInfo();
        public string EntryRole { get; set; }
        public OrganizationInfo CurrentOrganizationInfo { get; set; } = new OrganizationInfo();
    }

    public class ClientInfo
    {
        public string ClientParameters { get; set; }
    }

    public class OrganizationInfo
    {
        public long ID { get; set; }
    }

    /// <summary>A data center the host keeps: its id picks the SQLite file that a context's DBId names.</summary>
    public partial class DataCenter
    {
        public static readonly List<DataCenter> All = new List<DataCenter>();

        public string Id { get; set; }
        public string Name { get; set; }
        public string DbFile { get; set; }
        public bool MobileEnabled { get; set; }

        public static DataCenter Get(string id)
        {
            return All.FirstOrDefault(d => d.Id == id) ?? throw new KDBusinessException("DataCenter", "Unknown data center: " + id);
        }
    }

    public class KDBusinessException : Exception
    {
        public string Code { get; }

        public KDBusinessException(string code, string message) : base(message)
        {
            Code = code;
        }
    }

    /// <summary>Resolves "Type, Assembly" names to types.</summary>
    public static class TypesContainer
    {
        public static Type GetOrRegister(string typeName)
        {
            return Type.GetType(typeName, true, true);
        }
    }
}

namespace Kingdee.BOS.AppServer
{
    public class AppServerObject
    {
        public AppServerObject(Context ctx)
        {
            Context = ctx;
        }

        public Context Context { get; }
    }
}
