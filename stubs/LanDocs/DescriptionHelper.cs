// Stand-in for the LanDocs API: the packet description helper. It holds the description objects, header
// parameters, signatures and content files of one packet, reads and writes a packet folder (description.xml in
// the http://landocs.ru/ExchangeSystem namespace plus the content files) and gives the same data as XML
// through Document. Export calls take rows from the in-memory server; import calls write through it.
using System.Xml.Linq;
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Exchange.Script.Common.Filters;
using LanDocs.Common.Exchange.Script.Common.Interfaces;
using LanDocs.Common.Exchange.Script.Executor.Interfaces;
using LanDocs.Common.Interfaces.CommonTypes.MuitiStream;
using LanDocs.CommonTypes;

namespace LanDocs.StandIn
{
    public sealed class PacketContent
    {
        public Guid Uid { get; init; }
        public string Name { get; set; }
        public byte[] Data { get; init; }
        public Guid? ObjectUid { get; set; }
    }

    public sealed class DescriptionHelper : IDescriptionHelper, IPacketFiles, IStreamProvider
    {
        public static readonly XNamespace Ns = "http://landocs.ru/ExchangeSystem";
        public const string DescriptionFileName = "description.xml";

        private readonly LanDocsServer _server;
        private readonly List<KeyValuePair<string, string>> _header = new();

        public DescriptionHelper(LanDocsServer server)
        {
            _server = server;
        }

        public List<ExchangeObject> Objects { get; } = new();
        public List<ExchangeObject> Signs { get; } = new();
        public List<PacketContent> Contents { get; } = new();
        public DateTime Created { get; set; } = DateTime.Now;

        #region Packet folder and XML

        public static DescriptionHelper Load(LanDocsServer server, string folder) =>
            Parse(server, XDocument.Load(Path.Combine(folder, DescriptionFileName)), name => File.ReadAllBytes(Path.Combine(folder, name)));

        public static DescriptionHelper Parse(LanDocsServer server, XDocument doc, Func<string, byte[]> readContent = null)
        {
            var helper = new DescriptionHelper(server);
            var root = doc.Root;
            if (DateTime.TryParse((string)root.Element(Ns + "CREATED"), out var created))
                helper.Created = created;
            foreach (var p in root.Elements(Ns + "HEADER").Elements(Ns + "PARAMETER"))
                helper.AddHeaderParameter((string)p.Attribute("name"), (string)p.Attribute("value"));
            helper.Objects.AddRange(root.Elements(Ns + "OBJECTS").Elements(Ns + "OBJECT").Select(FromXml));
            helper.Signs.AddRange(root.Elements(Ns + "SIGNS").Elements(Ns + "OBJECT").Select(FromXml));
            foreach (var c in root.Elements(Ns + "CONTENTS").Elements(Ns + "CONTENT"))
                helper.Contents.Add(new PacketContent
                {
                    Uid = Guid.Parse((string)c.Attribute("uid")), Name = (string)c.Attribute("name"),
                    ObjectUid = Guid.TryParse((string)c.Attribute("object"), out var o) ? o : null,
                    Data = readContent?.Invoke((string)c.Attribute("name")) ?? Array.Empty<byte>(),
                });
            return helper;
        }

        public void Save(string folder)
        {
            Directory.CreateDirectory(folder);
            Document.Save(Path.Combine(folder, DescriptionFileName));
            foreach (var c in Contents)
                File.WriteAllBytes(Path.Combine(folder, c.Name), c.Data);
        }

        public XDocument Document => new(new XElement(Ns + "PACKET",
            new XElement(Ns + "CREATED", Created.ToString("yyyy-MM-ddTHH:mm:ss")),
            new XElement(Ns + "HEADER", _header.Select(p => new XElement(Ns + "PARAMETER", new XAttribute("name", p.Key), new XAttribute("value", p.Value ?? "")))),
            new XElement(Ns + "OBJECTS", Objects.Select(ToXml)),
            new XElement(Ns + "SIGNS", Signs.Select(ToXml)),
            new XElement(Ns + "CONTENTS", Contents.Select(c => new XElement(Ns + "CONTENT", new XAttribute("uid", c.Uid), new XAttribute("name", c.Name ?? ""),
                c.ObjectUid == null ? null : new XAttribute("object", c.ObjectUid))))));

