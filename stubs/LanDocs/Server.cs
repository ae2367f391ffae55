// Stand-in for the LanDocs application server: an in-memory store of rows (IDs unique across all entities),
// queries with constraints, batches (create, update, add file, add version) and the stored procedures the
// exchange scripts call. Everything is computed from the rows it holds.
using System.Data;
using System.Globalization;
using System.Xml.Linq;
using LanDocs.Common.Client.ApiInterfaces;
using LanDocs.Common.Interfaces.CommonTypes.Batches;
using LanDocs.Common.Interfaces.CommonTypes.Utils;
using LanDocs.CommonTypes.ServerTypes;
using LanDocs.Repository;

namespace LanDocs.StandIn
{
    public sealed class Row
    {
        public long Id { get; init; }
        public EntityInfo Entity { get; init; }
        public Dictionary<string, object> Values { get; } = new(StringComparer.OrdinalIgnoreCase);
        public byte[] Content { get; set; }

        public object Get(string name) =>
            Values.TryGetValue(name, out var v) ? v : string.Equals(name, "ID", StringComparison.OrdinalIgnoreCase) ? Id : null;
    }

    public sealed class LanDocsServer : IApplicationInteropService
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly Dictionary<long, Row> _rows = new();
        private long _nextId = 1000;

        public LanDocsServer(Metadata metadata)
        {
            Metadata = metadata;
        }

        public Metadata Metadata { get; }

        /// <summary>The user the scripts run as.</summary>
        public long CurrentUserId { get; set; }

        /// <summary>Loads the metadata (default: Metadata.xml beside the assembly) and, when given, a seed database file.</summary>
        public static LanDocsServer Load(string seedPath = null, string metadataPath = null)
        {
            var server = new LanDocsServer(Metadata.Load(metadataPath));
            if (seedPath != null)
                server.LoadSeed(XDocument.Load(seedPath));
            return server;
        }

        /// <summary>Seed format: &lt;DATABASE currentUser="id"&gt;&lt;ROW entity="E" id="1" Attr="value" content="base64" text="utf-8 text"/&gt;</summary>
        public void LoadSeed(XDocument seed)
        {
            CurrentUserId = (long?)seed.Root.Attribute("currentUser") ?? CurrentUserId;
            foreach (var r in seed.Root.Elements("ROW"))
            {
                var values = r.Attributes().Where(a => a.Name.LocalName is not ("entity" or "id" or "content" or "text"))
                    .ToDictionary(a => a.Name.LocalName, a => (object)a.Value);
                var id = Insert(Entity((string)r.Attribute("entity")), values, (long?)r.Attribute("id"));
                if (r.Attribute("content") != null)
                    _rows[id].Content = Convert.FromBase64String((string)r.Attribute("content"));
                if (r.Attribute("text") != null)
                    _rows[id].Content = System.Text.Encoding.UTF8.GetBytes((string)r.Attribute("text"));
            }
        }

        public EntityInfo Entity(string name) =>
            Metadata.GetEntity(name) as EntityInfo ?? throw new ArgumentException($"Сущность {name} не найдена");

        public Row Find(long id) => _rows.TryGetValue(id, out var r) ? r : null;

        /// <summary>Rows of the entity and of its successors.</summary>
        public IEnumerable<Row> Rows(string entityName)
        {
            var entity = Entity(entityName);
            return _rows.Values.Where(r => entity.Covers(r.Entity)).OrderBy(r => r.Id);
        }

        public Row FindByUid(string entityName, Guid uid) => Rows(entityName).FirstOrDefault(r => Same(r.Get("UID"), uid));

        #region Values

        /// <summary>Converts a value to the stored form of the attribute's data type; references become IDs.</summary>
        public object ToStored(EntityInfo entity, string name, object value)
        {
            if (value == null || value is DBNull)
                return null;
            var attr = entity.GetAttribute(name);
            switch (attr?.Type)
            {
                case null:
                    return value;
                case DataTypes.String:
                    return CommonTools.ConvertTo(value, typeof(string));
                case DataTypes.Integer:
                    return value is bool b ? (b ? 1L : 0L) : CommonTools.ConvertTo(value, typeof(long));
                case DataTypes.Date:
                case DataTypes.DateTime:
                    return CommonTools.ConvertTo(value, typeof(DateTime));
                case DataTypes.Guid:
                    return CommonTools.ConvertTo(value, typeof(Guid));
                case DataTypes.Binary:
                    return value as byte[] ?? Convert.FromBase64String(value.ToString());
                default:
                    return ResolveReference((ReferenceAttributeInfo)attr, value);
            }
        }

