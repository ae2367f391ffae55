/*
 * Covers importing objects other than the document card: mails with their parents, states and
 * reports; vocabulary items under each vocabulary class; users with SID history; user codings,
 * rights and tasks; operation history; receipts; and packet log records. The Mail helper builds an
 * INSTRUCTION exchange object with type, state and worker references and an optional parent. Most
 * tests import the same UID twice to check that the second pass matches the first row rather than
 * adding another.
 */
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Exchange.Script.Executor.Base;
using LanDocs.Common.Objects;
using LanDocs.StandIn;
using VALRETRA.Common.Helpers.Import;
using VALRETRA.Common.Helpers.Import.VocabularyStrategy.Interfaces;
using Xunit;
using static VALRETRA.Common.Helpers.Tests.Stand;

namespace VALRETRA.Common.Helpers.Tests;

public class ImportObjectsTests
{
    /// <summary>
    /// Instruction type and state UIDs known to the Stand. Per the asserts, Sent lands as state 141
    /// and Done as 142.
    /// </summary>
    private const string Order = "07000000-0000-0000-0000-000000000131", Report = "07000000-0000-0000-0000-000000000132";
    private const string Sent = "08000000-0000-0000-0000-000000000141", Done = "08000000-0000-0000-0000-000000000142";

    /// <summary>
    /// A mail with text, type, state, worker and last edit time. The parent reference is added only
    /// when one is given.
    /// </summary>
    private static ExchangeObject Mail(Guid uid, Guid? parent = null, string type = Order, string state = Sent, string edited = "2024-05-15T09:00:00")
    {
        var mail = Object("INSTRUCTION", uid, new { UID = uid, Text = "Текст", LastEditDateTime = edited },
            Ref("INSTRUCTIONTYPE", "INSTRUCTIONTYPE", type), Ref("INSTRUCTIONSTATE", "INSTRUCTIONSTATE", state), Ref("WORKER", "USER", UserUid));
        if (parent != null)
            mail.References.Add(Ref("ParentID", "INSTRUCTION", parent));
        return mail;
    }

    private static long Id(Stand s, Guid uid) => s.Server.FindByUid("INSTRUCTION", uid).Id;

    [Fact]
    public void RegisterMail_RegistersParentsFirstAndLinksTheMailVersions()
    {
        var s = new Stand();
        var helper = s.Helper();
        var document = new Document(s.Obj("DOCUMENT_100"), s.Importer, helper);
        // The document is registered first so the mail can be attached to its card.
        document.Register();
        var parent = Guid.NewGuid();
        s.Packet.Objects.Add(Mail(parent));
        var main = s.Obj(Guid.Parse(MailUid));
        // The main mail gets a parent that exists only in the packet. RegisterMail must register
        // the parent first, which shows up as a lower row ID.
        main.References.Add(Ref("ParentID", "INSTRUCTION", parent));

        helper.RegisterMail(main);

        long parentId = Id(s, parent), mailId = Id(s, Guid.Parse(MailUid));
        Assert.True(parentId < mailId);
        var mail = s.Server.Find(mailId);
        Assert.Equal(parentId, mail.Get("ParentID"));
        Assert.Equal(document.Id, mail.Get("ATTACHEDDOCUMENT"));
        // The receiver is department 10, and an LDMAILVERSION row links the mail to the document's
        // file.
        Assert.Equal(10L, mail.Get("RECEIVER"));
        var link = s.Rows("LDMAILVERSION").Single();
        Assert.Equal(mailId, link.Get("MailID"));
        Assert.Equal(s.Rows("DOCUMENTFILE").Single().Id, link.Get("VersionID"));
    }

    [Fact]
    public void RegisterMailNode_GoesDepthFirst_AndRootParentIsFound()
    {
        var s = new Stand();
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid(), d = Guid.NewGuid();
        // A tree with a at the root, b and c under a, and d under b.
        s.Packet.Objects.AddRange(new[] { Mail(a), Mail(b, a), Mail(c, a), Mail(d, b) });
        var helper = s.Helper();
        // Following ParentID up from d ends at a. A parent that is not in the packet gives null.
        Assert.Equal(a, helper.GetRootParentObject(s.Obj(d)).Uid);
        Assert.Null(helper.GetRootParentObject(Mail(Guid.NewGuid(), Guid.NewGuid())));

        // Depth-first order registers a, b, d and then c, and d's ParentID points at b's row.
        Assert.Equal(new[] { a, b, d, c }, helper.RegisterMailNode(s.Obj(a)).Select(o => o.Uid.Value));
        Assert.Equal(Id(s, b), s.Server.Find(Id(s, d)).Get("ParentID"));
        Assert.Empty(helper.RegisterMailNode(null));
    }