        private static string ValueText(object value) => value is byte[] bytes ? Convert.ToBase64String(bytes) : LanDocsServer.Text(value);

        private static XElement ToXml(ExchangeObject o) => new(Ns + "OBJECT",
            new XAttribute("name", o.EntityName ?? ""), o.Uid == null ? null : new XAttribute("uid", o.Uid),
            o.Fields.Select(f => Item("FIELD", f.Name, f.Value)),
            o.References.Select(r => Item("REFERENCE", r.Name, r.Value, new XAttribute("entity", r.EntityName ?? ""))),
            o.Childs.Select(c => Item("CHILD", c.Name, c.Value)));

        private static XElement Item(string kind, string name, object value, XAttribute extra = null) =>
            new(Ns + kind, new XAttribute("name", name ?? ""), extra, value == null ? null : new XAttribute("value", ValueText(value)));

        private static ExchangeObject FromXml(XElement e)
        {
            var entity = (string)e.Attribute("name");
            return new ExchangeObject
            {
                EntityName = entity,
                Uid = Guid.TryParse((string)e.Attribute("uid"), out var uid) ? uid : null,
                Fields = e.Elements(Ns + "FIELD").Select(f => new ExchangeObjectField
                    { Name = (string)f.Attribute("name"), Value = (string)f.Attribute("value"), OwnerEntityName = entity }).ToList(),
                References = e.Elements(Ns + "REFERENCE").Select(f => new ExchangeObjectReferenceField
                    { Name = (string)f.Attribute("name"), Value = (string)f.Attribute("value"), EntityName = (string)f.Attribute("entity"), OwnerEntityName = entity }).ToList(),
                Childs = e.Elements(Ns + "CHILD").Select(f => new ExchangeObjectSimpleField
                    { Name = (string)f.Attribute("name"), Value = (string)f.Attribute("value") }).ToList(),
            };
        }

        #endregion

        #region Header

        public void AddHeaderParameter(string name, string value)
        {
            _header.RemoveAll(p => p.Key == name);
            _header.Add(new KeyValuePair<string, string>(name, value));
        }

        public string GetHeaderParameter(string name) => _header.FirstOrDefault(p => p.Key == name).Value;

        #endregion

        #region Objects

        public List<ExchangeObject> GetObjects(params ObjectFilter[] filters) =>
            Objects.Where(o => filters.All(f => f.IsMatch(o))).ToList();

        public void AddObject(ExchangeObject obj) => Objects.Add(obj);

        /// <summary>UID of a row; rows of entities without a UID get one made from their ID.</summary>
        private static Guid UidOf(Row row) => row.Get("UID") is Guid g ? g : new Guid(0, 0, 0, BitConverter.GetBytes(row.Id));

        /// <summary>An exchange object made from a row: plain attributes as fields, references as the UIDs of their targets.</summary>
        private ExchangeObject Export(Row row, string[] attributes = null)
        {
            var obj = new ExchangeObject { EntityName = row.Entity.Name, Uid = UidOf(row) };
            foreach (var attr in row.Entity.AllAttributes.Where(a => !a.Calculated && (attributes == null || attributes.Contains(a.Name, StringComparer.OrdinalIgnoreCase))))
            {
                var value = row.Get(attr.Name);
                if (value == null)
                    continue;
                if (attr is ReferenceAttributeInfo reference)
                {
                    var target = value is long id ? _server.Find(id) : null;
                    obj.References.Add(new ExchangeObjectReferenceField
                    {
                        Name = attr.Name, EntityName = target?.Entity.Name ?? reference.Entity?.Name, OwnerEntityName = row.Entity.Name,
                        Value = target == null ? value : UidOf(target),
                    });
                }
                else
                    obj.Fields.Add(new ExchangeObjectField { Name = attr.Name, Value = ValueText(value), OwnerEntityName = row.Entity.Name });
            }
            return obj;
        }

        private Row Required(long id) => _server.Find(id) ?? throw new ArgumentException($"Объект {id} не найден");

        public void AddObject(long id, string entityName = null, string[] attributes = null, string[] childs = null, ObjectFlags flags = ObjectFlags.None)
        {
            // Entities that keep the ID of another object in their own ID attribute (rights) are added by that ID.
            if (entityName != null && _server.Metadata.GetEntity(entityName)?.GetAttribute("ID") != null)
            {
                foreach (var r in _server.Rows(entityName).Where(r => LanDocsServer.Same(r.Get("ID"), id)).ToList())
                    AddRow(r, attributes, null, flags);
                return;
            }
            AddRow(Required(id), attributes, childs, flags);
        }