        private object ResolveReference(ReferenceAttributeInfo attr, object value)
        {
            if (value is long or int or short)
                return Convert.ToInt64(value, Inv);
            var text = Convert.ToString(value, Inv);
            if (string.IsNullOrEmpty(text))
                return null;
            if (long.TryParse(text, NumberStyles.Integer, Inv, out var id))
                return id;
            if (Guid.TryParse(text, out var uid))
                return (attr.Entity == null ? _rows.Values.FirstOrDefault(r => Same(r.Get("UID"), uid)) : FindByUid(attr.Entity.Name, uid))?.Id;
            throw new ArgumentException($"Значение [{text}] ссылки {attr} не является идентификатором");
        }

        public static string Text(object value) => CommonTools.ConvertTo(value, typeof(string)) as string;

        public static bool Same(object x, object y) =>
            x == null || y == null ? x == null && y == null : string.Equals(Text(x), Text(y), StringComparison.OrdinalIgnoreCase);

        #endregion

        #region Writes

        public long Insert(EntityInfo entity, IDictionary<string, object> values, long? id = null)
        {
            var row = new Row { Id = id ?? _nextId++, Entity = entity };
            _nextId = Math.Max(_nextId, row.Id + 1);
            foreach (var kv in values)
            {
                if (kv.Key.Equals("ID", StringComparison.OrdinalIgnoreCase) && entity.GetAttribute("ID") == null)
                    continue;
                row.Values[kv.Key] = ToStored(entity, kv.Key, kv.Value);
            }
            if (entity.GetAttribute("UID") != null && row.Get("UID") == null)
                row.Values["UID"] = Guid.NewGuid();
            _rows.Add(row.Id, row);
            return row.Id;
        }

        public void Update(Row row, IDictionary<string, object> values)
        {
            foreach (var kv in values.Where(kv => !kv.Key.Equals("ID", StringComparison.OrdinalIgnoreCase)))
                row.Values[kv.Key] = ToStored(row.Entity, kv.Key, kv.Value);
        }

        /// <summary>
        /// Registers a document card: the journal gives it the next registration number and its name; the
        /// registration date defaults to now, the state to 1 and the creator to the current user.
        /// </summary>
        public long RegisterDocument(EntityInfo entity, IDictionary<string, object> values)
        {
            var id = Insert(entity, values);
            var row = _rows[id];
            var journal = row.Get("JournalID") is long journalId ? Find(journalId) : null;
            if (journal != null)
            {
                row.Values["JournalName"] = journal.Get("Name");
                if (string.IsNullOrEmpty(Text(row.Get("RegistrationNumber"))))
                    row.Values["RegistrationNumber"] = Rows("DOCUMENT").Count(r => Same(r.Get("JournalID"), journal.Id)).ToString(Inv);
            }
            if (row.Get("RegistrationDate") == null)
                row.Values["RegistrationDate"] = DateTime.Now.Date;
            if (row.Get("State") == null)
                row.Values["State"] = 1L;
            if (row.Get("CreatorID") == null)
                row.Values["CreatorID"] = CurrentUserId;
            return id;
        }

        public BatchResult ExecuteBatch(BatchRequest request)
        {
            var result = new BatchResult();
            var local = new Dictionary<long, long>();
            foreach (var op in request.Operations)
            {
                var (id, entity) = op switch
                {
                    CreateOperation c => (Insert(Entity(c.EntityName), Merge(c.Members, c.SystemMembers, local)), c.EntityName),
                    UpdateOperation u => (UpdateOrInsert(Entity(u.EntityName), Merge(u.Members, u.SystemMembers, local)), u.EntityName),
                    AddFileOperation f => (AddFile(f, request), "DOCUMENTFILE"),
                    AddVersionOperation v => (AddVersion(v, request), "VERSION"),
                    null => throw new ArgumentNullException(nameof(request), "Пустая операция в пакете операций"),
                    _ => throw new NotSupportedException(op.GetType().Name),
                };
                local[op.LocalID] = id;
                result.Results.Add(new BatchOperationResult { LocalID = op.LocalID, Result = id, ResultEx = id, Tag = entity });
            }
            return result;
        }

