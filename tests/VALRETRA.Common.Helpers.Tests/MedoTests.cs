using System.Xml.Linq;
using System.Xml.Serialization;
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Exchange.Script.Common.Filters;
using LanDocs.Common.Exchange.Script.Executor.Interfaces;
using LanDocs.Common.Objects;
using LanDocs.StandIn;
using Xunit;
using static VALRETRA.Common.Helpers.Tests.Stand;

namespace VALRETRA.Common.Helpers.Tests;

public class MedoTests
{
    private const string Xdms = "http://www.infpres.com/IEDMS";
    private const string Header = "<xdms:header xdms:type='{0}' xdms:uid='5b6c7d8e-9f01-4a2b-8c3d-4e5f6a7b8c9d' xdms:created='2024-05-15T09:30:00'>"
                                  + "<xdms:source xdms:uid='1d2e3f40-5a6b-4c7d-9e8f-0a1b2c3d4e5f'><xdms:organization>Министерство N</xdms:organization></xdms:source></xdms:header>";
    private const string Foundation = "<xdms:time>2024-05-15T09:29:00</xdms:time><xdms:foundation><xdms:organization>Ведомство M</xdms:organization>"
                                      + "<xdms:num><xdms:number>01-02/123</xdms:number>{0}</xdms:num></xdms:foundation>";
    private const string FoundationDate = "<xdms:date>2024-05-14</xdms:date>";
    private static readonly Guid Outgoing = Guid.NewGuid();
    private static readonly Guid NotificationUid = Guid.Parse("c2d4e6f8-1a3b-4c5d-8e7f-9a0b1c2d3e4f");

    private static XDocument Communication(string type, string body) =>
        XDocument.Parse($"<xdms:communication xmlns:xdms='{Xdms}' xdms:version='2.2'>{string.Format(Header, type)}{body}</xdms:communication>");

    private static XDocument Notification(string type, string element, string item, string date = FoundationDate) =>
        Communication("Уведомление", $"<xdms:notification xdms:type='{type}' xdms:uid='{NotificationUid}' xdms:id='DOC-42'>"
                                     + $"<xdms:{element}>{string.Format(Foundation, date)}{item}</xdms:{element}><xdms:comment>Комментарий</xdms:comment></xdms:notification>");