        private void AddRow(Row row, string[] attributes, string[] childs, ObjectFlags flags)
        {
            var uid = UidOf(row);
            var obj = Objects.FirstOrDefault(o => o.Uid == uid);
            if (obj == null)
                Objects.Add(obj = Export(row, attributes));
            foreach (var child in childs ?? Array.Empty<string>())
                foreach (var childId in new BusinessObject(_server, row.Entity, row.Id).GetManyChild(child) ?? new List<long>())
                {
                    var childRow = Required(childId);
                    if (!obj.Childs.Any(c => c.Name == child && LanDocsServer.Same(c.Value, UidOf(childRow))))
                        obj.Childs.Add(new ExchangeObjectSimpleField { Name = child, Value = UidOf(childRow) });
                    if (flags.HasFlag(ObjectFlags.Recursive))
                        AddRow(childRow, null, null, flags);
                }
        }

        public void AddObject(IEnumerable<Tuple<string, long>> keys, string entityName, string[] attributes = null, string[] childs = null, ObjectFlags flags = ObjectFlags.None)
        {
            var row = _server.Rows(entityName).FirstOrDefault(r => keys.All(k => LanDocsServer.Same(r.Get(k.Item1), k.Item2)))
                      ?? throw new ArgumentException($"Объект {entityName} не найден по ключу {string.Join(", ", keys)}");
            AddRow(row, attributes, childs, flags);
        }

        public void AddObject(CompoundKey key, string entityName, string[] attributes = null) =>
            AddObject(_server.Entity(entityName).Keys.Zip(key.Values, (k, v) => Tuple.Create(k.Name, v)).ToList(), entityName, attributes);

        public void AddObjectField(IEnumerable<ExchangeObjectField> fields, params ObjectFilter[] filters)
        {
            foreach (var obj in GetObjects(filters))
                foreach (var field in fields)
                    obj.Fields.Add(new ExchangeObjectField { Name = field.Name, Value = field.Value, OwnerEntityName = field.OwnerEntityName ?? obj.EntityName });
        }

        public void AddObjectChildField(IEnumerable<ExchangeObjectSimpleField> fields, params ObjectFilter[] filters)
        {
            foreach (var obj in GetObjects(filters))
                obj.Childs.AddRange(fields.Select(f => new ExchangeObjectSimpleField(f)));
        }

        public void UpdateObjectChildField(string childName, Guid oldValue, Guid newValue, params ObjectFilter[] filters)
        {
            foreach (var obj in GetObjects(filters))
            {
                var child = obj.Childs.FirstOrDefault(c => c.Name == childName && LanDocsServer.Same(c.Value, oldValue));
                if (child != null)
                    child.Value = newValue;
                else
                    obj.Childs.Add(new ExchangeObjectSimpleField { Name = childName, Value = newValue });
            }
        }

        public void RemoveObjectField(string fieldName, params ObjectFilter[] filters)
        {
            foreach (var obj in GetObjects(filters))
                obj.Fields.RemoveAll(f => f.Name == fieldName);
        }

        public void RemoveObjectReferenceField(string fieldName, params ObjectFilter[] filters)
        {
            foreach (var obj in GetObjects(filters))
                obj.References.RemoveAll(f => f.Name == fieldName);
        }

        #endregion

        #region Signatures

        /// <summary>Adds the stored signatures of an object, the operations that made them and those operations' signatures.</summary>
        public void AddObjectSign(long id, string childName = null, object a = null, object b = null, object c = null, ObjectFlags flags = ObjectFlags.None, bool directoryDependent = false)
        {
            foreach (var sign in _server.Rows("OBJECTESIGN").Where(r => LanDocsServer.Same(r.Get("Object"), id)).ToList())
            {
                if (!Signs.Any(s => s.Uid == UidOf(sign)))
                    Signs.Add(Export(sign));
                if (sign.Get("Operation") is not long operationId || _server.Find(operationId) == null)
                    continue;
                AddRow(Required(operationId), null, null, ObjectFlags.None);
                foreach (var operationSign in _server.Rows("OPERATIONESIGN").Where(r => LanDocsServer.Same(r.Get("Operation"), operationId)).ToList())
                    AddRow(operationSign, null, null, ObjectFlags.None);
            }
        }

