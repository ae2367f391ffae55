using LanDocs.Common.Exchange.DataContracts;
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Exchange.Script.Common.Filters;
using LanDocs.Common.Exchange.Script.Executor.Export;
using LanDocs.Common.Exchange.Script.Executor.Import;
using LanDocs.Common.Objects;
using LanDocs.StandIn;
using VALRETRA.Common.Helpers.Import;

namespace VALRETRA.Common.Helpers.Tests;

/// <summary>The example's installation (seed database) and incoming packet, loaded into the LanDocs stand-in.</summary>
public sealed class Stand
{
    /// <summary>
    /// Fixed uids that tests compare against; DocUid and FileUid are the values
    /// GenerateNewUidsForPacket is expected to remove from the packet.
    /// </summary>
    public const string DocUid = "0c000000-0000-0000-0000-000000000001";
    public const string FileUid = "0f000000-0000-0000-0000-000000000001";
    public const string MailUid = "0a110000-0000-0000-0000-000000000001";
    public static readonly Guid UserUid = Guid.Parse("05000000-0000-0000-0000-000000000012");

    public Stand()
    {
        Server = LanDocsServer.Load(Data("database.xml"));
        // The sender is marked main, gets one random department, and is added to Exchange.Abonents
        // below so the executors can find it.
        Sender = new AbonentData { Uid = Guid.NewGuid(), Info = new AbonentInfo { Description = "Министерство N", IsMain = true }, Departments = { Guid.NewGuid() } };
        Exchange = new ExchangeData { Current = new AbonentData { Uid = Guid.NewGuid(), Info = new AbonentInfo { Description = "Ведомство M" } } };
        Exchange.Abonents.Add(Sender);
        // Both executors share Server, Exchange and a TextLog over Log; Log is already set here
        // because property initializers run before the constructor body.
        Importer = new ImportPacketExecutor(Server, new TextLog(Log), Exchange);
        Exporter = new ExportPacketExecutor(Server, new TextLog(Log), Exchange);
        // Loaded after Exchange is complete, from the same data folder as the database.
        Packet = DescriptionHelper.Load(Server, Data("incoming"));
        // Captures the Document and Files of the packet loaded on the line above.
        PacketData = new ExchangePacketAbonentData { Document = Packet.Document, Files = Packet.Files, Tag = "Outgoing docs", PacketUid = Guid.NewGuid(), Sender = Sender };
    }

    /// <summary>
    /// Paths are resolved against the test output directory, so the data files must be copied into
    /// its "data" folder.
    /// </summary>
    public static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    public LanDocsServer Server { get; }
    public StringWriter Log { get; } = new();
    public AbonentData Sender { get; }
    public ExchangeData Exchange { get; }
    public ImportPacketExecutor Importer { get; }
    public ExportPacketExecutor Exporter { get; }
    public DescriptionHelper Packet { get; private set; }
    public ExchangePacketAbonentData PacketData { get; }

    /// <summary>Reads the same packet again, as a second delivery of it.</summary>
    public void Redeliver() => Packet = DescriptionHelper.Load(Server, Data("incoming"));

    /// <summary>
    /// Single throws when no object or more than one object matches.
    /// </summary>
    public ExchangeObject Obj(string entity) => Packet.GetObjects(ObjectFilter.ByEntityName(entity)).Single();

    public ExchangeObject Obj(Guid uid) => Packet.GetObjects(ObjectFilter.ByUid(uid)).Single();

    /// <summary>
    /// Each call builds a new ImportHelper bound to the DOCUMENT_100 object.
    /// </summary>
    public ImportHelper Helper() => new(Importer, Packet, PacketData, Obj("DOCUMENT_100"));

    public Document ImportDocument()
    {
        var document = new Document(Obj("DOCUMENT_100"), Importer, Helper());
        document.Register();
        return document;
    }

    /// <summary>Imports the packet's document card (with its file) and then its mail.</summary>
    public Document ImportDocumentAndMail()
    {
        // One helper instance is passed to the document and then used for RegisterMail, unlike
        // ImportDocument, which calls Helper() only once.
        var helper = Helper();
        var document = new Document(Obj("DOCUMENT_100"), Importer, helper);
        document.Register();
        helper.RegisterMail(Obj(Guid.Parse(MailUid)));
        return document;
    }

    /// <summary>
    /// Finds the row by id and updates just the one attribute.
    /// </summary>
    public void Set(long id, string attribute, object value) => Server.Update(Server.Find(id), new Dictionary<string, object> { { attribute, value } });

    /// <summary>
    /// ToDictionary throws if the same attribute name is passed twice.
    /// </summary>
    public long Add(string entity, params (string Name, object Value)[] values) =>
        Server.Insert(Server.Entity(entity), values.ToDictionary(v => v.Name, v => v.Value));

    public IEnumerable<Row> Rows(string entity) => Server.Rows(entity);

    /// <summary>
    /// Fields are read by reflection from the public properties of any object, e.g. new { Title =
    /// "A", N = 5 } gives Title="A" and N="5"; null fields gives an empty list, and a null property
    /// value stays null.
    /// </summary>
    public static ExchangeObject Object(string entity, Guid uid, object fields, params ExchangeObjectReferenceField[] references) => new()
    {
        EntityName = entity, Uid = uid, References = references.ToList(),
        Fields = (fields?.GetType().GetProperties() ?? Array.Empty<System.Reflection.PropertyInfo>())
            .Select(p => new ExchangeObjectField { Name = p.Name, Value = p.GetValue(fields)?.ToString(), OwnerEntityName = entity }).ToList(),
    };

    /// <summary>
    /// The value is stored as text; a null value stays null.
    /// </summary>
    public static ExchangeObjectReferenceField Ref(string name, string entity, object value) =>
        new() { Name = name, EntityName = entity, Value = value?.ToString() };

    /// <summary>Adds a content file to the packet, bound to the object.</summary>
    public Guid AddContent(string name, string text, Guid? objectUid = null)
    {
        // The text is stored as UTF-8 bytes, and the uid assigned by the packet is returned.
        var uid = Packet.AddContent(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text)));
        Packet.SetContentName(uid, name);
        // Without objectUid the content is added and named but bound to no object.
        if (objectUid != null)
            Packet.MapObjectToContent(objectUid.Value, uid);
        return uid;
    }
}
