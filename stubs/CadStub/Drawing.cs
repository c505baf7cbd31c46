// Stand-in for the CAD host's drawing automation objects (the host is not rebuilt): a plain
// in-memory drawing with hexadecimal handles, named dictionaries and extension dictionaries that
// hold XRecords, a model space, block definitions and block references. It implements the OdaX
// interfaces that FenroNia declares and the late-bound members that FenroNia calls on them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using OdaX;

namespace CadStub
{
    /// <summary>
    /// The document: every object is reachable by its handle until it is deleted.
    /// </summary>
    public class Drawing : AcadDatabase
    {
        private readonly Dictionary<string, DbObject> _objects = new Dictionary<string, DbObject>(StringComparer.OrdinalIgnoreCase);
        private long _nextHandle = 0x100;

        public Drawing(string fullName, string version)
        {
            FullName = fullName;
            Version = version;
            Dictionaries = new DrawingDictionaries(this);
            BlockTable = new BlockTable(this);
            Model = new BlockContainer(this, "*Model_Space");
        }

        public string FullName { get; set; }

        /// <summary>
        /// What the system variable ACADVER gives.
        /// </summary>
        public string Version { get; set; }

        public DrawingDictionaries Dictionaries { get; }

        public BlockContainer Model { get; }

        public AcadModelSpace ModelSpace => Model;

        public BlockTable BlockTable { get; }

        public AcadBlocks Blocks => BlockTable;

        public object GetVariable(string name)
        {
            if (string.Equals(name, "ACADVER", StringComparison.OrdinalIgnoreCase))
                return Version;
            throw new ArgumentException("Unknown system variable " + name);
        }

        public object HandleToObject(string handle)
        {
            if (handle != null && _objects.TryGetValue(handle, out var obj))
                return obj;
            throw new ArgumentException("No object with handle " + handle);
        }

        internal string Register(DbObject obj)
        {
            var handle = (_nextHandle++).ToString("X");
            _objects.Add(handle, obj);
            return handle;
        }

        internal void Unregister(DbObject obj)
        {
            _objects.Remove(obj.Handle);
        }
    }

    public abstract class DbObject : AcadObject
    {
        private DrawingDictionary _extensionDictionary;

        protected DbObject(Drawing drawing)
        {
            Drawing = drawing;
            Handle = drawing.Register(this);
        }

        public Drawing Drawing { get; }

        public string Handle { get; }

        public bool HasExtensionDictionary => _extensionDictionary != null;

        /// <summary>
        /// Removes the object from whatever holds it.
        /// </summary>
        internal Action RemoveFromOwner { get; set; }

        /// <summary>
        /// Creates the extension dictionary when the object has none.
        /// </summary>
        public AcadDictionary GetExtensionDictionary()
        {
            if (_extensionDictionary == null)
            {
                _extensionDictionary = new DrawingDictionary(Drawing, string.Empty);
                _extensionDictionary.RemoveFromOwner = () => _extensionDictionary = null;
            }
            return _extensionDictionary;
        }

        public virtual void Delete()
        {
            _extensionDictionary?.Delete();
            RemoveFromOwner?.Invoke();
            Drawing.Unregister(this);
        }
    }

    /// <summary>
    /// A named dictionary, or an object's extension dictionary; its entries keep their order and
    /// their names are compared without case.
    /// </summary>
    public class DrawingDictionary : DbObject, AcadDictionary
    {
        private readonly List<KeyValuePair<string, DbObject>> _entries = new List<KeyValuePair<string, DbObject>>();

        public DrawingDictionary(Drawing drawing, string name) : base(drawing)
        {
            Name = name;
        }

        public string Name { get; }

        public int Count => _entries.Count;

        public AcadObject Item(object index)
        {
            if (index is string name)
            {
                foreach (var entry in _entries)
                    if (string.Equals(entry.Key, name, StringComparison.OrdinalIgnoreCase))
                        return entry.Value;
                throw new ArgumentException("No dictionary entry " + name);
            }
            return _entries[Convert.ToInt32(index)].Value;
        }

        public AcadXRecord AddXRecord(string keyword)
        {
            return Add(keyword, new XRecord(Drawing, keyword));
        }

        internal T Add<T>(string name, T obj) where T : DbObject
        {
            var entry = new KeyValuePair<string, DbObject>(name, obj);
            _entries.Add(entry);
            obj.RemoveFromOwner = () => _entries.Remove(entry);
            return obj;
        }

