// Stand-in for the CAD host's managed API, Teigha part (the host is not rebuilt): the add-in's
// entry point and command attributes, and the database with its object events and handles.
using System;
using CadStub;

namespace Teigha.Runtime
{
    /// <summary>
    /// An add-in's entry point: the host calls Initialize when it loads the add-in.
    /// </summary>
    public interface IExtensionApplication
    {
        void Initialize();

        void Terminate();
    }

    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        Transparent = 1,
        UsePickSet = 2,
        Redraw = 4
    }

    /// <summary>
    /// Marks a method as the command a user types under GlobalName.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName, CommandFlags flags = CommandFlags.Modal)
        {
            GlobalName = globalName;
            Flags = flags;
        }

        public string GlobalName { get; }

        public CommandFlags Flags { get; }
    }
}

namespace Teigha.DatabaseServices
{
    public struct Handle
    {
        public Handle(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public override string ToString()
        {
            return Value.ToString("X");
        }
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        public static readonly ObjectId Null = default;

        public ObjectId(Handle handle)
        {
            Handle = handle;
        }

        public Handle Handle { get; }

        public bool Equals(ObjectId other) => Handle.Value == other.Handle.Value;

        public override bool Equals(object obj) => obj is ObjectId other && Equals(other);

        public override int GetHashCode() => Handle.Value.GetHashCode();

        public static bool operator ==(ObjectId left, ObjectId right) => left.Equals(right);

        public static bool operator !=(ObjectId left, ObjectId right) => !left.Equals(right);
    }

    public class DBObject
    {
        public DBObject(Database database, Handle handle)
        {
            Database = database;
            Handle = handle;
        }

        public Database Database { get; }

        public Handle Handle { get; }
    }

    public class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(DBObject dbObject)
        {
            DBObject = dbObject;
        }

        public DBObject DBObject { get; }
    }

    public class ObjectErasedEventArgs : ObjectEventArgs
    {
        public ObjectErasedEventArgs(DBObject dbObject, bool erased) : base(dbObject)
        {
            Erased = erased;
        }

        public bool Erased { get; }
    }

    /// <summary>
    /// The database of an open drawing; AcadDatabase is the drawing's automation object.
    /// </summary>
    public class Database
    {
        private readonly Drawing _drawing;

        public Database(Drawing drawing)
        {
            _drawing = drawing;
        }

        public event EventHandler<ObjectEventArgs> ObjectAppended;

        public event EventHandler<ObjectEventArgs> ObjectModified;

        public event EventHandler<ObjectErasedEventArgs> ObjectErased;

        public object AcadDatabase => _drawing;

        public string Filename => _drawing.FullName;

        /// <summary>
        /// The id of the object with that handle; ObjectId.Null when the drawing has none.
        /// </summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle handle, int identifier)
        {
            try
            {
                _drawing.HandleToObject(handle.ToString());
                return new ObjectId(handle);
            }
            catch (ArgumentException)
            {
                return ObjectId.Null;
            }
        }

    }
}
