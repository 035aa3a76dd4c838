// Stand-in for the host platform's form metadata and the ORM that reads and writes forms' tables.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.Core.Metadata.FieldElement
{
    public class Field
    {
        public string Key { get; internal set; }
        public string Kind { get; internal set; }
        public DynamicProperty DynamicProperty { get; internal set; }
    }

    /// <summary>A base data field: an object property and an "_Id" property holding the referenced id.</summary>
    public class BaseDataField : Field
    {
        public DynamicProperty RefIDDynamicProperty { get; internal set; }
    }
}

namespace Kingdee.BOS.Core.Metadata
{
    public class FormMetadata
    {
        public string Id { get; internal set; }
        public BusinessInfo BusinessInfo { get; internal set; }
        internal string Table;
        internal string Key;
        internal List<string> PlugIns = new List<string>();

        /// <summary>
        /// The metadata file: forms by id, each with its table, primary key column, fields
        /// [key, property, column, kind] (kind: base, bool, int, decimal, datetime, or entity with its own fields)
        /// and the operation plug-ins its Save runs.
        /// </summary>
        public static string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Forms.json");
        private static JObject _forms;

        public static FormMetadata Load(string formId)
        {
            _forms = _forms ?? JObject.Parse(File.ReadAllText(FilePath));
            var form = _forms[formId] as JObject ?? throw new KDBusinessException("MetaData", "Unknown form: " + formId);
            var meta = new FormMetadata { Id = formId, Table = (string)form["Table"], Key = (string)form["Key"] };
            meta.PlugIns.AddRange(form["PlugIns"]?.Values<string>() ?? Enumerable.Empty<string>());
            var info = new BusinessInfo();
            info.Type = BuildType(formId, form, info);
            info.Type.Form = meta;
            meta.BusinessInfo = info;
            return meta;
        }

        private static DynamicObjectType BuildType(string name, JObject form, BusinessInfo info)
        {
            var type = new DynamicObjectType(name);
            if (form["Key"] != null)
            {
                type.Register("Id").Column = (string)form["Key"];
                info.Fields.Add(new Field { Key = (string)form["Key"], DynamicProperty = type.Properties["Id"] });
            }
            foreach (JArray spec in form["Fields"])
            {
                string key = (string)spec[0], property = (string)spec[1], column = (string)spec[2], kind = spec.Count > 3 ? (string)spec[3] : null;
                Field field;
                if (kind == "base")
                {
                    field = new BaseDataField { RefIDDynamicProperty = type.Register(property + "_Id") };
                    field.DynamicProperty = type.Register(property);
                    ((BaseDataField)field).RefIDDynamicProperty.Column = column;
                }
                else
                {
                    field = new Field { DynamicProperty = type.Register(property) };
                    field.DynamicProperty.Column = column;
                }
                field.Key = key;
                field.Kind = kind;
                if (kind == "entity")
                {
                    field.DynamicProperty.Column = null;
                    var rowInfo = new BusinessInfo();
                    rowInfo.Type = BuildType(property, (JObject)spec[4], rowInfo);
                    info.Entities[property] = rowInfo.Type;
                }
                info.Fields.Add(field);
            }
            return type;
        }
    }

    public class BusinessInfo
    {
        internal DynamicObjectType Type;
        internal readonly List<Field> Fields = new List<Field>();
        internal readonly Dictionary<string, DynamicObjectType> Entities = new Dictionary<string, DynamicObjectType>();

        public DynamicObjectType GetDynamicObjectType() => Type;