        public override void Delete()
        {
            foreach (var entry in _entries.ToList())
                entry.Value.Delete();
            base.Delete();
        }
    }

    /// <summary>
    /// The document's named dictionaries.
    /// </summary>
    public class DrawingDictionaries : AcadDictionaries
    {
        private readonly DrawingDictionary _root;

        public DrawingDictionaries(Drawing drawing)
        {
            _root = new DrawingDictionary(drawing, string.Empty);
        }

        public AcadObject Item(object index)
        {
            return _root.Item(index);
        }

        public AcadDictionary Add(string name)
        {
            return _root.Add(name, new DrawingDictionary(_root.Drawing, name));
        }
    }

    /// <summary>
    /// Data as parallel arrays of short type codes and values; an empty record gives null for both.
    /// </summary>
    public class XRecord : DbObject, AcadXRecord
    {
        private short[] _types;
        private object[] _values;

        public XRecord(Drawing drawing, string name) : base(drawing)
        {
            Name = name;
        }

        public string Name { get; }

        public void GetXRecordData(out object XRecordDataType, out object XRecordDataValue)
        {
            XRecordDataType = _types?.ToArray();
            XRecordDataValue = _values?.ToArray();
        }

        public void SetXRecordData(object XRecordDataType, object XRecordDataValue)
        {
            var types = ((IEnumerable)XRecordDataType).Cast<object>().Select(Convert.ToInt16).ToArray();
            var values = ((IEnumerable)XRecordDataValue).Cast<object>().ToArray();
            if (types.Length != values.Length)
                throw new ArgumentException("The type and value arrays differ in length");
            _types = types;
            _values = values;
        }
    }

    /// <summary>
    /// A model-space entity; Element is its model element, null for a plain drawing entity.
    /// </summary>
    public class Entity : DbObject, AcadEntity
    {
        public Entity(Drawing drawing, mdsUnitsLib.Element element) : base(drawing)
        {
            Element = element;
        }

        public mdsUnitsLib.Element Element { get; set; }
    }

    public class BlockReference : Entity, AcadBlockReference
    {
        public BlockReference(Drawing drawing, string name, mdsUnitsLib.Element element) : base(drawing, element)
        {
            Name = name;
        }

        public string Name { get; }

        public AcadDatabase Database => Drawing;
    }

    /// <summary>
    /// The model space or a block definition: an ordered list of entities.
    /// </summary>
    public class BlockContainer : DbObject, AcadModelSpace, AcadBlock
    {
        private readonly List<Entity> _entities = new List<Entity>();

        public BlockContainer(Drawing drawing, string name) : base(drawing)
        {
            Name = name;
        }

        public string Name { get; }

        public int Count => _entities.Count;

        public AcadEntity Item(object index)
        {
            return _entities[Convert.ToInt32(index)];
        }

        public T Add<T>(T entity) where T : Entity
        {
            _entities.Add(entity);
            entity.RemoveFromOwner = () => _entities.Remove(entity);
            return entity;
        }

        /// <summary>
        /// Adds an entity; element is its model element, or null for a plain drawing entity.
        /// </summary>
        public Entity AddEntity(mdsUnitsLib.Element element = null)
        {
            return Add(new Entity(Drawing, element));
        }

        /// <summary>
        /// Adds a reference to the block definition of that name, which must exist.
        /// </summary>
        public BlockReference AddBlockReference(string blockName, mdsUnitsLib.Element element = null)
        {
            Drawing.Blocks.Item(blockName);
            return Add(new BlockReference(Drawing, blockName, element));
        }

        public IEnumerator GetEnumerator()
        {
            return _entities.ToList().GetEnumerator();
        }
    }

    public class BlockTable : AcadBlocks
    {
        private readonly Drawing _drawing;
        private readonly List<BlockContainer> _blocks = new List<BlockContainer>();

        public BlockTable(Drawing drawing)
        {
            _drawing = drawing;
        }

        public AcadBlock Item(object index)
        {
            return _blocks.FirstOrDefault(b => string.Equals(b.Name, (string)index, StringComparison.OrdinalIgnoreCase))
                   ?? throw new ArgumentException("No block " + index);
        }

        public BlockContainer Add(string name)
        {
            var block = new BlockContainer(_drawing, name);
            _blocks.Add(block);
            return block;
        }
    }
}
