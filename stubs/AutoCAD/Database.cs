/*
 * Stands in for AutoCAD: the drawing database of Autodesk.AutoCAD.DatabaseServices, kept in memory.
 * A Database holds a block table with model space, a layer table with layer "0" and a reg-app
 * table. Every object added to it gets an ObjectId and a hexadecimal Handle. A Transaction opens
 * objects as AutoCAD does, refusing erased objects and writes on locked layers, but the stand-in
 * applies every change at once: a transaction that is disposed without Commit is not rolled back.
 * There is no DWG reading or writing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// AutoCAD's OpenMode also has ForNotify; this stub has only the read and write modes.
    /// </summary>
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1
    }

    public enum DxfCode
    {
        ExtendedDataAsciiString = 1000,
        ExtendedDataRegAppName = 1001
    }

    public struct Handle
    {
        public Handle(long value)
        {
            Value = value;
        }

        public long Value { get; private set; }

        public override string ToString()
        {
            return Value.ToString("X");
        }
    }

    /// <summary>
    /// Refers straight to the object it names; the default value is the null id.
    /// </summary>
    public struct ObjectId
    {
        internal ObjectId(DBObject target)
        {
            Target = target;
        }

        public static ObjectId Null
        {
            get { return new ObjectId(); }
        }

        internal DBObject Target { get; private set; }

        public bool IsNull
        {
            get { return Target == null; }
        }

        public bool IsErased
        {
            get { return Target != null && Target.IsErased; }
        }

        public Handle Handle
        {
            get { return Target == null ? new Handle() : Target.Handle; }
        }
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }

        public short TypeCode { get; private set; }
        public object Value { get; private set; }
    }

    public sealed class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        private readonly List<TypedValue> _values;

        public ResultBuffer(params TypedValue[] values)
        {
            _values = new List<TypedValue>(values);
        }

        public TypedValue[] AsArray()
        {
            return _values.ToArray();
        }

        public IEnumerator<TypedValue> GetEnumerator()
        {
            return _values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public sealed class DBObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<DBObject> _objects = new List<DBObject>();

        public int Count
        {
            get { return _objects.Count; }
        }

        public DBObject this[int index]
        {
            get { return _objects[index]; }
        }

        public int Add(DBObject value)
        {
            _objects.Add(value);
            return _objects.Count - 1;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public abstract class DBObject : IDisposable
    {
        /// <summary>
        /// Extended data per registered application name, without the leading 1001 value.
        /// </summary>
        private Dictionary<string, List<TypedValue>> _xdata = new Dictionary<string, List<TypedValue>>(StringComparer.OrdinalIgnoreCase);

        public ObjectId ObjectId { get; private set; }
        public Database Database { get; private set; }
        public Handle Handle { get; private set; }
        public bool IsErased { get; private set; }

        /// <summary>
        /// Reads every application's group in turn. Setting it replaces the groups of the
        /// applications the buffer names, each opened by a 1001 value, and keeps the others; a
        /// group with no values removes that application's data.
        /// </summary>
        public ResultBuffer XData
        {
            get
            {
                var values = new List<TypedValue>();
                foreach (var entry in _xdata)
                {
                    values.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, entry.Key));
                    values.AddRange(entry.Value);
                }
                return values.Count == 0 ? null : new ResultBuffer(values.ToArray());
            }
            // Setting extended data here needs neither the object opened for write nor the
            // application name in the reg-app table, while AutoCAD throws in both cases.
            set
            {
                List<TypedValue> group = null;
                foreach (var item in value == null ? new TypedValue[0] : value.AsArray())
                {
                    if (item.TypeCode == (short)DxfCode.ExtendedDataRegAppName)
                    {
                        group = new List<TypedValue>();
                        _xdata[Convert.ToString(item.Value)] = group;
                    }
                    else if (group != null)
                    {
                        group.Add(item);
                    }
                }
                foreach (var app in _xdata.Where(entry => entry.Value.Count == 0).Select(entry => entry.Key).ToList())
                {
                    _xdata.Remove(app);
                }
            }
        }

        public ResultBuffer GetXDataForApplication(string applicationName)
        {
            List<TypedValue> group;
            if (!_xdata.TryGetValue(applicationName, out group))
            {
                return null;
            }
            var values = new List<TypedValue> { new TypedValue((int)DxfCode.ExtendedDataRegAppName, applicationName) };
            values.AddRange(group);
            return new ResultBuffer(values.ToArray());
        }

        public void UpgradeOpen()
        {
            CheckWritable();
        }

        /// <summary>
        /// Marks the object erased whether or not it was opened for write; AutoCAD throws
        /// eNotOpenForWrite for an object opened only for read.
        /// </summary>
        public void Erase()
        {
            IsErased = true;
        }

        /// <summary>
        /// A copy that belongs to no database, with the same extended data.
        /// </summary>
        public virtual object Clone()
        {
            var copy = (DBObject)MemberwiseClone();
            copy.ObjectId = ObjectId.Null;
            copy.Database = null;
            copy.Handle = new Handle();
            copy.IsErased = false;
            copy._xdata = new Dictionary<string, List<TypedValue>>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in _xdata)
            {
                copy._xdata[entry.Key] = new List<TypedValue>(entry.Value);
            }
            return copy;
        }

        public void Dispose()
        {
        }

        internal virtual void CheckWritable()
        {
        }

        internal ObjectId AddTo(Database database)
        {
            Database = database;
            Handle = database.NextHandle();
            ObjectId = new ObjectId(this);
            return ObjectId;
        }
    }

    public sealed class Database
    {
        private long _lastHandle = 0x10;

        internal Database()
        {
            TransactionManager = new TransactionManager();
            // Only model space goes into the block table here, while a new AutoCAD database also
            // has paper space and more symbol tables.
            var blocks = new BlockTable();
            BlockTableId = blocks.AddTo(this);
            blocks.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            var layers = new LayerTable();
            LayerTableId = layers.AddTo(this);
            layers.Add(new LayerTableRecord { Name = "0" });
            var regApps = new RegAppTable();
            RegAppTableId = regApps.AddTo(this);
            regApps.Add(new RegAppTableRecord { Name = "ACAD" });
        }

        public ObjectId BlockTableId { get; private set; }
        public ObjectId LayerTableId { get; private set; }
        public ObjectId RegAppTableId { get; private set; }
        public TransactionManager TransactionManager { get; private set; }
        public Point3d Extmin { get; private set; }
        public Point3d Extmax { get; private set; }

        /// <summary>
        /// Recomputes Extmin and Extmax from the model-space entities whose extents can be
        /// measured; an empty drawing leaves Extmin above Extmax, as AutoCAD does.
        /// </summary>
        public void UpdateExt(bool bestFit)
        {
            var extents = new Extents3d(new Point3d(1e20, 1e20, 1e20), new Point3d(-1e20, -1e20, -1e20));
            foreach (Entity entity in ModelSpace.Entities)
            {
                try
                {
                    extents.AddExtents(entity.GeometricExtents);
                }
                catch (Exception)
                {
                }
            }
            Extmin = extents.MinPoint;
            Extmax = extents.MaxPoint;
        }

        internal BlockTableRecord ModelSpace
        {
            get { return (BlockTableRecord)((BlockTable)BlockTableId.Target).Find(BlockTableRecord.ModelSpace); }
        }

        internal LayerTableRecord FindLayer(string name)
        {
            return (LayerTableRecord)((LayerTable)LayerTableId.Target).Find(name);
        }

        internal Handle NextHandle()
        {
            _lastHandle += 1;
            return new Handle(_lastHandle);
        }
    }

    public sealed class TransactionManager
    {
        internal TransactionManager()
        {
        }

        public Transaction StartTransaction()
        {
            return new Transaction();
        }
    }

    public sealed class Transaction : IDisposable
    {
        internal Transaction()
        {
        }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            return GetObject(id, mode, false);
        }

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            if (id.IsNull)
            {
                throw new Exception(ErrorStatus.NullObjectId);
            }
            if (id.IsErased && !openErased)
            {
                throw new Exception(ErrorStatus.WasErased);
            }
            if (mode == OpenMode.ForWrite)
            {
                id.Target.CheckWritable();
            }
            return id.Target;
        }

        /// <summary>
        /// Does nothing in this stub; in AutoCAD it hands the new object to the transaction, which
        /// closes it on commit and undoes its creation on abort.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
        }

        public void Commit()
        {
        }

        public void Dispose()
        {
        }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Record names compare without regard to case, as AutoCAD's symbol names do.
    /// </summary>
    public abstract class SymbolTable : DBObject
    {
        private readonly List<SymbolTableRecord> _records = new List<SymbolTableRecord>();

        public ObjectId this[string key]
        {
            get
            {
                SymbolTableRecord record = Find(key);
                if (record == null)
                {
                    throw new Exception(ErrorStatus.KeyNotFound);
                }
                return record.ObjectId;
            }
        }

        public bool Has(string key)
        {
            return Find(key) != null;
        }

        public ObjectId Add(SymbolTableRecord value)
        {
            // Unlike AutoCAD, the table need not be open for write before a record is added.
            if (Has(value.Name))
            {
                throw new Exception(ErrorStatus.DuplicateRecordName);
            }
            _records.Add(value);
            return value.AddTo(Database);
        }

        internal SymbolTableRecord Find(string key)
        {
            return _records.FirstOrDefault(record => !record.IsErased && string.Equals(record.Name, key, StringComparison.OrdinalIgnoreCase));
        }
    }

    public sealed class BlockTable : SymbolTable
    {
    }

    public sealed class LayerTable : SymbolTable
    {
    }

    public sealed class RegAppTable : SymbolTable
    {
    }

    public sealed class RegAppTableRecord : SymbolTableRecord
    {
    }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public LayerTableRecord()
        {
            IsPlottable = true;
        }

        public Autodesk.AutoCAD.Colors.Color Color { get; set; }
        public bool IsLocked { get; set; }
        public bool IsPlottable { get; set; }
    }

    /// <summary>
    /// Enumerating gives the ids of the entities that are not erased, as they stand when the
    /// enumeration starts.
    /// </summary>
    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        private readonly List<Entity> _entities = new List<Entity>();

        public Point3d Origin { get; set; }

        internal IEnumerable<Entity> Entities
        {
            get { return _entities.Where(entity => !entity.IsErased).ToList(); }
        }

        public ObjectId AppendEntity(Entity entity)
        {
            // The block record need not be open for write and the entity may already belong to a
            // database; AutoCAD throws in both cases.
            _entities.Add(entity);
            return entity.AddTo(Database);
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            return Entities.Select(entity => entity.ObjectId).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The view an Editor shows: a centre and the width and height around it.
    /// </summary>
    public sealed class ViewTableRecord : SymbolTableRecord
    {
        public Point2d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}
