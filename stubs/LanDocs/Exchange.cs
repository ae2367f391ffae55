// Stand-in for the LanDocs API: exchange (packet description) objects, filters, batches and small utilities.
using System.Globalization;
using System.Xml.Linq;
using LanDocs.Common.Exchange.Script.Common.Filters;
using LanDocs.Common.Exchange.Script.Common.Interfaces;
using LanDocs.Common.Interfaces.CommonTypes.MuitiStream;

namespace LanDocs.Common.Exchange.Script.Common
{
    public class ExchangeObjectSimpleField
    {
        public ExchangeObjectSimpleField()
        {
        }

        public ExchangeObjectSimpleField(ExchangeObjectSimpleField source)
        {
            Name = source.Name;
            Value = source.Value;
        }

        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class ExchangeObjectField : ExchangeObjectSimpleField
    {
        public string OwnerEntityName { get; set; }
    }

    public class ExchangeObjectReferenceField : ExchangeObjectField
    {
        public string EntityName { get; set; }
    }

    /// <summary>One OBJECT of a packet description: FIELD, REFERENCE and CHILD values by name.</summary>
    public class ExchangeObject
    {
        public Guid? Uid { get; set; }
        public string EntityName { get; set; }
        public List<ExchangeObjectField> Fields { get; set; } = new();
        public List<ExchangeObjectReferenceField> References { get; set; } = new();
        public List<ExchangeObjectSimpleField> Childs { get; set; } = new();

        public override string ToString() => $"{EntityName}/{Uid}";
    }

    [Flags]
    public enum ObjectFlags
    {
        None = 0,
        Recursive = 1,
        Obsolete = 2,
    }

    public class Scriptable
    {
    }

    public enum VocabularyProcessingType
    {
        ByUid,
        ByCode,
        ByText,
    }

    /// <summary>An incoming transport packet: its main XML and its files.</summary>
    public class TransportPacket
    {
        public XDocument Document { get; set; }
        public IPacketFiles Files { get; set; }
    }

    public static class StringHelper
    {
        public static bool EqualsOrdIgnore(this string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}

namespace LanDocs.Common.Exchange.Script.Common.Filters
{
    using LanDocs.Common.Exchange.Script.Common;

    public abstract class ObjectFilter
    {
        public abstract bool IsMatch(ExchangeObject obj);

        public static ObjectFilter ByUid(params Guid[] uids) => new ObjectUidFilter(uids);

        public static ObjectFilter ByEntityName(string entityName) => new ObjectEntityNameFilter(entityName);

        /// <summary>Objects of the child entity that refer to the master object.</summary>
        public static ObjectFilter ByMasterReference(Guid masterUid, string childName) => new MasterReferenceFilter(masterUid, childName);

        private sealed class MasterReferenceFilter : ObjectFilter
        {
            private readonly Guid _master;
            private readonly string _child;

            public MasterReferenceFilter(Guid master, string child)
            {
                _master = master;
                _child = child;
            }

            public override bool IsMatch(ExchangeObject obj) =>
                obj.EntityName.EqualsOrdIgnore(_child) && obj.References.Any(r => Guid.TryParse(r.Value?.ToString(), out var g) && g == _master);
        }
    }

    public class ObjectUidFilter : ObjectFilter
    {
        private readonly Guid[] _uids;

        public ObjectUidFilter(Guid uid) : this(new[] { uid })
        {
        }

        internal ObjectUidFilter(Guid[] uids)
        {
            _uids = uids;
        }

        public override bool IsMatch(ExchangeObject obj) => obj.Uid.HasValue && _uids.Contains(obj.Uid.Value);
    }

    public class ObjectEntityNameFilter : ObjectFilter
    {
        private readonly string _entityName;

        public ObjectEntityNameFilter(string entityName)
        {
            _entityName = entityName;
        }

        public override bool IsMatch(ExchangeObject obj) => obj.EntityName.EqualsOrdIgnore(_entityName);
    }
}

namespace LanDocs.Common.Exchange.Script.Common.Interfaces
{
    using LanDocs.Common.Exchange.DataContracts;
    using LanDocs.Common.Exchange.Filters.Abonent;

    public interface IPacketFiles
    {
        IEnumerable<string> FileNames { get; }
        IStreamProvider Provider { get; }
        Stream GetFileStream(string fileName);
        int IndexOf(string fileName);
    }

    public interface IExchangeData
    {
        AbonentInfoResult GetAbonent(AbonentFilter filter);
        AbonentInfoResult GetCurrentAbonent();
    }
}

namespace LanDocs.Common.Interfaces.CommonTypes.MuitiStream
{
    /// <summary>Gives the content streams of a packet by their index.</summary>
    public interface IStreamProvider
    {
        Stream Open(int contentId);
    }