        public IEnumerable<ExchangeObject> GetObjectSigns(ExchangeObject obj) =>
            Signs.Where(s => s.References.Any(r => r.Name == "Object" && LanDocsServer.Same(r.Value, obj.Uid))).ToList();

        public ExchangeObject GetSignOperation(ExchangeObject sign)
        {
            var operation = sign.References.FirstOrDefault(r => r.Name == "Operation")?.Value;
            return Objects.FirstOrDefault(o => LanDocsServer.Same(o.Uid, operation));
        }

        public object GetSignContent(ExchangeObject sign) =>
            sign.Fields.FirstOrDefault(f => f.Name == "Sign")?.Value is string text ? Convert.FromBase64String(text) : null;

        #endregion

        #region Contents

        /// <summary>Adds a file or version to the packet: its object and its content.</summary>
        public void AddContent(long id, object a = null, object b = null)
        {
            var row = Required(id);
            var uid = UidOf(row);
            AddRow(row, null, null, ObjectFlags.None);
            var name = $"{row.Id}.{LanDocsServer.Text(row.Get("Name")) ?? "content"}";
            Contents.Add(new PacketContent
            {
                Uid = Guid.NewGuid(), Name = name, ObjectUid = uid,
                Data = row.Content ?? throw new InvalidOperationException($"Объект {id} не имеет контента"),
            });
        }

        public Guid AddContent(Stream content)
        {
            using var ms = new MemoryStream();
            content.CopyTo(ms);
            var item = new PacketContent { Uid = Guid.NewGuid(), Data = ms.ToArray() };
            Contents.Add(item);
            return item.Uid;
        }

        public void SetContentName(Guid contentUid, string name) => Contents.Single(c => c.Uid == contentUid).Name = name;

        public void MapObjectToContent(Guid objectUid, Guid contentUid) => Contents.Single(c => c.Uid == contentUid).ObjectUid = objectUid;

        public void RemoveContent(long id, bool flag)
        {
            var uid = UidOf(Required(id));
            Contents.RemoveAll(c => c.ObjectUid == uid);
        }

        public Guid? GetObjectContent(ExchangeObject obj) => Contents.FirstOrDefault(c => c.ObjectUid == obj.Uid)?.Uid;

        public string GetContentName(Guid contentUid) => Contents.FirstOrDefault(c => c.Uid == contentUid)?.Name;

        public IPacketFiles Files => this;
        public IEnumerable<string> FileNames => Contents.Select(c => c.Name).ToList();
        public IStreamProvider Provider => this;

        private PacketContent ByName(string fileName) =>
            Contents.FirstOrDefault(c => string.Equals(c.Name, fileName, StringComparison.OrdinalIgnoreCase))
            ?? Contents.FirstOrDefault(c => string.Equals(Path.GetFileName(c.Name), fileName, StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException($"Файл {fileName} отсутствует в пакете");

        public Stream GetFileStream(string fileName) => new MemoryStream(ByName(fileName).Data, false);

        public int IndexOf(string fileName) => Contents.IndexOf(ByName(fileName));

        public Stream Open(int contentId) => new MemoryStream(Contents[contentId].Data, false);

        #endregion

        #region Documents

        /// <summary>A document card made from a description object; it is bound to the stored card with the same UID, if there is one.</summary>
        public IDocument CreateDocumentObject(ExchangeObject obj)
        {
            var entity = _server.Entity(obj.EntityName);
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in obj.Fields)
                values[f.Name] = f.Value;
            foreach (var r in obj.References)
                values[r.Name] = r.Value;
            var uid = Guid.TryParse(values.GetValueOrDefault("UID")?.ToString(), out var u) ? u : obj.Uid;
            var existing = uid == null ? null : _server.FindByUid(entity.Name, uid.Value);
            return new BusinessObject(_server, entity, existing?.Id ?? 0, values);
        }

        public void UpdateObject(IDocument document)
        {
            var bo = (BusinessObject)document;
            _server.Update(Required(bo.ID), bo.Pending ?? new());
            bo.Bind(bo.ID);
        }

        public long RegisterObject(IDocument document)
        {
            var bo = (BusinessObject)document;
            var id = _server.RegisterDocument((EntityInfo)bo.Entity, bo.Pending ?? new());
            bo.Bind(id);
            return id;
        }

        #endregion
    }
}
