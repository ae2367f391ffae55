// Stand-in for the LanDocs API: business objects, object lists, vocabularies and the object manager, as live
// views over the rows of the in-memory server.
using System.Collections;
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.Common.Client.ApiInterfaces;
using LanDocs.Common.Interfaces.CommonTypes.Utils;
using LanDocs.CommonTypes;
using LanDocs.CommonTypes.ServerTypes;
using LanDocs.Repository;

namespace LanDocs.StandIn
{
    /// <summary>
    /// A business object: a view of one row (or, before registration, of pending values). Every read goes to the
    /// row, so loading attribute groups has nothing to do.
    /// </summary>
    public sealed class BusinessObject : IDocument, IFile, IJournal, IObjectListContainer, IAttributeValues
    {
        private readonly LanDocsServer _server;
        private EntityInfo _entity;

        public BusinessObject(LanDocsServer server, EntityInfo entity, long id, Dictionary<string, object> pending = null)
        {
            _server = server;
            _entity = server.Find(id)?.Entity ?? entity;
            ID = id;
            Pending = pending;
        }

        public long ID { get; private set; }

        /// <summary>Values not yet written to the server (a document made from a description object).</summary>
        public Dictionary<string, object> Pending { get; private set; }

        public IEntity Entity => _entity;
        public string ObjectType => _entity.Type;
        public IAttributeValues Attributes => this;

        internal void Bind(long id)
        {
            ID = id;
            _entity = _server.Find(id).Entity;
            Pending = null;
        }

        private object Read(string name)
        {
            if (Pending != null && Pending.TryGetValue(name, out var value))
                return value;
            return _server.Find(ID)?.Get(name) ?? (ID != 0 && name.Equals("ID", StringComparison.OrdinalIgnoreCase) ? ID : null);
        }

        public T Attr<T>(string name, bool throwIfAbsent = false)
        {
            if (throwIfAbsent && _entity.GetAttribute(name) == null && !name.Equals("ID", StringComparison.OrdinalIgnoreCase) && Read(name) == null)
                throw new ArgumentException($"Атрибут {name} отсутствует у объекта {_entity.Name}/{ID}");
            return CommonTools.ConvertTo(Read(name), typeof(T)) is T t ? t : default;
        }

        public IIdentifiableBusinessObject GetReference(string name) =>
            Read(name) is { } value && _server.ToStored(_entity, name, value) is long id && _server.Find(id) is { } row
                ? new BusinessObject(_server, row.Entity, id)
                : null;

        public void LoadGeneric()
        {
        }

        public void LoadGeneric(GroupAttributes group, params string[] attributes)
        {
        }

        object IAttributeValues.this[string name]
        {
            get => Read(name);
            set
            {
                if (Pending != null)
                    Pending[name] = value;
                else
                    _server.Update(_server.Find(ID), new Dictionary<string, object> { { name, value } });
            }
        }

        public string GetString(string name) => Attr<string>(name);
        public long GetLong(string name) => Attr<long>(name);
        public Guid? GetGuid(string name) => Attr<Guid?>(name);
        public bool Contains(string name) => _entity.GetAttribute(name) != null || _entity.GetChild(name) != null;

        public IList<long> GetManyChild(string name)
        {
            switch (_entity.GetChild(name))
            {
                case One2ManyChildInfo one:
                    return _server.Rows(one.Entity.Name).Where(r => LanDocsServer.Same(r.Get(one.OwnerRef), ID)).Select(r => r.Id).ToList();
                case Many2ManyChild many:
                    return _server.Rows(many.LinkEntity.Name).Where(r => LanDocsServer.Same(r.Get(many.ParentRef.Name), ID))
                        .Select(r => r.Get(many.ToRef.Name)).OfType<long>().ToList();
                default:
                    return null;
            }
        }

        public IFileList Files => Children("FILES");
        public IIdentifiableObject Journal => GetReference("JournalID");
        public IObjectList List(string childName) => Children(childName);

        private ObjectList Children(string childName) => new(_server, () => GetManyChild(childName) ?? new List<long>());

        IObjectList IObjectListContainer.this[string name] => GetManyChild(name) == null ? null : List(name);

        public override string ToString() => $"{_entity.Name}/{ID}";
    }

    /// <summary>A list of business objects, read from the server each time it is enumerated.</summary>
    public sealed class ObjectList : IObjectList, IFileList
    {
        private readonly LanDocsServer _server;
        private readonly Func<IEnumerable<long>> _ids;
        private IConstraint _constraint;

        public ObjectList(LanDocsServer server, Func<IEnumerable<long>> ids)
        {
            _server = server;
            _ids = ids;
        }

        private IEnumerable<BusinessObject> Items() =>
            _ids().Select(_server.Find).Where(r => r != null && _server.Match(r, _constraint)).Select(r => new BusinessObject(_server, r.Entity, r.Id));

        public IEnumerator<IBusinessObject> GetEnumerator() => Items().GetEnumerator();
        IEnumerator<IFile> IEnumerable<IFile>.GetEnumerator() => Items().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items().GetEnumerator();

        public void LoadGeneric()
        {
        }

        public void LoadGeneric(GroupAttributes group, params string[] attributes)
        {
        }

        public void Load(string group, IConstraint constraint) => _constraint = constraint;

        public IEnumerable<IAttributeValues> SelectMembers(string[] members) => Items();

        public IEnumerable<IBusinessObject> Eq(string attributeName, object value) =>
            Items().Where(o => LanDocsServer.Same(o.Attributes[attributeName], value));
    }

    public sealed class CurrentUser : ICurrentUser
    {
        public long UserID { get; init; }
        public string Name { get; init; }
    }

    public sealed class ObjectManager : IObjectManager, IVocabularies
    {
        private readonly LanDocsServer _server;

        public ObjectManager(LanDocsServer server)
        {
            _server = server;
        }

        public IBusinessObject GetBusinessObject(long id, string entityName) =>
            new BusinessObject(_server, _server.Metadata.GetEntity(entityName) as EntityInfo ?? _server.Find(id)?.Entity, id);

        public IBusinessObject GetBusinessObject(CompoundKey key, string entityName) => GetBusinessObject(key.Values.Single(), entityName);

        public ICurrentUser CurrentUser => new CurrentUser
        {
            UserID = _server.CurrentUserId, Name = LanDocsServer.Text(_server.Find(_server.CurrentUserId)?.Get("Name")),
        };

        public IVocabularies Vocabularies => this;

        public IObjectList this[string name] =>
            _server.Metadata.Vocabularies.TryGetValue(name, out var entity) ? new ObjectList(_server, () => _server.Rows(entity).Select(r => r.Id)) : null;

        public IObjectList List(string name, GroupAttributes group) => this[name];

        public IEnumerable<string> GetVocabulriesNamesByEntityNames(string[] entityNames) =>
            _server.Metadata.Vocabularies.Where(v => entityNames.Contains(v.Value, StringComparer.OrdinalIgnoreCase)).Select(v => v.Key).ToList();
    }
}