        private static Dictionary<string, object> Merge(Dictionary<string, object> members, Dictionary<string, object> system, Dictionary<long, long> local)
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in (members ?? new()).Concat(system ?? new()))
                values[kv.Key == "UIDEdit" ? "UID" : kv.Key] = kv.Value is string s && s.StartsWith(BatchOperation.LocalRefPrefix)
                    ? local[long.Parse(s.Substring(BatchOperation.LocalRefPrefix.Length), Inv)]
                    : kv.Value;
            return values;
        }

        /// <summary>An update names its row by ID; without an ID the row is found by the entity's keys, and created when absent.</summary>
        private long UpdateOrInsert(EntityInfo entity, Dictionary<string, object> values)
        {
            Row row;
            if (values.TryGetValue("ID", out var id) && id != null)
                row = Find(Convert.ToInt64(id, Inv)) ?? throw new ArgumentException($"Объект {id} не найден");
            else
            {
                var keys = entity.Keys;
                row = keys.Count == 0 ? null : Rows(entity.Name).FirstOrDefault(r => keys.All(k =>
                    Same(r.Get(k.Name), ToStored(entity, k.Name, values.GetValueOrDefault(k.Name)))));
                if (row == null)
                    return Insert(entity, values);
            }
            Update(row, values);
            return row.Id;
        }

        private long AddFile(AddFileOperation f, BatchRequest request)
        {
            var doc = Find(f.DocumentId) ?? throw new ArgumentException($"Документ {f.DocumentId} не найден");
            var number = Rows("DOCUMENTFILE").Where(r => Same(r.Get("DocumentID"), doc.Id))
                .Select(r => r.Get("FileNumber").ConvertToLong()).DefaultIfEmpty(0).Max() + 1;
            var id = Insert(Entity("DOCUMENTFILE"), new Dictionary<string, object>
            {
                { "DocumentID", doc.Id }, { "FileType", f.FileTypeId }, { "Name", f.Name }, { "FileGlobalID", f.FileGlobalID },
                { "FileNumber", number }, { "VerN", 1 }, { "FileExtension", Path.GetExtension(f.Name ?? "").TrimStart('.') },
            });
            _rows[id].Content = Content(request, f.ContentID);
            return id;
        }

        private long AddVersion(AddVersionOperation v, BatchRequest request)
        {
            var file = Find(v.FileId) ?? throw new ArgumentException($"Файл {v.FileId} не найден");
            var verN = Rows("VERSION").Where(r => Same(r.Get("DocumentID"), file.Get("DocumentID")) && Same(r.Get("FileNumber"), file.Get("FileNumber")))
                .Select(r => r.Get("VerN").ConvertToLong()).DefaultIfEmpty(0).Max() + 1;
            var id = Insert(Entity("VERSION"), new Dictionary<string, object>
            {
                { "DocumentID", file.Get("DocumentID") }, { "FILE", file.Id }, { "FileNumber", file.Get("FileNumber") }, { "VerN", verN },
                { "Name", file.Get("Name") }, { "FileExtension", file.Get("FileExtension") }, { "FileGlobalID", file.Get("FileGlobalID") },
                { "FileType", file.Get("FileType") },
            });
            _rows[id].Content = Content(request, v.ContentID);
            return id;
        }

        private static byte[] Content(BatchRequest request, int contentId) =>
            (request.MultiStream ?? throw new ArgumentException("Пакет операций не содержит потока контента")).Read(contentId);

        #endregion

        #region Reads

        public DataSet LoadObjectsList(string objectType, int startIndex = 0, int count = -1, GroupAttributes group = GroupAttributes.Null,
            string[] attributes = null, IConstraint constraint = null, Dictionary<string, ChildLoadMode> childLoadModes = null,
            GetListOptions options = GetListOptions.None)
        {
            var ds = new DataSet();
            if (Metadata.GetEntity(objectType) is not EntityInfo entity)
                return ds;
            var names = new[] { "ID" }.Concat(attributes ?? entity.AllAttributes.Select(a => a.Name)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var table = ds.Tables.Add(objectType);
            foreach (var name in names)
                table.Columns.Add(name, typeof(object));
            var rows = Rows(entity.Name).Where(r => Match(r, constraint)).Skip(Math.Max(startIndex, 0));
            foreach (var row in count >= 0 ? rows.Take(count) : rows)
                table.Rows.Add(names.Select(n => row.Get(n) ?? DBNull.Value).ToArray());
            return ds;
        }

        public DataSet LoadObjectsList(string objectType, int startIndex, int count, GroupAttributes group, IConstraint constraints) =>
            LoadObjectsList(objectType, startIndex, count, group, null, constraints);

        public bool Match(Row row, IConstraint constraint)
        {
            switch (constraint)
            {
                case null:
                    return true;
                case GroupConstraint g:
                    return g.Group == ConstraintGroups.Or ? g.Constraints.Any(c => Match(row, c)) : g.Constraints.All(c => Match(row, c));
                case AttributeConstraint a:
                    var actual = row.Get(a.AttributeName);
                    if (a.Operation == ConstraintOperations.IsNotNull)
                        return actual != null;
                    var same = Same(actual, ToStored(row.Entity, a.AttributeName, a.Value));
                    return a.Operation == ConstraintOperations.NotEqual ? !same : same;
                default:
                    throw new NotSupportedException(constraint.GetType().Name);
            }
        }

        public string GetObjectTypeName(long id) => Find(id)?.Entity.Type;

        public MethodResult CallMethod(string entityName, string methodName, Dictionary<string, object> parameters)
        {
            switch ($"{entityName}.{methodName}".ToUpperInvariant())
            {
                case "SESSION.CREATEVIRTUALSESSION":
                    return new MethodResult { ReturnValue = Insert(Entity("SESSION"), parameters) };
                case "DOCUMENT.DORRENOR_SP_GETNODEBYMAIL":
                    return new MethodResult { TableResult = MailNode(Convert.ToInt64(parameters["pMailID"], Inv)) };
                case "DOCUMENT.DORRENOR_SP2_LDEXCHANGE_MAPPINGATTRIBUTES":
                    var table = new DataTable();
                    foreach (var c in new[] { "SourceAttribute", "DestAttribute", "Mode" })
                        table.Columns.Add(c, typeof(object));
                    foreach (var r in Rows("DORRENOR_LDEXCHANGE_MAPATTR").Where(r =>
                                 Same(r.Get("SourceEntityName"), parameters["pSourceEntityName"]) && Same(r.Get("DestEntityName"), parameters["pDestEntityName"])))
                        table.Rows.Add(r.Get("SourceAttribute") ?? DBNull.Value, r.Get("DestAttribute") ?? DBNull.Value, r.Get("Mode"));
                    return new MethodResult { TableResult = table };
                default:
                    throw new NotSupportedException($"Метод {entityName}.{methodName} не поддерживается");
            }
        }

        /// <summary>The whole mail tree of the mail: its root and every mail under it (rows ID, ParentID).</summary>
        private DataTable MailNode(long mailId)
        {
            var table = new DataTable();
            table.Columns.Add("ID", typeof(object));
            table.Columns.Add("ParentID", typeof(object));
            var root = Find(mailId) ?? throw new ArgumentException($"Сообщение {mailId} не найдено");
            while (root.Get("ParentID") is long parentId && Find(parentId) is { } parent)
                root = parent;
            var queue = new Queue<Row>(new[] { root });
            while (queue.Count > 0)
            {
                var mail = queue.Dequeue();
                table.Rows.Add(mail.Id, mail.Get("ParentID") ?? DBNull.Value);
                foreach (var child in Rows("INSTRUCTION").Where(r => Same(r.Get("ParentID"), mail.Id)))
                    queue.Enqueue(child);
            }
            return table;
        }

        #endregion
    }
}