    [Fact]
    public void Mail_UpdatesStateOnlyWhenNewerAndNeverBackwards()
    {
        var s = new Stand();
        var uid = Guid.NewGuid();
        // The first import stores Sent and Done replaces it. A later edit that carries Sent again
        // leaves the state at Done, and all three imports share one row.
        new Mail(Mail(uid), s.Helper()).Register();
        var row = s.Server.FindByUid("INSTRUCTION", uid);
        Assert.Equal(141L, row.Get("INSTRUCTIONSTATE"));

        new Mail(Mail(uid, state: Done), s.Helper()).Register();
        Assert.Equal(142L, row.Get("INSTRUCTIONSTATE"));

        new Mail(Mail(uid, state: Sent, edited: "2024-05-16T09:00:00"), s.Helper()).Register();
        Assert.Equal(142L, row.Get("INSTRUCTIONSTATE"));
        Assert.Single(s.Rows("INSTRUCTION"), r => LanDocsServer.Same(r.Get("UID"), uid));
    }

    [Fact]
    public void Mail_ReportUpdatesItsParentStateAndWorker()
    {
        var s = new Stand();
        Guid parent = Guid.NewGuid(), report = Guid.NewGuid();
        s.Packet.Objects.Add(Mail(parent));
        var reportObj = Mail(report, parent, Report, Done);
        s.Packet.Objects.Add(reportObj);
        // Registering a Done report brings in its parent from the packet and sets the parent to
        // Done with the report's worker.
        s.Helper().RegisterMail(reportObj);

        var parentRow = s.Server.FindByUid("INSTRUCTION", parent);
        Assert.Equal(142L, parentRow.Get("INSTRUCTIONSTATE"));
        Assert.Equal(12L, parentRow.Get("WORKER"));
    }

    /// <summary>
    /// Adds a vocabulary option row for POSITION unless vocClass is null, and marks whether the
    /// sender counts as main. The helper is built without a document.
    /// </summary>
    private static (Stand, ImportHelper) VocabularyStand(VocClass? vocClass, bool skipUpdate = false, bool senderIsMain = true)
    {
        var s = new Stand();
        if (vocClass != null)
            s.Add("DORRENOR_LDEXCHANGE_LDVOCTYPE", ("ObjectTypeName", "POSITION"), ("Class", (int)vocClass), ("IsSkipUpdate", skipUpdate ? "+" : "-"));
        s.Sender.Info.IsMain = senderIsMain;
        return (s, new ImportHelper(s.Importer, s.Packet, s.PacketData));
    }

    /// <summary>
    /// Registers a POSITION carrying DomainID 7. Id stays 0 when nothing was matched or written.
    /// </summary>
    private static Vocabulary Register(ImportHelper helper, Guid uid, string name)
    {
        var vocabulary = new Vocabulary(Object("POSITION", uid, new { UID = uid, Name = name, DomainID = 7 }), helper);
        vocabulary.Register();
        return vocabulary;
    }

    [Theory]
    [InlineData(VocClass.Contoured)]
    [InlineData(VocClass.MasterCentralized)]
    [InlineData(null)]
    public void Vocabulary_ContouredMasterAndUnlisted_OnlyMatch(VocClass? vocClass)
    {
        // These classes only look up by UID. A known item keeps its local name, while an unknown
        // one yields ID 0 and no row.
        var (s, helper) = VocabularyStand(vocClass);
        var uid = Guid.NewGuid();
        var existing = s.Add("POSITION", ("UID", uid), ("Name", "Инженер"));
        Assert.Equal(existing, Register(helper, uid, "Старший инженер").Id);
        Assert.Equal("Инженер", s.Server.Find(existing).Get("Name"));
        Assert.Equal(0, Register(helper, Guid.NewGuid(), "Техник").Id);
        Assert.Single(s.Rows("POSITION"));
    }