        public Field GetField(string key) => Fields.FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase));

        /// <summary>A new object of the form, its entity collections empty.</summary>
        public DynamicObject NewObject()
        {
            var obj = new DynamicObject(Type);
            foreach (var entity in Entities) obj[entity.Key] = new DynamicObjectCollection(entity.Value, obj);
            return obj;
        }
    }

    /// <summary>Reads and writes the table of a form; saving runs the form's operation plug-ins in the save's transaction.</summary>
    public static class FormStore
    {
        public static FormMetadata Form(DynamicObjectType type) => type.Form ?? throw new KDBusinessException("Orm", type.Name + " is not a form type");

        public static void Save(Context ctx, DynamicObject[] objects)
        {
            if (objects == null || objects.Length == 0) return;
            var form = Form(objects[0].DynamicObjectType);
            using (var scope = new KDTransactionScope(System.Transactions.TransactionScopeOption.Required))
            {
                foreach (var name in form.PlugIns)
                {
                    var plugIn = (AbstractOperationServicePlugIn)Activator.CreateInstance(TypesContainer.GetOrRegister(name));
                    plugIn.Context = ctx;
                    // Only BeginOperationTransaction is raised in this stub. The platform's save
                    // also raises the plug-in's other events, such as EndOperationTransaction.
                    plugIn.BeginOperationTransaction(new BeginOperationTransactionArgs(objects));
                }
                foreach (var obj in objects) SaveOne(ctx, form, obj);
                scope.Complete();
            }
        }

        private static void SaveOne(Context ctx, FormMetadata form, DynamicObject obj)
        {
            // Entity collections have no column, so this stub never writes their rows. The
            // platform saves entry rows together with the object.
            var columns = obj.DynamicObjectType.Properties.Where(p => p.Column != null && p.Name != "Id").ToList();
            var id = obj["Id"];
            bool exists = !ObjectIsEmpty(id) && DBUtils.ExecuteScalar(ctx, $"SELECT COUNT(1) FROM {form.Table} WHERE {form.Key} = @Id", 0, new SqlParam("@Id", KDDbType.String, id)) > 0;
            if (ObjectIsEmpty(id))
            {
                bool intKey = DBUtils.ExecuteScalar(ctx, $"SELECT type FROM pragma_table_info('{form.Table}') WHERE name = @Key COLLATE NOCASE", "", new SqlParam("@Key", KDDbType.String, form.Key)).ToUpperInvariant().Contains("INT");
                obj["Id"] = id = intKey ? (object)(DBUtils.ExecuteScalar(ctx, $"SELECT IFNULL(MAX({form.Key}), 0) + 1 FROM {form.Table}", 0L)) : Guid.NewGuid().ToString();
            }
            var parameters = columns.Select(p => new SqlParam("@" + p.Name, KDDbType.String, p.GetValue(obj))).ToList();
            parameters.Add(new SqlParam("@Id", KDDbType.String, id));
            var sql = exists
                ? $"UPDATE {form.Table} SET {string.Join(", ", columns.Select(p => $"{p.Column} = @{p.Name}"))} WHERE {form.Key} = @Id"
                : $"INSERT INTO {form.Table} ({form.Key}{string.Concat(columns.Select(p => ", " + p.Column))}) VALUES (@Id{string.Concat(columns.Select(p => ", @" + p.Name))})";
            DBUtils.Execute(ctx, sql, parameters);
        }

        private static bool ObjectIsEmpty(object id) => id == null || Convert.ToString(id) == "" || Convert.ToString(id) == "0";

        public static DynamicObject[] Select(Context ctx, DynamicObjectType type, string from, string where, List<SqlParam> parameters, string paging = "")
        {
            var form = Form(type);
            var sql = $"SELECT DISTINCT t.* FROM {form.Table} t {from} {(string.IsNullOrWhiteSpace(where) ? "" : "WHERE " + where)} ORDER BY t.{form.Key} {paging}";
            var rows = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, System.Data.CommandType.Text, parameters.ToArray());
            return rows.Select(row => ToObject(form, row)).ToArray();
        }

        private static DynamicObject ToObject(FormMetadata form, DynamicObject row)
        {
            var obj = form.BusinessInfo.NewObject();
            foreach (var field in form.BusinessInfo.Fields)
            {
                var property = field is BaseDataField bd ? bd.RefIDDynamicProperty : field.DynamicProperty;
                // Entity properties have no column and are skipped. Objects loaded by this stub
                // therefore always come back with empty entity collections, unlike the platform's
                // load.
                if (property.Column == null) continue;
                var value = row[property.Column];
                switch (value == null ? null : field.Kind)
                {
                    case "bool": value = Convert.ToBoolean(value); break;
                    case "int": value = Convert.ToInt32(value); break;
                    case "decimal": value = Convert.ToDecimal(value); break;
                    case "datetime": value = Convert.ToDateTime(value); break;
                }
                property.SetValue(obj, value);
            }
            return obj;
        }

        public static DynamicObject[] Load(Context ctx, object[] ids, DynamicObjectType type)
        {
            var where = $"t.{Form(type).Key} IN ({StringUtilsSql(ids)})";
            return Select(ctx, type, "", where, new List<SqlParam> { new SqlParam("@Ids", KDDbType.udt_varchartable, ids.Select(Convert.ToString).ToArray()) });
        }

        public static void Delete(Context ctx, string[] ids, DynamicObjectType type)
        {
            var form = Form(type);
            DBUtils.Execute(ctx, $"DELETE FROM {form.Table} WHERE {form.Key} IN ({StringUtilsSql(ids)})", new SqlParam("@Ids", KDDbType.udt_varchartable, ids));
        }

        private static string StringUtilsSql(object[] ids) => Util.StringUtils.GetSqlWithCardinality(ids.Length, "@Ids", 2);

        /// <summary>The form's rows as collections of the selected fields, named by their keys.</summary>
        public static DynamicObjectCollection Query(Context ctx, QueryBuilderParemeter p)
        {
            var form = FormMetadata.Load(p.FormId);
            var items = p.SelectItems.Select(s =>
            {
                var field = form.BusinessInfo.GetField(s.Key);
                var column = field == null ? s.Key : ((field as BaseDataField)?.RefIDDynamicProperty ?? field.DynamicProperty).Column;
                return $"{column} AS {s.Key}";
            });
            // The parameter's StartRow, Limit, ExtJoinTables and BusinessInfo are not read here,
            // so every matching row comes back without joins. The platform's query applies them.
            var sql = $"SELECT {string.Join(", ", items)} FROM {form.Table} {(string.IsNullOrWhiteSpace(p.FilterClauseWihtKey) ? "" : "WHERE " + p.FilterClauseWihtKey)}";
            return DBUtils.ExecuteDynamicObject(ctx, sql, null, null, System.Data.CommandType.Text, p.SqlParams.ToArray());
        }
    }
}

namespace Kingdee.BOS.Core.SqlBuilder
{
    public class SelectorItemInfo
    {
        public SelectorItemInfo(string key)
        {
            Key = key;
        }

        public string Key { get; }

        public static List<SelectorItemInfo> CreateItems(params string[] keys) => keys.Select(k => new SelectorItemInfo(k)).ToList();
    }

    public class ExtJoinTableDescription
    {
        public string TableName { get; set; }
        public string TableNameAs { get; set; }
        public string FieldName { get; set; }
        public string ScourceKey { get; set; }
        public QueryBuilderParemeter.JoinOption JoinOption { get; set; }
    }

    public class QueryBuilderParemeter
    {
        public enum JoinOption { InnerJoin, LeftJoin }

        public string FormId { get; set; }
        public List<SelectorItemInfo> SelectItems { get; set; } = new List<SelectorItemInfo>();
        public string FilterClauseWihtKey { get; set; }
        public List<SqlParam> SqlParams { get; } = new List<SqlParam>();
        public int StartRow { get; set; }
        public int Limit { get; set; }
        public Metadata.BusinessInfo BusinessInfo { get; set; }
        public List<ExtJoinTableDescription> ExtJoinTables { get; } = new List<ExtJoinTableDescription>();
    }
}
