// Stand-in for the LanDocs API: business-object, interop, description-helper and exchange-host contracts.
using System.Data;
using System.Xml.Linq;
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.Common.Client.ApiInterfaces;
using LanDocs.Common.Exchange.DataContracts;
using LanDocs.Common.Exchange.Enums;
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Exchange.Script.Common.Filters;
using LanDocs.Common.Exchange.Script.Common.Interfaces;
using LanDocs.Common.Interfaces.CommonTypes.Batches;
using LanDocs.CommonTypes;
using LanDocs.CommonTypes.ServerTypes;
using LanDocs.Repository;
using LanDocs.Repository.Interfaces;

namespace LanDocs.BusinessObjects.Interfaces
{
    public interface ILoadable
    {
        void LoadGeneric();
        void LoadGeneric(GroupAttributes group, params string[] attributes);
    }

    public interface IIdentifiableObject
    {
        long ID { get; }
    }

    public interface IAttributeValues
    {
        object this[string name] { get; set; }
        string GetString(string name);
        long GetLong(string name);
        Guid? GetGuid(string name);
        bool Contains(string name);
        IList<long> GetManyChild(string name);
    }

    public interface IBusinessObject : ILoadable
    {
        T Attr<T>(string name, bool throwIfAbsent = false);
        IAttributeValues Attributes { get; }
        IEntity Entity { get; }
        IIdentifiableBusinessObject GetReference(string name);
    }

    public interface IIdentifiableBusinessObject : IBusinessObject, IIdentifiableObject
    {
        string ObjectType { get; }
    }

    public interface IFile : IIdentifiableBusinessObject
    {
    }

    public interface IFileList : IEnumerable<IFile>, ILoadable
    {
    }

    public interface IObjectList : IEnumerable<IBusinessObject>, ILoadable
    {
        IEnumerable<IAttributeValues> SelectMembers(string[] members);
        IEnumerable<IBusinessObject> Eq(string attributeName, object value);
        void Load(string group, IConstraint constraint);
    }

    public interface IObjectListContainer
    {
        IObjectList this[string name] { get; }
    }

    public interface IDocument : IIdentifiableBusinessObject
    {
        IFileList Files { get; }
        IIdentifiableObject Journal { get; }
        IObjectList List(string childName);
    }

    public interface IJournal : IIdentifiableBusinessObject
    {
    }

    public interface IVocabularies : IObjectListContainer
    {
        IEnumerable<string> GetVocabulriesNamesByEntityNames(string[] entityNames);
        IObjectList List(string name, GroupAttributes group);
    }
}

namespace LanDocs.Common.Client.ApiInterfaces
{
    public interface ILog
    {
        void Debug(object message);
        void DebugFormat(string format, params object[] args);
        void Info(object message);
        void InfoFormat(string format, params object[] args);
        void Warn(object message);
        void WarnFormat(string format, params object[] args);
        void Error(object message);
        void ErrorFormat(string format, params object[] args);
    }

    public class MethodResult
    {
        public DataTable TableResult { get; set; }
        public object ReturnValue { get; set; }
    }

    public interface IApplicationInteropService
    {
        DataSet LoadObjectsList(string objectType, int startIndex = 0, int count = -1, GroupAttributes group = GroupAttributes.Null,
            string[] attributes = null, IConstraint constraint = null, Dictionary<string, ChildLoadMode> childLoadModes = null,
            GetListOptions options = GetListOptions.None);

        DataSet LoadObjectsList(string objectType, int startIndex, int count, GroupAttributes group, IConstraint constraints);

        BatchResult ExecuteBatch(BatchRequest request);

        string GetObjectTypeName(long id);

        MethodResult CallMethod(string entityName, string methodName, Dictionary<string, object> parameters);
    }

    public interface ICurrentUser
    {
        long UserID { get; }
        string Name { get; }
    }

    public interface IObjectManager
    {
        IBusinessObject GetBusinessObject(long id, string entityName);
        IBusinessObject GetBusinessObject(CompoundKey key, string entityName);
        ICurrentUser CurrentUser { get; }
        IVocabularies Vocabularies { get; }
    }
}

namespace LanDocs.Common.Exchange.DataContracts
{
    public class AbonentInfo
    {
        public string Description { get; set; }
        public bool IsMain { get; set; }
    }