    [Fact]
    public void Vocabulary_Distributed_CreatesAndUpdates_UnlessSkipUpdate()
    {
        var (s, helper) = VocabularyStand(VocClass.Distributed);
        var uid = Guid.NewGuid();
        // Distributed creates the item without copying DomainID. A second import through a new
        // helper updates the name.
        var created = Register(helper, uid, "Техник");
        Assert.Equal("Техник", s.Server.Find(created.Id).Get("Name"));
        Assert.Null(s.Server.Find(created.Id).Get("DomainID"));
        Assert.Equal(created.Id, Register(new ImportHelper(s.Importer, s.Packet, s.PacketData), uid, "Старший техник").Id);
        Assert.Equal("Старший техник", s.Server.Find(created.Id).Get("Name"));

        (s, helper) = VocabularyStand(VocClass.Distributed, skipUpdate: true);
        // With skip-update on, an existing item is matched but keeps its name.
        var existing = s.Add("POSITION", ("UID", uid), ("Name", "Инженер"));
        Assert.Equal(existing, Register(helper, uid, "Старший инженер").Id);
        Assert.Equal("Инженер", s.Server.Find(existing).Get("Name"));
    }

    [Fact]
    public void Vocabulary_Domained_RebindsDomain_AndTakesANewUidOutsideTheDefaultDomain()
    {
        var (s, helper) = VocabularyStand(VocClass.Domained);
        var uid = Guid.NewGuid();
        // Domained binds a new item to domain 1 and keeps the UID from the packet.
        var row = s.Server.Find(Register(helper, uid, "Юрист").Id);
        Assert.Equal(1L, row.Get("DomainID"));
        Assert.Equal(uid, row.Get("UID"));

        (s, helper) = VocabularyStand(VocClass.Domained);
        // Once row 1's Value is "2", the item still lands in domain 1 but under a UID of its own.
        s.Set(1, "Value", "2");
        row = s.Server.Find(Register(new ImportHelper(s.Importer, s.Packet, s.PacketData), uid, "Юрист").Id);
        Assert.Equal(1L, row.Get("DomainID"));
        Assert.NotEqual(uid, row.Get("UID"));
    }

    [Fact]
    public void Vocabulary_Domained_OutsideTheDefaultDomain_MapsTheItemOnce()
    {
        var (s, _) = VocabularyStand(VocClass.Domained);
        // Department 10 is moved to domain 3. The item takes that domain, the second import finds
        // the same row, and a single object map row keeps the packet UID.
        s.Set(10, "DomainID", 3);
        var uid = Guid.NewGuid();
        var first = Register(new ImportHelper(s.Importer, s.Packet, s.PacketData), uid, "Юрист");
        Assert.Equal(first.Id, Register(new ImportHelper(s.Importer, s.Packet, s.PacketData), uid, "Юрист").Id);
        Assert.Equal(3L, s.Rows("POSITION").Single().Get("DomainID"));
        Assert.Equal(uid, s.Rows("DORRENOR_LDEXCHANGE_OBJECTMAP").Single().Get("OriginalObjUid"));
    }

    [Theory]
    [InlineData(true, 1)]
    [InlineData(false, 0)]
    public void Vocabulary_SlaveCentralized_WritesOnlyWhenTheSenderIsMain(bool senderIsMain, int rows)
    {
        // Slave-centralized writes the item only when the sender is main. Otherwise no row is
        // added and the ID stays 0.
        var (s, helper) = VocabularyStand(VocClass.SlaveCentralized, senderIsMain: senderIsMain);
        var vocabulary = Register(helper, Guid.NewGuid(), "Секретарь");
        Assert.Equal(rows, s.Rows("POSITION").Count());
        Assert.Equal(rows == 0, vocabulary.Id == 0);
    }

