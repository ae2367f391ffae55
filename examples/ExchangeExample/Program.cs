// The exchange host's part of an import, run on the LanDocs stand-in: load the installation, open the incoming
// packet, register its document card (with its file) and its mail, then print what was created. It then exports
// the imported mail as an outgoing packet, converts that packet to a MEDO 2.2 document and prints both and the log.
using LanDocs.Common.Exchange.DataContracts;
using LanDocs.Common.Exchange.Script.Common.Filters;
using LanDocs.Common.Exchange.Script.Executor.Export;
using LanDocs.Common.Exchange.Script.Executor.Import;
using LanDocs.Common.Objects;
using LanDocs.StandIn;
using VALRETRA.Common.Helpers;
using VALRETRA.Common.Helpers.Export;
using VALRETRA.Common.Helpers.Import;

var data = Path.Combine(AppContext.BaseDirectory, "data");
var server = LanDocsServer.Load(Path.Combine(data, "database.xml"));
var log = new StringWriter();
var sender = new AbonentData { Uid = Guid.NewGuid(), Info = new AbonentInfo { Description = "Министерство N", IsMain = true } };
var exchange = new ExchangeData { Current = new AbonentData { Uid = Guid.NewGuid(), Info = new AbonentInfo { Description = "Ведомство M" } } };
exchange.Abonents.Add(sender);
var executor = new ImportPacketExecutor(server, new TextLog(log), exchange);

var descr = DescriptionHelper.Load(server, Path.Combine(data, "incoming"));
var packetData = new ExchangePacketAbonentData
{
    Document = descr.Document, Files = descr.Files, Tag = "Outgoing docs", PacketUid = Guid.NewGuid(), Sender = sender,
};

var documentObject = descr.GetObjects(ObjectFilter.ByEntityName("DOCUMENT_100")).Single();
var helper = new ImportHelper(executor, descr, packetData, documentObject);
var document = new Document(documentObject, executor, helper);
document.Register();
document.AddOperations();
helper.RegisterMail(descr.GetObjects(ObjectFilter.ByEntityName("INSTRUCTION")).Single());

var card = document.DocumentObject;
Console.WriteLine($"Карточка: ID {document.Id}, {card.Entity.Name}, рег. № {card.Attr<string>("RegistrationNumber")} от {card.Attr<DateTime>("RegistrationDate"):dd.MM.yyyy}");
Console.WriteLine($"Журнал регистрации: {card.Attr<string>("JournalName")} (ID {card.Attr<long>("JournalID")})");
Console.WriteLine($"Исходящий № отправителя: {card.Attr<string>("NOutDoc")}");
foreach (var file in card.Files)
    Console.WriteLine($"Файл: {file.Attr<string>("Name")} (ID {file.ID}, {server.Find(file.ID).Content.Length} байт)");
foreach (var mail in server.Rows("INSTRUCTION"))
    Console.WriteLine($"Сообщение: ID {mail.Id}, приложен документ {mail.Get("ATTACHEDDOCUMENT")}, текст \"{mail.Get("Text")}\"");

// Export: the imported mail with its attached document, written as an outgoing packet folder.
var exporter = new ExportPacketExecutor(server, new TextLog(log), exchange);
var outgoing = new DescriptionHelper(server);
var mailId = server.Rows("INSTRUCTION").Single().Id;
var mailExport = new VALRETRA.Common.Helpers.Export.Mail(mailId, server, server.Metadata, outgoing, exporter.GetReadOnlyObject, exporter.Logger);
mailExport.AddBasicsToDescription(helper.Options);
mailExport.SetAsMainMail();
new MailDocument(mailExport.GetAttachedDocumentId, server, server.Metadata, outgoing, exporter.GetReadOnlyObject, exporter.Logger).AddToDescription(helper.Options);
var outgoingFolder = Path.Combine(AppContext.BaseDirectory, "outgoing");
outgoing.Save(outgoingFolder);
Console.WriteLine($"Исходящий пакет {outgoingFolder}: {string.Join(", ", outgoing.Objects.Select(o => o.EntityName))}; файлы: {string.Join(", ", Directory.GetFiles(outgoingFolder).Select(Path.GetFileName))}");

// MEDO 2.2: the same outgoing packet converted to a MEDO 2.2 document.
var medo = new XmlHelper(exporter).Ld3ToMedo22Document(new ExchangePacketAbonentData { Document = outgoing.Document, Sender = exchange.Current });
Console.WriteLine("МЭДО 2.2:");
Console.WriteLine(medo);

Console.WriteLine();
Console.WriteLine("Журнал:");
Console.Write(log);