    /// <summary>An exchange participant (a LanDocs installation) and the departments it serves.</summary>
    public class AbonentData
    {
        public Guid Uid { get; set; }
        public AbonentInfo Info { get; set; } = new();
        public List<Guid> Departments { get; set; } = new();
    }

    public class AbonentReceiver
    {
        public Guid Uid { get; set; }
    }

    public class AbonentInfoResult
    {
        public AbonentData Abonent { get; set; }
        public IEnumerable<AbonentReceiver> Receivers { get; set; }
    }
}

namespace LanDocs.Common.Exchange.Filters.Abonent
{
    public class AbonentFilter
    {
        public Guid Uid { get; private set; }

        public static AbonentFilter UidFilter(Guid uid) => new() { Uid = uid };
    }
}

namespace LanDocs.Common.Exchange.Enums
{
    public enum PacketKind
    {
        OutgoingDocs,
    }

    public enum ReceiptType
    {
        Positive,
        Negative,
    }
}

namespace LanDocs.Common.Objects
{
    public class ExchangePacketAbonentData
    {
        public XDocument Document { get; set; }
        public PacketKind PacketType { get; set; }
        public string Tag { get; set; }
        public IPacketFiles Files { get; set; }
        public int Priority { get; set; }
        public Guid PacketUid { get; set; }
        public AbonentData Sender { get; set; }
        public List<AbonentData> Abonents { get; set; } = new();
    }
}

namespace LanDocs.Common.Exchange.Script.Executor.Interfaces
{
    public class EnvelopeSender
    {
        public Guid Uid { get; set; }
    }

    public interface IEnvelopeHelper
    {
        EnvelopeSender Sender { get; }
    }

    public interface IJournals
    {
        IJournal this[long id] { get; }
    }

    public interface IExchangeScriptHost
    {
        IApplicationInteropService InteropService { get; }
        IObjectManager ObjectManager { get; }
        IRepository Repository { get; }
        IExchangeData ExchangeService { get; }
        ILog Logger { get; }
        IJournals Journals { get; }
        IIdentifiableBusinessObject GetReadOnlyObject(string entityName, long id);
        MethodResult CallMethod(string entityName, string methodName, Dictionary<string, object> parameters);
    }

    public interface IDescriptionHelper
    {
        List<ExchangeObject> GetObjects(params ObjectFilter[] filters);
        XDocument Document { get; }
        IPacketFiles Files { get; }

        void AddHeaderParameter(string name, string value);
        string GetHeaderParameter(string name);

        void AddObject(ExchangeObject obj);
        void AddObject(long id, string entityName = null, string[] attributes = null, string[] childs = null, ObjectFlags flags = ObjectFlags.None);
        void AddObject(IEnumerable<Tuple<string, long>> keys, string entityName, string[] attributes = null, string[] childs = null, ObjectFlags flags = ObjectFlags.None);
        void AddObject(CompoundKey key, string entityName, string[] attributes = null);
        void AddObjectField(IEnumerable<ExchangeObjectField> fields, params ObjectFilter[] filters);
        void AddObjectChildField(IEnumerable<ExchangeObjectSimpleField> fields, params ObjectFilter[] filters);
        void UpdateObjectChildField(string childName, Guid oldValue, Guid newValue, params ObjectFilter[] filters);
        void RemoveObjectField(string fieldName, params ObjectFilter[] filters);
        void RemoveObjectReferenceField(string fieldName, params ObjectFilter[] filters);
        void AddObjectSign(long id, string childName = null, object a = null, object b = null, object c = null, ObjectFlags flags = ObjectFlags.None, bool directoryDependent = false);

        void AddContent(long id, object a = null, object b = null);
        Guid AddContent(Stream content);
        void SetContentName(Guid contentUid, string name);
        void MapObjectToContent(Guid objectUid, Guid contentUid);
        void RemoveContent(long id, bool flag);
        Guid? GetObjectContent(ExchangeObject obj);
        string GetContentName(Guid contentUid);

        IDocument CreateDocumentObject(ExchangeObject obj);
        void UpdateObject(IDocument document);
        long RegisterObject(IDocument document);

        IEnumerable<ExchangeObject> GetObjectSigns(ExchangeObject obj);
        ExchangeObject GetSignOperation(ExchangeObject sign);
        object GetSignContent(ExchangeObject sign);
    }
}