    [Fact]
    public void Vocabulary_ParentOrganizationIsRegisteredFirstThroughReferenceMapping()
    {
        var s = new Stand();
        var parent = Guid.NewGuid();
        s.Packet.Objects.Add(Object("ORGANIZATION", parent, new { UID = parent, Name = "Холдинг" }));
        // The packet's correspondent gets a ParentID to an organization that exists only in the
        // packet. That parent must be created and referenced from the child.
        s.Obj(Guid.Parse("09000000-0000-0000-0000-000000000001")).References.Add(Ref("ParentID", "ORGANIZATION", parent));
        var document = s.ImportDocument();

        var child = s.Server.Find((long)s.Server.Find(document.Id).Get("Correspondent"));
        Assert.Equal("ООО Ромашка", child.Get("Name"));
        Assert.Equal(s.Server.FindByUid("ORGANIZATION", parent).Id, child.Get("ParentID"));
    }

    [Fact]
    public void User_CreatesWithSidHistoryOnce_UpdatesRemoteUsers_LeavesLocalUsers()
    {
        var s = new Stand();
        // Row 44's IsSkipUpdate is cleared before any user is imported.
        s.Set(44, "IsSkipUpdate", "-");
        var uid = Guid.NewGuid();
        var userObj = Object("USER", uid, new { UID = uid, Name = "Петров П.П.", Login = "petrov", DomainID = -1 },
            Ref("DepartmentID", "DEPARTMENT", "0d000000-0000-0000-0000-000000000011"));
        s.Packet.Objects.Add(userObj);
        s.Packet.Objects.Add(Object("USERSIDHISTORY", Guid.NewGuid(), new { SID = "S-1-5-21-7", ChangeDateTime = "2024-01-10T08:00:00" }, Ref("USER", "USER", uid)));
        // The same user is imported twice. This leaves one SID history row tied to the created
        // user, no stored login and a department reference resolved to 11.
        var created = new Vocabulary(userObj, s.Helper());
        created.Register();
        new Vocabulary(userObj, s.Helper()).Register();

        var user = s.Server.Find(created.Id);
        Assert.Equal("Петров П.П.", user.Get("Name"));
        Assert.Null(user.Get("Login"));
        Assert.Equal(11L, user.Get("DepartmentID"));
        var sid = s.Rows("USERSIDHISTORY").Single();
        Assert.Equal(created.Id, sid.Get("USER"));

        // A user already present with DomainID -1 is matched by UID and renamed from the packet.
        var remote = s.Add("USER", ("UID", Guid.NewGuid()), ("Name", "Сидоров"), ("DomainID", -1));
        var remoteUid = (Guid)s.Server.Find(remote).Get("UID");
        Assert.Equal(remote, Import(s, Object("USER", remoteUid, new { UID = remoteUid, Name = "Сидоров С.С.", Login = "x" })));
        Assert.Equal("Сидоров С.С.", s.Server.Find(remote).Get("Name"));

        // User 12 is matched by UID, but its name stays as it was.
        Assert.Equal(12, Import(s, Object("USER", UserUid, new { UID = UserUid, Name = "Чужое имя" })));
        Assert.Equal("Иванов И.И.", s.Server.Find(12).Get("Name"));
    }

    private static long Import(Stand s, ExchangeObject obj)
    {
        var vocabulary = new Vocabulary(obj, s.Helper());
        vocabulary.Register();
        return vocabulary.Id;
    }

    [Fact]
    public void UserCodingsRightsAndTasks_AreMatchedOnReimport()
    {
        var s = new Stand();
        // Task import is switched on for this test.
        s.Set(41, "IsImportDocTasks", "+");
        var right = s.Add("RIGHTLIST", ("Name", "Чтение"), ("RIGHTGROUP", 526));
        var task = Guid.NewGuid();
        // Each delivery brings a coding with a new UID and the same task UID under a new name.
        void Extend(string name)
        {
            s.Packet.Objects.Add(Object("USERFORCODING", Guid.NewGuid(), null, Ref("DocumentID", "DOCUMENT_100", DocUid), Ref("UserID", "USER", UserUid)));
            s.Packet.Objects.Add(Object("TASK", task, new { UID = task, Name = name, WorkFlowID = 5 }, Ref("ERCID", "DOCUMENT_100", DocUid)));
        }
        Extend("Подготовить ответ");
        var document = s.ImportDocument();
        // A second right in group 526 is added between deliveries. After the reimport the file
        // carries one RIGHTOBJECT per right, in the order shown.
        var edit = s.Add("RIGHTLIST", ("Name", "Правка"), ("RIGHTGROUP", 526));
        s.Redeliver();
        Extend("Подготовить ответ до 20.05");
        Assert.Equal(document.Id, s.ImportDocument().Id);

        // The coding is matched despite its new UID. The task is updated by name, and its
        // WorkFlowID is not copied.
        var coding = s.Rows("USERFORCODING").Single();
        Assert.Equal(document.Id, coding.Get("DocumentID"));
        Assert.Equal(12L, coding.Get("UserID"));
        var rights = s.Rows("RIGHTOBJECT").ToList();
        Assert.All(rights, r => Assert.Equal(s.Rows("DOCUMENTFILE").Single().Id, r.Get("ID")));
        Assert.Equal(new object[] { right, edit }, rights.Select(r => r.Get("RightID")));
        var taskRow = s.Rows("TASK").Single();
        Assert.Equal("Подготовить ответ до 20.05", taskRow.Get("Name"));
        Assert.Null(taskRow.Get("WorkFlowID"));
    }