    public class MultiStreamOutput : IDisposable
    {
        private readonly IStreamProvider _provider;

        public MultiStreamOutput(IStreamProvider provider)
        {
            _provider = provider;
        }

        public byte[] Read(int contentId)
        {
            using var stream = _provider.Open(contentId);
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        public void Dispose()
        {
        }
    }
}

namespace LanDocs.Common.Interfaces.CommonTypes.Batches
{
    public enum VersionOption
    {
        NoAnalyze,
    }

    public class BatchOperation
    {
        public const string LocalRefPrefix = "LOCALREF:";

        public long LocalID { get; set; }

        /// <summary>A member value that stands for the ID of the object made by an earlier operation of the same batch.</summary>
        public static string MakeLocalRef(long localId) => LocalRefPrefix + localId.ToString(CultureInfo.InvariantCulture);
    }

    public class CreateOperation : BatchOperation
    {
        public string EntityName { get; set; }
        public Dictionary<string, object> Members { get; set; } = new();
        public Dictionary<string, object> SystemMembers { get; set; } = new();

        public override string ToString() => $"Create {EntityName} [{string.Join(", ", Members.Select(m => $"{m.Key}={m.Value}"))}]";
    }

    public class UpdateOperation : BatchOperation
    {
        public string EntityName { get; set; }
        public string OperationTypeName { get; set; }
        public VersionOption Version { get; set; }
        public Dictionary<string, object> Members { get; set; } = new();
        public Dictionary<string, object> SystemMembers { get; set; } = new();

        public override string ToString() => $"Update {EntityName} [{string.Join(", ", Members.Select(m => $"{m.Key}={m.Value}"))}]";
    }

    public class AddFileOperation : BatchOperation
    {
        public long DocumentId { get; set; }
        public long FileTypeId { get; set; }
        public string Name { get; set; }
        public int ContentID { get; set; }
        public Guid FileGlobalID { get; set; }

        public override string ToString() => $"AddFile {Name} to {DocumentId}";
    }

    public class AddVersionOperation : BatchOperation
    {
        public long FileId { get; set; }
        public int ContentID { get; set; }

        public override string ToString() => $"AddVersion to {FileId}";
    }

    public class RegisterDocumentOperation : BatchOperation
    {
        public long CardID { get; set; }
        public long JournalID { get; set; }
        public Dictionary<string, object> Members { get; } = new();
        public Dictionary<string, object> SystemMembers { get; } = new();
    }

    public class BatchRequest : IDisposable
    {
        public List<BatchOperation> Operations { get; } = new();
        public bool EmptyStream { get; set; }
        public MultiStreamOutput MultiStream { get; set; }

        public void Dispose()
        {
        }
    }

    public class BatchOperationResult
    {
        public long LocalID { get; set; }
        public long Result { get; set; }
        public object ResultEx { get; set; }
        public object Tag { get; set; }
    }

    public class BatchResult
    {
        public List<BatchOperationResult> Results { get; } = new();
    }
}

namespace LanDocs.Common.Interfaces.CommonTypes.Utils
{
    public static class CommonTools
    {
        public static object ConvertTo(object value, Type type)
        {
            if (value == null || value is DBNull)
                return null;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsInstanceOfType(value))
                return value;
            var inv = CultureInfo.InvariantCulture;
            if (target == typeof(string))
                return value switch
                {
                    DateTime d => d.ToString("yyyy-MM-ddTHH:mm:ss", inv),
                    IFormattable f => f.ToString(null, inv),
                    _ => value.ToString(),
                };
            var text = Convert.ToString(value, inv);
            if (target == typeof(Guid))
                return string.IsNullOrEmpty(text) ? null : Guid.Parse(text);
            if (target == typeof(DateTime))
                return string.IsNullOrEmpty(text) ? null : DateTime.Parse(text, inv, DateTimeStyles.RoundtripKind);
            if (target == typeof(bool) && (text == "+" || text == "-"))
                return text == "+";
            if (value is string && string.IsNullOrEmpty(text))
                return null;
            return Convert.ChangeType(value, target, inv);
        }

        public static T ConvertTo<T>(this object value) => ConvertTo(value, typeof(T)) is T t ? t : default;

        public static long ConvertToLong(this object value) => ConvertTo<long>(value);
    }

    public static class CollectionExtensions
    {
        public static void AddAll<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
                collection.Add(item);
        }

        public static void AddAll<T>(this ICollection<T> collection, params T[] items) => AddAll(collection, (IEnumerable<T>)items);
    }
}
