// Stand-in for the host platform's ORM data entities: dynamic objects, their types and collections.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Orm.Metadata.DataEntity
{
    public class DynamicProperty
    {
        public DynamicProperty(string name, int ordinal)
        {
            Name = name;
            Ordinal = ordinal;
        }

        public string Name { get; }
        public int Ordinal { get; }
        /// <summary>Table column the property is stored in; null for properties held in memory only.</summary>
        internal string Column { get; set; }

        public object GetValue(Orm.DataEntity.DynamicObject obj) => obj[Ordinal];
        public void SetValue(Orm.DataEntity.DynamicObject obj, object value) => obj[Ordinal] = value;
    }

    public class DynamicPropertyCollection : KeyedCollection<string, DynamicProperty>
    {
        public DynamicPropertyCollection() : base(StringComparer.OrdinalIgnoreCase) { }

        protected override string GetKeyForItem(DynamicProperty item) => item.Name;
    }

    public class DynamicObjectType
    {
        public DynamicObjectType(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public DynamicPropertyCollection Properties { get; } = new DynamicPropertyCollection();
        /// <summary>The form this type was built from, if any.</summary>
        internal Core.Metadata.FormMetadata Form { get; set; }

        internal DynamicProperty Register(string name)
        {
            if (!Properties.Contains(name))
            {
                Properties.Add(new DynamicProperty(name, Properties.Count));
            }
            return Properties[name];
        }
    }
}

namespace Kingdee.BOS.Orm.DataEntity
{
    public class DynamicObject
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public DynamicObject(DynamicObjectType type)
        {
            DynamicObjectType = type;
        }

        public DynamicObjectType DynamicObjectType { get; }
        public object Parent { get; set; }

        public object this[int index]
        {
            get { return _values.TryGetValue(index, out var v) ? v : null; }
            set
            {
                if (index < 0 || index >= DynamicObjectType.Properties.Count) throw new ArgumentOutOfRangeException(nameof(index));
                _values[index] = value;
                if (value is DynamicObjectCollection rows) rows.Parent = this;
            }
        }

        public object this[string name]
        {
            get { return this[Property(name).Ordinal]; }
            set { this[Property(name).Ordinal] = value; }
        }

        public bool TryGetValue(string name, out object value)
        {
            value = null;
            if (!DynamicObjectType.Properties.Contains(name)) return false;
            value = this[name];
            return true;
        }

        private DynamicProperty Property(string name)
        {
            if (!DynamicObjectType.Properties.Contains(name))
            {
                throw new ArgumentException($"{DynamicObjectType.Name} has no property {name}");
            }
            return DynamicObjectType.Properties[name];
        }
    }

    /// <summary>Rows of an entity; each row added knows the object that holds the collection as its parent.</summary>
    public class DynamicObjectCollection : Collection<DynamicObject>
    {
        private object _parent;

        public DynamicObjectCollection(DynamicObjectType type, object parent = null)
        {
            DynamicObjectType = type;
            _parent = parent;
        }

        public DynamicObjectType DynamicObjectType { get; }

        public object Parent
        {
            get { return _parent; }
            set
            {
                _parent = value;
                foreach (var row in this) row.Parent = value;
            }
        }

        protected override void InsertItem(int index, DynamicObject item)
        {
            if (item != null) item.Parent = _parent;
            base.InsertItem(index, item);
        }
    }
}