    [Fact]
    public void History_LogOperationEntryAndTask_CreateThenUpdate()
    {
        var s = new Stand();
        var document = s.ImportDocument();
        Guid operation = Guid.NewGuid(), entry = Guid.NewGuid(), task = Guid.NewGuid();
        // The packet's operation carries SessionID 1 and a null OriginalObjUid.
        var opObj = Object("OPERATION", operation, new { UID = operation, Name = "Согласование", SessionID = 1, OriginalObjUid = (string)null },
            Ref("OBJECT", "DOCUMENT_100", DocUid), Ref("MEMBER", "USER", UserUid), Ref("PhysicalUserID", "USER", UserUid));
        ExchangeObject Entry(string comment) => Object("DOCOPERATION", entry, new { UID = entry, State = 2, Comment = comment, SignDate = (string)null },
            Ref("DocID", "DOCUMENT_100", DocUid), Ref("OperationESign", "OPERATION", operation));
        s.Packet.Objects.Add(opObj);

        var log = new Log(opObj, s.Helper());
        // Log stores the operation under its packet UID with a fresh SESSION row instead of
        // session 1. A second Log adds nothing.
        log.Register();
        var op = s.Rows("OPERATION").Single();
        Assert.Equal(operation, op.Get("UID"));
        Assert.NotEqual(1L, op.Get("SessionID"));
        Assert.Equal("SESSION", s.Server.Find((long)op.Get("SessionID")).Entity.Name);
        new Log(opObj, s.Helper()).Register();
        Assert.Single(s.Rows("OPERATION"));

        // The entry is created and then updated in place. It is linked through OperationESign to
        // the operation row.
        new DocumentOperation(Entry("Согласовано"), document.DocumentObject, s.Helper()).Register();
        new DocumentOperation(Entry("Согласовано с замечаниями"), document.DocumentObject, s.Helper()).Register();
        var approval = s.Rows("DOCOPERATION").Single();
        Assert.Equal(op.Id, approval.Get("OperationID"));
        Assert.Equal("Согласовано с замечаниями", approval.Get("Comment"));
        // An entry with no operation reference throws ArgumentException.
        var noOperation = Object("DOCOPERATION", Guid.NewGuid(), new { State = 1 });
        Assert.Throws<ArgumentException>(() => new DocumentOperation(noOperation, document.DocumentObject, s.Helper()).Register());

        ExchangeObject Task(string name) => Object("TASK", task, new { UID = task, Name = name, WorkInstanceID = 3 }, Ref("ERCID", "DOCUMENT_100", DocUid));
        // A task is created on the document and then renamed by a second import of the same UID.
        new Import.Task(Task("Исполнить"), document.DocumentObject, s.Helper()).Register();
        new Import.Task(Task("Исполнить срочно"), document.DocumentObject, s.Helper()).Register();
        var taskRow = s.Rows("TASK").Single();
        Assert.Equal(document.Id, taskRow.Get("ERCID"));
        Assert.Equal("Исполнить срочно", taskRow.Get("Name"));
    }

