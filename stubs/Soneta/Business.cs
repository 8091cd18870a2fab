// Stand-in for the ERP host's API (Soneta.Business and its Db, UI and App parts): only what ocrExt and the
// example's host part call. Rows live in memory, in tables kept per session; an edit changes a row at once,
// so a transaction has nothing left to write or undo. Text keys compare without regard to case, as the
// host's database does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Soneta.Business.Db;

namespace Soneta.Business
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ContextAttribute : Attribute { }

    public class Context { }

    public enum ActionMode { SingleSession }

    public enum ActionTarget { ToolbarWithText }

    [AttributeUsage(AttributeTargets.Method)]
    public class ActionAttribute : Attribute
    {
        public ActionAttribute(string path) => Path = path;
        public string Path { get; }
        public ActionMode Mode { get; set; }
        public ActionTarget Target { get; set; }
    }

    /// <summary>Registers a worker for the rows of a type: the host shows its actions on them.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class WorkerAttribute : Attribute
    {
        public WorkerAttribute(Type workerType, Type dataType)
        {
            WorkerType = workerType;
            DataType = dataType;
        }
        public Type WorkerType { get; }
        public Type DataType { get; }
    }

    public class MessageBoxInformation
    {
        public string Text { get; set; }
        public Func<object> YesHandler { get; set; }
        public Func<object> NoHandler { get; set; }
    }

    public class NamedStream : MemoryStream
    {
        public NamedStream(string name, byte[] data) : base(data, false) => Name = name;
        public string Name { get; }
    }

    public class Database
    {
        public string Name { get; set; }
    }

    public class Login
    {
        private Session configSession;
        public Login(string databaseName) => Database = new Database { Name = databaseName };
        public Database Database { get; }
        public Session ConfigSession => configSession ??= CreateSession();
        public Session CreateSession() => new Session(this);
    }

    public class Session
    {
        private readonly Dictionary<Type, object> parts = new Dictionary<Type, object>();
        internal Session(Login login) => Login = login;
        public Login Login { get; }
        /// <summary>
        /// editMode is ignored in this stub and the returned transaction does nothing, whereas the
        /// host opens a read-only transaction unless editMode is true.
        /// </summary>
        public Transaction Logout(bool editMode) => new Transaction();

        /// <summary>The session's one part (module, configuration tree) of a type, made on first use.</summary>
        internal T Get<T>(Func<T> create)
        {
            if (!parts.TryGetValue(typeof(T), out var part))
                parts[typeof(T)] = part = create();
            return (T)part;
        }
    }

    public class Transaction : IDisposable
    {
        public void CommitUI() { }
        public void Dispose() { }
    }

    public class Row
    {
        internal Action Remove;
        public Session Session { get; internal set; }
        public FieldValues Features { get; } = new FieldValues();
        public SubTable<Attachment> Attachments =>
            BusinessModule.GetInstance(Session).Attachments.Where(a => a.Parent == this);
        public void Delete() => Remove();
    }

    public class GuidedRow : Row { }

    /// <summary>Values by name; a name never set reads as null.</summary>
    public class FieldValues : Dictionary<string, object>
    {
        public new object this[string name]
        {
            get => TryGetValue(name, out var value) ? value : null;
            set => base[name] = value;
        }
    }

    public abstract class FieldCondition
    {
        public abstract bool IsTrue(Row row);

        public class Equal : FieldCondition
        {
            private readonly string name;
            private readonly object value;
            public Equal(string name, object value)
            {
                this.name = name;
                this.value = value;
            }
            public override bool IsTrue(Row row) => Equals(row.GetType().GetProperty(name).GetValue(row), value);
        }
    }

    /// <summary>The rows of a table that pass its filters, read anew on each use.</summary>
    public class SubTable<T> : IEnumerable<T> where T : Row
    {
        private readonly Func<IEnumerable<T>> rows;
        public SubTable(Func<IEnumerable<T>> rows) => this.rows = rows;
        public int Count => rows().Count();
        public SubTable<T> this[FieldCondition condition] => Where(condition.IsTrue);
        public SubTable<T> Where(Func<T, bool> test) => new SubTable<T>(() => rows().Where(test));
        public SubTable<T> CreateView() => this;
        public T GetFirst() => rows().FirstOrDefault();
        public IEnumerator<T> GetEnumerator() => rows().ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Table<T> : SubTable<T> where T : Row
    {
        private readonly Session session;
        private readonly List<T> rows;
        public Table(Session session) : this(session, new List<T>()) { }
        private Table(Session session, List<T> rows) : base(() => rows)
        {
            this.session = session;
            this.rows = rows;
        }

        public void AddRow(T row)
        {
            row.Session = session;
            row.Remove = () => rows.Remove(row);
            rows.Add(row);
        }

        protected SubTable<T> WithKey(Func<T, string> key, string value) =>
            Where(row => string.Equals(key(row), value, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A table's key: what its indexer finds for a value.</summary>
    public class Key<TResult>
    {
        private readonly Func<string, TResult> find;
        public Key(Func<string, TResult> find) => this.find = find;
        public TResult this[string value] => find(value);
    }
}

namespace Soneta.Business.Db
{
    public enum AttachmentType { File }

    public class Attachment : Row
    {
        private byte[] data = Array.Empty<byte>();
        public Attachment(Row parent, AttachmentType type) => Parent = parent;
        public Row Parent { get; }
        public string Name { get; set; } = "";
        public string Extension => Path.GetExtension(Name).TrimStart('.');
        public NamedStream DataStream => new NamedStream(Name, data);
        public Stream SaveToStream() => new MemoryStream(data, false);

        public void LoadFromStream(Stream stream)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            data = copy.ToArray();
        }
    }

    public class BusinessModule
    {
        private BusinessModule(Session session) => Attachments = new Table<Attachment>(session);
        public static BusinessModule GetInstance(Session session) => session.Get(() => new BusinessModule(session));
        public Table<Attachment> Attachments { get; }
    }
}

namespace Soneta.Business.UI
{
    public class UIElement { }

    public class UserControlElement : UIElement
    {
        public string EditValue { get; set; }
        public string Width { get; set; }
        public string Height { get; set; }
        public string TypeName { get; set; }
    }
}

namespace Soneta.Business.App
{
    public class BusApplication
    {
        public static BusApplication Instance { get; } = new BusApplication();
        public bool Is365 { get; set; }
    }
}