    private static XDocument Letter(Guid docUid) => Communication("Документ", $@"<xdms:document xdms:uid='{docUid}' xdms:id='DOC-42'><xdms:kind>Письмо</xdms:kind>
  <xdms:num><xdms:number>12-вх</xdms:number><xdms:date>2024-05-14</xdms:date></xdms:num>
  <xdms:signatories><xdms:signatory><xdms:person>Петров П.П.</xdms:person><xdms:post>Министр</xdms:post><xdms:signed>2024-05-14</xdms:signed></xdms:signatory></xdms:signatories>
  <xdms:addressees><xdms:addressee><xdms:organization>Ведомство M</xdms:organization></xdms:addressee><xdms:addressee><xdms:person>Иванов И.И.</xdms:person></xdms:addressee></xdms:addressees>
  <xdms:pages>2</xdms:pages><xdms:annotation>О сроках</xdms:annotation>
  <xdms:correspondents><xdms:correspondent><xdms:organization>Министерство N</xdms:organization></xdms:correspondent></xdms:correspondents></xdms:document>
  <xdms:files><xdms:file xdms:localName='letter.txt' xdms:localId='0'><xdms:group>Текст документа</xdms:group></xdms:file></xdms:files>");

    /// <summary>An installation holding the outgoing document 01-02/123 of 14.05.2024 and the MEDO options.</summary>
    private static Stand MedoStand()
    {
        var s = new Stand();
        s.Add("DOCUMENT_100", ("UID", Guid.NewGuid()), ("RegistrationNumber", "01-02/123"), ("RegistrationDate", "2023-05-14T10:00:00"), ("ObjectType", 2008), ("State", 1));
        s.Add("DOCUMENT_100", ("UID", Outgoing), ("RegistrationNumber", "01-02/123"), ("RegistrationDate", "2024-05-14T10:00:00"), ("ObjectType", 2008), ("State", 1));
        foreach (var kind in new[] { "Accepted", "Refused", "Assigned", "Prepared", "Sent", "Exec" })
            s.Add("OPTION", ("Name", $"Medo22{kind}JournalUID"), ("Value", "0a000000-0000-0000-0000-000000000020"));
        s.Add("DORRENOR_REASONTEXTMEDO", ("UID", Guid.NewGuid()), ("Name", "Нет подписи"));
        return s;
    }

    private static (ExchangePacketAbonentData, DescriptionHelper) Convert(Stand s, XDocument medo, params (string Name, string Text)[] files)
    {
        var packetFiles = new DescriptionHelper(s.Server);
        foreach (var (name, text) in files)
            packetFiles.SetContentName(packetFiles.AddContent(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text))), name);
        var descr = new DescriptionHelper(s.Server);
        var envelope = new Envelope { Sender = new EnvelopeSender { Uid = s.Sender.Uid } };
        var data = new XmlHelper(s.Importer).ConvertMedo22ToLd3(descr, envelope, new TransportPacket { Document = medo, Files = packetFiles.Files });
        return (data, descr);
    }

    private static object Value(ExchangeObject o, string name) => o.Fields.Concat<ExchangeObjectSimpleField>(o.References).FirstOrDefault(f => f.Name == name)?.Value;

    [Fact]
    public void ConvertMedo22ToLd3_Document_BuildsCardParticipantsAndFiles()
    {
        var s = MedoStand();
        var docUid = Guid.NewGuid();
        var medo = Letter(docUid);
        var (data, descr) = Convert(s, medo, ("letter.txt", "Текст письма"));

        Assert.Equal(Guid.Parse("5b6c7d8e-9f01-4a2b-8c3d-4e5f6a7b8c9d"), data.PacketUid);
        Assert.Equal("Outgoing docs", data.Tag);
        Assert.Same(s.Sender, data.Sender);
        Assert.Same(s.Exchange.Current, data.Abonents.Single());
        Assert.Equal("0d000000-0000-0000-0000-000000000010", descr.GetHeaderParameter("ReceiverDepartment"));
        Assert.Equal(s.Sender.Departments[0].ToString(), descr.GetHeaderParameter("SenderDepartment"));
        Assert.Equal(docUid.ToString(), descr.GetHeaderParameter("MainObject"));

        var card = descr.GetObjects(ObjectFilter.ByUid(docUid)).Single();
        Assert.Equal("DOCUMENT_3247", card.EntityName);
        Assert.Equal("12-вх", Value(card, "RegistrationNumber"));
        Assert.Equal("2024-05-14T00:00:00", Value(card, "RegistrationDate"));
        Assert.Equal("Письмо", Value(card, "DocTypeName"));
        Assert.Equal("Министерство N", Value(card, "OrganizationName"));
        Assert.Equal("0a000000-0000-0000-0000-000000000020", Value(card, "JournalID"));
        Assert.Equal(4, card.Childs.Count);
        Assert.Equal("Петров П.П.", Value(descr.GetObjects(ObjectFilter.ByEntityName("LDIAEERCSIGNATORY")).Single(), "Person"));
        Assert.Equal(2, descr.GetObjects(ObjectFilter.ByEntityName("LDIAEERCADDRESSEE")).Count);
        Assert.Single(descr.GetObjects(ObjectFilter.ByEntityName("LDIAEERCCORRESPONDENT")));

        var file = descr.GetObjects(ObjectFilter.ByEntityName("DOCUMENTFILE")).Single();
        Assert.Equal("03000000-0000-0000-0000-000000000002", Value(file, "FileType"));
        Assert.Equal("letter.txt", descr.GetContentName(descr.GetObjectContent(file).Value));
        Assert.Equal("Текст письма", new StreamReader(descr.Files.GetFileStream("letter.txt")).ReadToEnd());

        var unknown = XDocument.Parse(medo.ToString().Replace("letter.txt", "scan.djvu"));
        Assert.Contains("scan.djvu", Assert.Throws<ArgumentException>(() => Convert(MedoStand(), unknown, ("scan.djvu", "?"))).Message);
    }

    public static IEnumerable<object[]> Notifications() => new[]
    {
        new object[] { "Зарегистрирован", "documentAccepted", "<xdms:num><xdms:number>777-вх</xdms:number><xdms:date>2024-05-15</xdms:date></xdms:num>", "DOCUMENT_3227", "Accepted_DocN", "777-вх" },
        new object[] { "Отказано в регистрации", "documentRefused", "<xdms:reason>Нет подписи</xdms:reason>", "DOCUMENT_3229", "OrgReceiver", "Ведомство M" },
        new object[] { "Назначен исполнитель", "executorAssigned",
            "<xdms:clause><xdms:designation>п.1</xdms:designation></xdms:clause><xdms:secretary><xdms:person>Иванов И.И.</xdms:person></xdms:secretary>"
            + "<xdms:manager><xdms:person>Иванов И.И.</xdms:person></xdms:manager><xdms:executor><xdms:person>Иванов И.И.</xdms:person><xdms:contactInfo>111</xdms:contactInfo></xdms:executor>",
            "DOCUMENT_3231", "ExecutorContactInfo", "111" },
        new object[] { "Доклад подготовлен", "reportPrepared", "<xdms:signatory><xdms:person>Иванов И.И.</xdms:person><xdms:signed>2024-05-16</xdms:signed></xdms:signatory>",
            "DOCUMENT_3233", "Prepared_RegDate", "2024-05-16T00:00:00" },
        new object[] { "Доклад направлен", "reportSent", "<xdms:report><xdms:person>Иванов И.И.</xdms:person><xdms:num><xdms:number>5</xdms:number></xdms:num></xdms:report>",
            "DOCUMENT_3235", "Report_Number", "5" },
        new object[] { "Исполнение", "courseChanged", "<xdms:courseText>На исполнении</xdms:courseText><xdms:reference><xdms:person>Иванов И.И.</xdms:person></xdms:reference>",
            "DOCUMENT_3237", "Course_Text", "На исполнении" },
    };

    [Theory]
    [MemberData(nameof(Notifications))]
    public void ConvertMedo22ToLd3_Notification_LinksTheOutgoingDocument(string type, string element, string item, string entity, string field, string value)
    {
        var s = MedoStand();
        var (_, descr) = Convert(s, Notification(type, element, item));

        var card = descr.GetObjects(ObjectFilter.ByUid(NotificationUid)).Single();
        Assert.Equal(entity, card.EntityName);
        Assert.Equal(value, Value(card, field));
        var sheaf = descr.GetObjects(ObjectFilter.ByEntityName("DOCUMENTSHEAF")).Single();
        Assert.Equal(Outgoing, Value(sheaf, "ChildID"));
        Assert.Equal(NotificationUid, Value(sheaf, "ParentID"));
        Assert.Single(descr.GetObjects(ObjectFilter.ByUid(Outgoing)));
        Assert.Equal(NotificationUid.ToString(), descr.GetHeaderParameter("MainObject"));
    }

    [Fact]
    public void ConvertMedo22ToLd3_RejectsBrokenNotifications()
    {
        var s = MedoStand();
        Assert.Throws<ArgumentException>(() => Convert(s, Communication("Уведомление", "")));
        Assert.Throws<ArgumentException>(() => Convert(s, Notification("Исполнение", "documentAccepted", "<xdms:num><xdms:number>1</xdms:number></xdms:num>")));
        Assert.Contains("дата", Assert.Throws<ArgumentException>(() =>
            Convert(s, Notification("Исполнение", "courseChanged", "<xdms:courseText>-</xdms:courseText>", ""))).Message);
        Assert.Throws<ArgumentException>(() => Convert(s, XDocument.Parse(
            Notification("Зарегистрирован", "documentAccepted", "<xdms:num><xdms:number>1</xdms:number></xdms:num>").ToString().Replace("01-02/123", "99-99"))));
    }

    /// <summary>The example packet imported and its mail exported as the main mail of an outgoing LanDocs packet.</summary>
    private static (Stand, ExchangePacketAbonentData, long doc) ExportedMail()
    {
        var s = new Stand();
        var document = s.ImportDocumentAndMail();
        return (s, Export(s, s.Server.FindByUid("INSTRUCTION", Guid.Parse(MailUid)).Id), document.Id);
    }

    private static ExchangePacketAbonentData Export(Stand s, long mailId)
    {
        var d = new DescriptionHelper(s.Server);
        var mail = new Export.Mail(mailId, s.Server, s.Server.Metadata, d, s.Exporter.GetReadOnlyObject, s.Exporter.Logger);
        mail.AddToDescription();
        mail.SetAsMainMail();
        return new ExchangePacketAbonentData { Document = d.Document, Sender = s.Sender };
    }

    private static T Read<T>(XDocument medo) =>
        ((communication)new XmlSerializer(typeof(communication)).Deserialize(medo.CreateReader())).Items.OfType<T>().Single();

    [Fact]
    public void Ld3ToMedo22Document_WritesDocumentSignatoriesAddresseesAndLatestFiles()
    {
        var (s, data, doc) = ExportedMail();
        s.Add("VERSION", ("DocumentID", doc), ("FILE", s.Rows("DOCUMENTFILE").Single().Id), ("FileNumber", 1), ("VerN", 2), ("FileExtension", "PDF"));
        var helper = new XmlHelper(s.Exporter);
        var medo = helper.Ld3ToMedo22Document(data);

        Assert.Equal("2.2", medo.Root.Attribute(XName.Get("version", Xdms)).Value);
        var document = Read<document>(medo);
        Assert.Equal(MailUid, document.uid);
        Assert.Equal("1", document.num.number);
        Assert.Equal("Иванов И.И.", document.signatories.Single().person.Value);
        Assert.Equal("Отдел снабжения", document.correspondents.Single().department.Value);
        Assert.Equal("Канцелярия", document.addressees.Single().department.Value);
        var file = Read<communicationFiles>(medo).file.Single();
        Assert.EndsWith(".pdf", file.localName);
        Assert.Equal(new[] { file.localName }, XmlHelper.GetFilesFromMedo22(medo));

        var user = s.Add("USER", ("Name", "Петров П.П."), ("PositionName", "Директор"));
        s.Add("OPERATION", ("OBJECT", doc), ("MEMBER", user), ("SignState", 1), ("StartDateTime", "2024-05-16T10:00:00"));
        var signatory = Read<document>(helper.Ld3ToMedo22Document(data)).signatories.Single();
        Assert.Equal("Петров П.П.", signatory.person.Value);
        Assert.Equal("Директор", signatory.post.Value);
        Assert.Equal(new DateTime(2024, 5, 16), signatory.signed);

        s.Set(doc, "State", 0);
        Assert.Throws<ArgumentException>(() => helper.Ld3ToMedo22Document(data));
        Assert.Throws<ArgumentException>(() => helper.Ld3ToMedo22Document(new ExchangePacketAbonentData()));
    }

    [Fact]
    public void Ld3ToMedo22Document_OfACardThatCameFromMedo22_KeepsItsNumberAndDate()
    {
        var s = MedoStand();
        var docUid = Guid.NewGuid();
        var (data, descr) = Convert(s, Letter(docUid), ("letter.txt", "Текст письма"));
        var card = descr.GetObjects(ObjectFilter.ByUid(docUid)).Single();
        var document = new Import.Document(card, s.Importer, new Import.ImportHelper(s.Importer, descr, data, card));
        document.Register();
        var mail = s.Add("INSTRUCTION", ("UID", Guid.NewGuid()), ("ATTACHEDDOCUMENT", document.Id), ("ERCID", document.Id), ("INITIATOR", 12), ("RECEIVER", 10));

        var medo = Read<document>(new XmlHelper(s.Exporter).Ld3ToMedo22Document(Export(s, mail)));
        Assert.Equal("12-вх", medo.num.number);
        Assert.Equal(new DateTime(2024, 5, 14), medo.num.date);
        Assert.Equal("Иванов И.И.", medo.signatories.Single().person.Value);
    }

    private static ExchangePacketAbonentData NotificationPacket(Stand s, XElement extraMainObjFields)
    {
        var pso = XmlHelper.PsoNs;
        var doc = new XDocument(new XElement(pso + "PACKET", new XElement(pso + "CREATED", "2024-05-15T12:00:00"), new XElement(pso + "OBJECTS",
            new XElement(pso + "OBJECT", new XAttribute("name", "INSTRUCTION"), new XAttribute("uid", MailUid),
                Field("IsMainMail", "true"), Field("Text", "Принято"), Field("CreateDateTime", "2024-05-15T11:00:00"),
                new XElement(pso + "REFERENCE", new XAttribute("name", "ERCID"), new XAttribute("value", "n1")),
                new XElement(pso + "REFERENCE", new XAttribute("name", "RECEIVER"), new XAttribute("value", "r1"))),
            new XElement(pso + "OBJECT", new XAttribute("name", "DOCUMENT_3227"), new XAttribute("uid", "n1"),
                Field("Accepted_DocN", "777-вх"), Field("Accepted_RegDate", "2024-05-15T00:00:00"), extraMainObjFields,
                new XElement(pso + "CHILD", new XAttribute("name", "CHILDDOCUMENTS"), new XAttribute("value", "d1"))),
            new XElement(pso + "OBJECT", new XAttribute("name", "DOCUMENT_3247"), new XAttribute("uid", "d1"),
                Field("UID", "d1"), Field("NOutDoc", "01-02/123"), Field("NOutDocDate", "2024-05-14T00:00:00"), Field("Comment", "Без подписи"),
                Field("OrganizationName", "Министерство N"), Field("SignerName", "Петров П.П."), Field("RegistrationNumber", "12-вх"), Field("RegistrationDate", "2024-05-15T00:00:00")),
            new XElement(pso + "OBJECT", new XAttribute("name", "ORGANIZATION"), new XAttribute("uid", "r1"), Field("Name", "Министерство N")))));
        return new ExchangePacketAbonentData { Document = doc, Sender = s.Sender };

        XElement Field(string name, string value) => new(pso + "FIELD", new XAttribute("name", name), new XAttribute("value", value));
    }

    [Fact]
    public void Ld3ToMedoNotifications_AcceptedAndRefusedWithParsedReason()
    {
        var (s, _, _) = ExportedMail();
        var helper = new XmlHelper(s.Exporter);
        var pso = XmlHelper.PsoNs;

        var accepted = Read<messageNotification>(helper.Ld3ToMedoNotificationAccepted(NotificationPacket(s, null)));
        Assert.Equal(notificationType.Зарегистрирован, accepted.type);
        var acceptedItem = (messageNotificationDocumentAccepted)accepted.Item;
        Assert.Equal("777-вх", acceptedItem.num.number);
        Assert.Equal("01-02/123", acceptedItem.foundation.num.number);
        Assert.Equal("Министерство N", acceptedItem.correspondent.organization.Value);

        var reason = new XElement(pso + "FIELD", new XAttribute("name", "ReasonTextName"), new XAttribute("value", "Нет подписи "));
        var refused = Read<messageNotification>(helper.Ld3ToMedoNotificationRefused(NotificationPacket(s, reason)));
        Assert.Equal(notificationType.Отказановрегистрации, refused.type);
        Assert.Equal("Без подписи", refused.comment);
        var refusedItem = (messageNotificationDocumentRefused)refused.Item;
        Assert.Equal(reasonForRejection.Нетподписи, refusedItem.reason);
        Assert.Equal("12-вх", refusedItem.foundation.num.number);
        Assert.Equal("Министерство N", refusedItem.foundation.organization.Value);

        var receiving = MedoStand();
        var refusedOutgoing = Guid.NewGuid();
        receiving.Add("DOCUMENT_100", ("UID", refusedOutgoing), ("RegistrationNumber", "12-вх"), ("RegistrationDate", "2024-05-15T10:00:00"), ("ObjectType", 2008), ("State", 1));
        foreach (var (medo, entity, outgoing) in new[] { (helper.Ld3ToMedoNotificationAccepted(NotificationPacket(s, null)), "DOCUMENT_3227", Outgoing),
                     (helper.Ld3ToMedoNotificationRefused(NotificationPacket(s, reason)), "DOCUMENT_3229", refusedOutgoing) })
        {
            var (_, back) = Convert(receiving, medo);
            Assert.Equal(entity, back.GetObjects(ObjectFilter.ByUid(Guid.Parse(MailUid))).Single().EntityName);
            Assert.Equal(outgoing, Value(back.GetObjects(ObjectFilter.ByEntityName("DOCUMENTSHEAF")).Single(), "ChildID"));
        }
    }
}