    private static ReceiptResult Receipt(string type, string message)
    {
        // Builds a receipt whose document holds only the ReceiptType and Message headers.
        // DescriptionHelper is given no server.
        var description = new DescriptionHelper(null);
        description.AddHeaderParameter("ReceiptType", type);
        description.AddHeaderParameter("Message", message);
        return new ReceiptResult { Receipt = new ExchangePacketAbonentData { Document = description.Document } };
    }

    private static string Header(ReceiptResult receipt, string name) => DescriptionHelper.Parse(null, receipt.Receipt.Document).GetHeaderParameter(name);

    [Fact]
    public void Receipts_PositiveReportsTheRegistration_NegativeKeepsItsMessage()
    {
        var s = new Stand();
        var helper = s.Helper();
        var document = new Document(s.Obj("DOCUMENT_100"), s.Importer, helper);
        document.Register();
        var mail = new Mail(s.Obj(Guid.Parse(MailUid)), helper);

        // A positive receipt carries the temporary number, the sender's number and journal, the
        // mail UID and the sender department.
        var positive = Receipt("Positive", null).MakeInOutReceipt(s.Importer, helper, document, mail);
        Assert.Equal("ReceiptRegistration", positive.Receipt.Tag);
        Assert.Equal("1", Header(positive, "TemporaryRegNumber"));
        Assert.Equal("15-исх", Header(positive, "SourceRegNumber"));
        Assert.Equal("Исходящие", Header(positive, "SourceJournalName"));
        Assert.Equal(MailUid, Header(positive, "OriginalMailUid"));
        Assert.Equal("0d000000-0000-0000-0000-000000000099", Header(positive, "SenderDepartment"));
        var date = (DateTime)s.Server.Find(document.Id).Get("RegistrationDate");
        // The message lists number, registration time and journal, followed on a new line by the
        // office name. The same suffix follows the negative message too.
        Assert.Equal($"Зарегистрированы следующие документы: 1 от {date:dd.MM.yyyy HH:mm:ss} (Входящие){System.Environment.NewLine}Канцелярия", Header(positive, "Message"));

        var negative = Receipt("Negative", "Отказано").MakeInOutReceipt(s.Importer, helper, null, null);
        Assert.Equal($"Отказано{System.Environment.NewLine}Канцелярия", Header(negative, "Message"));
        Assert.Null(Header(negative, "TemporaryRegNumber"));

        // A positive receipt with no document, or a receipt with no data, throws
        // ApplicationException.
        Assert.Throws<ApplicationException>(() => Receipt("Positive", null).MakeInOutReceipt(s.Importer, helper, null, mail));
        Assert.Throws<ApplicationException>(() => new ReceiptResult().MakeInOutReceipt(s.Importer, helper, document, mail));
        Assert.Throws<ApplicationException>(() => new ReceiptResult().MakeBaseReceipt(s.Importer, helper, mail.CurrentObject));

        // A base receipt names the mail as main object, sets IsSendMail to "False" and names
        // department 10 as receiver.
        var baseReceipt = Receipt("Positive", null).MakeBaseReceipt(s.Importer, helper, mail.CurrentObject);
        Assert.Equal(MailUid, Header(baseReceipt, "MainObject"));
        Assert.Equal("False", Header(baseReceipt, "IsSendMail"));
        Assert.Equal("0d000000-0000-0000-0000-000000000010", Header(baseReceipt, "ReceiverDepartment"));
    }

    [Fact]
    public void AddPacketLog_WritesExchangeLogRecords()
    {
        var s = new Stand();
        var uid = Guid.NewGuid();
        // The instance and static forms both write a record with comment, object UID, packet UID
        // and operation code.
        s.Helper().AddPacketLog(uid, "Загружен", 3);
        ImportHelper.AddPacketLog(uid, "Квитанция отправлена", 4, s.PacketData.PacketUid, s.Server, new TextLog(s.Log));

        var records = s.Rows("DORRENOR_LDEXCHANGE_PACKETLOGS").ToList();
        Assert.Equal(new[] { "Загружен", "Квитанция отправлена" }, records.Select(r => r.Get("Comment")));
        Assert.All(records, r => Assert.Equal(uid, r.Get("ObjectUID")));
        Assert.All(records, r => Assert.Equal(s.PacketData.PacketUid, r.Get("PacketUID")));
        Assert.Equal(4L, records[1].Get("Operation"));
    }
}
