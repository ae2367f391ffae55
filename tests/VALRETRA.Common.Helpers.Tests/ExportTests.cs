/*
 * Exercises the export side of the exchange. Most tests import the example packet into a fresh
 * Stand, add rows around the imported document, file or mail, and then run one export class
 * against a new DescriptionHelper. They check which exchange objects, signs and contents the
 * export collected. Options are written as flags on row 41 and read back through the Stand's
 * helper. The helpers at the top read results out of a description: Single finds an object by UID,
 * Value looks a name up across fields, references and child fields, and Uid reads a row's stored
 * UID.
 */
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Exchange.Script.Common.Filters;
using LanDocs.StandIn;
using VALRETRA.Common.Helpers.DORRENOR;
using VALRETRA.Common.Helpers.Export;
using VALRETRA.Common.Helpers.Import;
using Xunit;
using static VALRETRA.Common.Helpers.Tests.Stand;

namespace VALRETRA.Common.Helpers.Tests;

public class ExportTests
{
    /// <summary>
    /// Expected UID of the DOCUMENTFILEUID record of the imported file. The test reads it back
    /// twice: as text in FileGlobalID and as a Guid in OriginalFileGlobalID.
    /// </summary>
    private const string FileGlobalUid = "0e000000-0000-0000-0000-000000000001";

    /// <summary>The example packet imported: the installation now holds its document, file and mail.</summary>
    private static (Stand s, long doc, long file, long mail) Imported()
    {
        // A new Stand per call keeps each test independent of the others. The returned row IDs are
        // what the export constructors and Uid take.
        var s = new Stand();
        var document = s.ImportDocumentAndMail();
        // Single() holds because the example packet brings exactly one file. The mail row is
        // located through the UID it had in the packet.
        return (s, document.Id, s.Rows("DOCUMENTFILE").Single().Id, s.Server.FindByUid("INSTRUCTION", Guid.Parse(MailUid)).Id);
    }

    /// <summary>
    /// Each flag is written as a column of row 41 before a new helper is built. As a result, the
    /// returned options reflect every flag passed here. With no flags, the options are those the
    /// Stand already holds.
    /// </summary>
    private static ImportExportOptions Options(Stand s, params (string Name, object Value)[] flags)
    {
        foreach (var (name, value) in flags)
            s.Set(41, name, value);
        return s.Helper().Options;
    }

    /// <summary>
    /// Every export object gets its own TextLog over the one log writer the Stand shares.
    /// </summary>
    private static TextLog Log(Stand s) => new(s.Log);

    /// <summary>
    /// Accepts a Guid or a string because the UID goes through ToString and Guid.Parse. Single()
    /// fails the test when none or several objects carry that UID.
    /// </summary>
    private static ExchangeObject Single(DescriptionHelper d, object uid) => d.GetObjects(ObjectFilter.ByUid(Guid.Parse(uid.ToString()))).Single();

    /// <summary>
    /// Fields, references and childs are joined into one sequence, so the first entry with the name
    /// wins. A name that is absent yields null, which tests use to assert that an attribute was
    /// left out of the export.
    /// </summary>
    private static object Value(ExchangeObject o, string name) =>
        o.Fields.Concat<ExchangeObjectSimpleField>(o.References).Concat(o.Childs).FirstOrDefault(f => f.Name == name)?.Value;

    /// <summary>
    /// The cast assumes the row keeps UID as a Guid.
    /// </summary>
    private static Guid Uid(Stand s, long id) => (Guid)s.Server.Find(id).Get("UID");

    [Fact]
    public void Mail_AddsBasicsSignsSheafsAndActualVersions()
    {
        var (s, doc, file, mail) = Imported();
        // The operation, its sign and the sheaf all hang on the mail. The asserts below expect
        // each of them to be pulled into the description along with it.
        var op = s.Add("OPERATION", ("Name", "Подписание"), ("OBJECT", mail), ("MEMBER", 12));
        s.Add("OBJECTESIGN", ("Object", mail), ("Operation", op), ("Sign", new byte[] { 5 }));
        // A child instruction joined to the mail by an INSTRUCTIONSHEAF row. UpdMaster is the mail
        // and UpdSlave is the child.
        var child = s.Add("INSTRUCTION", ("Text", "Ответ"), ("ParentID", mail));
        s.Add("INSTRUCTIONSHEAF", ("UpdMaster", mail), ("UpdSlave", child));
        s.Set(mail, "WORKER", 12);
        var d = new DescriptionHelper(s.Server);
        var export = new Export.Mail(mail, s.Server, s.Server.Metadata, d, s.Exporter.GetReadOnlyObject, Log(s));

        // Null options add nothing at all. The description stays empty until real options are
        // passed.
        export.AddBasicsToDescription(null);
        Assert.Empty(d.Objects);
        export.AddBasicsToDescription(Options(s));
        // SetAsMainMail marks the mail's exported object, which then carries IsMainMail as the
        // string "true".
        export.SetAsMainMail();

        var mailObj = Single(d, MailUid);
        Assert.Equal("true", Value(mailObj, "IsMainMail"));
        Assert.Equal(Guid.Parse(MailUid), Value(mailObj, "OriginalObjUid"));
        // Exactly one sign is expected, and its Object must be the mail's UID. Both sides are
        // compared as text.
        Assert.Equal(Uid(s, mail).ToString(), Value(d.Signs.Single(), "Object").ToString());
        Assert.Contains(d.Objects, o => o.Uid == Uid(s, op));
        var sheaf = d.GetObjects(ObjectFilter.ByEntityName("INSTRUCTIONSHEAF")).Single();
        Assert.Equal(Uid(s, child), Value(sheaf, "UpdSlave"));
        // The link from mail to file is exported as an LDMAILVERSION object whose VersionID is the
        // file's UID. The file's bytes land in Contents unchanged.
        var version = d.GetObjects(ObjectFilter.ByEntityName("LDMAILVERSION")).Single();
        Assert.Equal(Guid.Parse(FileUid), Value(version, "VersionID"));
        Assert.Equal(s.Server.Find(file).Content, d.Contents.Single().Data);

        // The mail node lists the mail first and its child after it.
        Assert.Equal(new[] { mail, child }, export.GetMailNode());
        // The document sits in journal 20. An ID that matches no document gives 0 rather than an
        // exception.
        Assert.Equal(20, export.GetJournalByDoc(doc));
        Assert.Equal(0, export.GetJournalByDoc(123456));
        Assert.Equal(file, ((IIdentifiableBusinessObject)export.GetVersions().Single()).ID);
        Assert.Equal(10, export.GetReceiver().ID);
        // Member references come back as 10 and then 12 twice, in that order.
        Assert.Equal(new long[] { 10, 12, 12 }, export.GetAllMemberReferencedObjects().Select(o => o.ID));
        // Giving Mail the document's ID in place of a mail's ends in an ArgumentException.
        Assert.Throws<ArgumentException>(() => new Export.Mail(doc, s.Server, s.Server.Metadata, d, s.Exporter.GetReadOnlyObject, Log(s)).AddToDescription());
    }

    [Fact]
    public void MailDocument_AddsOperationsUsersTasksAndHistoryByOptions()
    {
        // The same setup runs once with every option on and once with every option off. Each pass
        // builds its own Stand, so rows from the first pass cannot affect the second.
        foreach (var on in new[] { true, false })
        {
            var (s, doc, file, mail) = Imported();
            var op = s.Add("OPERATION", ("Name", "Подписание"), ("OBJECT", doc), ("MEMBER", 12), ("VersionESign", file), ("Comment", "ЭП"));
            s.Add("OBJECTESIGN", ("Object", doc), ("Operation", op), ("Sign", new byte[] { 1 }));
            s.Add("USERFORCODING", ("DocumentID", doc), ("UserID", 12));
            var task = s.Add("TASK", ("Name", "Ответить"), ("ERCID", doc));
            var entry = s.Add("DOCOPERATION", ("DocID", doc), ("OperationID", op), ("Visor", 12), ("State", 1));
            var flag = on ? "+" : "-";
            // "On" maps to "+" and operations mode 1; "off" maps to "-" and mode 2. Under both
            // modes the DOCOPERATION entry and its operation are still exported, as the next
            // asserts show.
            var options = Options(s, ("IsExportSign", flag), ("IsExportDocOptions", flag), ("IsExportDocTasks", flag), ("ExportDocOperationsMode", on ? 1 : 2));
            var d = new DescriptionHelper(s.Server);
            var document = new MailDocument(doc, s.Server, s.Server.Metadata, d, s.Exporter.GetReadOnlyObject, Log(s));
            document.AddToDescription(options);

            Assert.Equal(Guid.Parse(DocUid), Value(Single(d, DocUid), "OriginalObjUid"));
            Assert.Contains(d.Objects, o => o.Uid == Uid(s, entry));
            Assert.Contains(d.Objects, o => o.Uid == Uid(s, op));
            // Tasks, user codings and signs reach the description only when their flags are on.
            Assert.Equal(on, d.Objects.Any(o => o.Uid == Uid(s, task)));
            Assert.Equal(on, d.Objects.Any(o => o.EntityName == "USERFORCODING"));
            Assert.Equal(on ? 1 : 0, d.Signs.Count);
            // The ID lists on MailDocument are filled whatever the flags, since these asserts hold
            // in both passes.
            Assert.Equal(new[] { file }, document.FileIds);
            Assert.Equal(new[] { mail }, document.Instructions);
            Assert.Single(document.Users);
            Assert.Single(document.Tasks);
            Assert.Single(document.Operations);
            Assert.Empty(document.Sheafs);
        }
    }

    [Fact]
    public void MailDocument_FullAndMinimalDescriptions()
    {
        var (s, doc, file, mail) = Imported();
        // A nomenclature is set on the card, yet Value must find no NomenclatureID in the export.
        s.Set(doc, "NomenclatureID", s.Add("NOMENCLATURE", ("Name", "01-05")));
        var d = new DescriptionHelper(s.Server);
        new MailDocument(doc, s.Server, s.Server.Metadata, d, s.Exporter.GetReadOnlyObject, Log(s)).AddToDescription();

        var card = Single(d, DocUid);
        Assert.Null(Value(card, "NomenclatureID"));
        // The card's FILES entry holds the file's UID. The file itself and journal 20 are added as
        // separate objects.
        Assert.Equal(Guid.Parse(FileUid), Value(card, "FILES"));
        Assert.Contains(d.Objects, o => o.Uid == Guid.Parse(FileUid));
        Assert.Contains(d.Objects, o => o.EntityName == "ABSTRACTJOURNAL" && o.Uid == Uid(s, 20));

        // A fresh description lets the minimal export be checked as the only object present.
        d = new DescriptionHelper(s.Server);
        new MailDocument(doc, s.Server, s.Server.Metadata, d, s.Exporter.GetReadOnlyObject, Log(s)).AddMinimalToDescription();
        Assert.Equal(Guid.Parse(DocUid), Value(d.Objects.Single(), "OriginalObjUid"));
    }

    [Fact]
    public void MailVersion_AddsContentOnceWithGlobalUidSignsStampsAndRights()
    {
        var (s, doc, file, mail) = Imported();
        // Prepares one object sign, one external signature, one stamp and one right on the file.
        // With the three flags on, each of them is expected in the description.
        s.Add("OBJECTESIGN", ("Object", file), ("Sign", new byte[] { 7 }));
        var external = s.Add("EXTERNALSIGNATURE", ("VersionID", file), ("Sign", new byte[] { 8 }));
        var stamp = s.Add("STAMP", ("VERSION", file), ("Text", "Вх. № 1"));
        s.Add("RIGHTOBJECT", ("ID", file), ("MemberID", 12), ("RightID", 1));
        var options = Options(s, ("IsExportSign", "+"), ("IsExportRegStamps", "+"), ("IsExportFileRights", "+"));
        var d = new DescriptionHelper(s.Server);
        var version = new MailVersion(s.Exporter.ObjectManager.GetBusinessObject(file, "DOCUMENTFILE"), s.Server.Metadata, s.Server, d, s.Exporter.GetReadOnlyObject, Log(s));
        // Adding the same version twice must not duplicate its content; Assert.Single on Contents
        // checks this.
        version.AddToDescription(options);
        version.AddToDescription(options);

        Assert.Single(d.Contents);
        Assert.Equal(Guid.Parse(FileUid), Value(Single(d, FileUid), "OriginalObjUid"));
        var globalUid = d.GetObjects(ObjectFilter.ByEntityName("DOCUMENTFILEUID")).Single();
        // FileGlobalID carries the UID as text, while OriginalFileGlobalID carries it as a Guid.
        Assert.Equal(FileGlobalUid, Value(globalUid, "FileGlobalID"));
        Assert.Equal(Guid.Parse(FileGlobalUid), Value(globalUid, "OriginalFileGlobalID"));
        Assert.Single(d.Signs);
        Assert.Contains(d.Objects, o => o.Uid == Uid(s, external));
        Assert.Contains(d.Objects, o => o.Uid == Uid(s, stamp));
        Assert.Single(d.GetObjects(ObjectFilter.ByEntityName("RIGHTOBJECT")));
        // For the file's first version, the actual file is that file itself.
        Assert.Equal(file, version.GetActualFileId());
        Assert.Equal(Guid.Parse(FileUid), version.GetActualFileUid());

        // A second VERSION row whose FILE points at the original file, with VerN 2.
        // GetActualFileId follows FILE back to the original, and the version node lists the
        // original before the new version.
        var second = s.Add("VERSION", ("DocumentID", doc), ("FILE", file), ("FileNumber", 1), ("VerN", 2), ("Name", "Акт.txt"));
        var versionTwo = new MailVersion(second, s.Server.Metadata, s.Server, d, s.Exporter.GetReadOnlyObject, Log(s));
        Assert.Equal(file, versionTwo.GetActualFileId());
        Assert.Equal(new[] { file, second }, versionTwo.GetVersionNode());
    }

    [Fact]
    public void MailVersion_AddToDescription_LinksTheVersionToItsActualFile()
    {
        var (s, doc, file, mail) = Imported();
        var second = s.Add("VERSION", ("DocumentID", doc), ("FILE", file), ("FileNumber", 1), ("VerN", 2));
        var d = new DescriptionHelper(s.Server);
        // The version object is added up front so it exists for the assert below. Its VERSION
        // reference must then hold the original file's UID, and the single content entry belongs
        // to that file.
        d.AddObject(second);
        new MailVersion(second, s.Server.Metadata, s.Server, d, s.Exporter.GetReadOnlyObject, Log(s)).AddToDescription();

        Assert.Equal(Guid.Parse(FileUid), Value(Single(d, Uid(s, second)), "VERSION"));
        Assert.Equal(Guid.Parse(FileUid), d.Contents.Single().ObjectUid);
    }

    [Fact]
    public void DocumentFileAndDocOperation_AddThemselvesToTheDescription()
    {
        var (s, doc, file, mail) = Imported();
        var d = new DescriptionHelper(s.Server);
        var fileObject = s.Exporter.ObjectManager.GetBusinessObject(file, "DOCUMENTFILE");
        var exportFile = new Export.DocumentFile(fileObject, s.Server, d, s.Exporter.GetReadOnlyObject, Log(s));
        exportFile.AddToDescription();
        var fileObj = Single(d, FileUid);
        // Version-number columns are left out of an exported DOCUMENTFILE, while Name is kept.
        Assert.Null(Value(fileObj, "FileNumber"));
        Assert.Null(Value(fileObj, "VerN"));
        Assert.Equal("Акт.txt", Value(fileObj, "Name"));
        Assert.Single(d.Contents);
        // RemoveFromDescription takes the file's content out again.
        exportFile.RemoveFromDescription();
        Assert.Empty(d.Contents);

        var op = s.Add("OPERATION", ("Name", "Согласование"), ("OBJECT", doc), ("Comment", "без замечаний"));
        var entry = s.Add("DOCOPERATION", ("DocID", doc), ("OperationID", op), ("Visor", 12), ("State", 1));
        new DocOperation(s.Exporter.ObjectManager.GetBusinessObject(entry, "DOCOPERATION"), s.Server, d, s.Exporter.GetReadOnlyObject, Log(s)).AddToDescription();
        var operation = Single(d, Uid(s, op));
        Assert.Equal("Согласование", Value(operation, "Name"));
        // Comment is dropped from the exported operation. The Visor, user 12, is pulled in as a
        // referenced object.
        Assert.Null(Value(operation, "Comment"));
        Assert.Contains(d.Objects, o => o.Uid == Uid(s, 12));
        // Reads the attribute names of a named group of the DOCOPERATION entity. A null entity
        // gives null instead of an exception.
        var attributes = DocOperation.GetGroupMembersAttributes(s.Server.Metadata.GetEntity("DOCOPERATION"), "FrmListFullBallons");
        Assert.Contains("OperationID", attributes);
        Assert.Null(DocOperation.GetGroupMembersAttributes(null, "Any"));
    }

    [Fact]
    public void Vocabulary_CreateExportsUsersWithoutLoginAndFindsTheirRootDepartment()
    {
        var (s, doc, file, mail) = Imported();
        var d = new DescriptionHelper(s.Server);
        // Create picks the export class from the object's type. A USER becomes Export.User; a
        // DEPARTMENT becomes some other Vocabulary.
        var user = Export.Vocabulary.Create(s.Exporter.GetReadOnlyObject("USER", 12), s.Server, d, s.Exporter.GetReadOnlyObject, Log(s));
        Assert.IsType<Export.User>(user);
        user.AddToDescription();
        var userObj = Single(d, Uid(s, 12));
        // Login is withheld from an exported user, while Name is kept.
        Assert.Null(Value(userObj, "Login"));
        Assert.Equal("Иванов И.И.", Value(userObj, "Name"));
        // The user's root department is 10, reported both as a row and as a UID.
        Assert.Equal(10, ((Export.User)user).GetRootDepartment().ID);
        Assert.Equal(Uid(s, 10), ((Export.User)user).GetRootDepartmentUid());

        var department = Export.Vocabulary.Create(s.Exporter.GetReadOnlyObject("DEPARTMENT", 11), s.Server, d, s.Exporter.GetReadOnlyObject, Log(s));
        Assert.IsNotType<Export.User>(department);
        // A Vocabulary can also be built straight from a row ID plus metadata.
        new Export.Vocabulary(11, s.Server, s.Server.Metadata, d, s.Exporter.GetReadOnlyObject, Log(s)).AddToDescription();
        Assert.Equal("Отдел снабжения", Value(Single(d, Uid(s, 11)), "Name"));
    }

    [Fact]
    public void Extenders_LoadOptionsFollowReferencesMapObjectsAndResolveReceivers()
    {
        var (s, doc, file, mail) = Imported();
        var exporter = s.Exporter;
        // The Stand holds four vocabulary option rows. Under them DEPARTMENT is exchangeable and
        // USER is not.
        var vocOptions = exporter.LoadVocOptions();
        Assert.Equal(4, vocOptions.Count);
        var d = new DescriptionHelper(s.Server);
        var helper = new ExportHelper(exporter, d, new ImportExportOptions(1, vocOptions) { DefaultDomainId = 1 });
        Assert.True(helper.IsExchangeable("DEPARTMENT"));
        Assert.False(helper.IsExchangeable("USER"));

        // The mail's receiver becomes department 11, and 10 is made a child of 11. Following every
        // reference from the mail must then reach both departments.
        s.Set(mail, "RECEIVER", 11);
        s.Set(10, "ParentID", 11);
        new Export.Mail(mail, s.Server, s.Server.Metadata, d, exporter.GetReadOnlyObject, Log(s)).AddToDescription();
        exporter.AddAllReferences(helper);
        Assert.Equal(new long[] { 10, 11 }, d.GetObjects(ObjectFilter.ByEntityName("DEPARTMENT")).Select(o => s.Server.FindByUid("DEPARTMENT", o.Uid.Value).Id).OrderBy(i => i));

        // MapAllObjects writes an object map row for department 11 whose new and original UIDs are
        // equal.
        exporter.MapAllObjects(helper);
        Assert.Contains(s.Rows("DORRENOR_LDEXCHANGE_OBJECTMAP"), m => Equals(m.Get("NewObjectUid"), Uid(s, 11)) && Equals(m.Get("OriginalObjUid"), Uid(s, 11)));
        // Called twice on purpose: the second call must not add another OriginalObjUid field.
        exporter.AddMappingsForAllObjects(d);
        exporter.AddMappingsForAllObjects(d);
        Assert.Single(Single(d, Uid(s, 11)).Fields, f => f.Name == "OriginalObjUid");

        // With 10 detached from 11, both user 12 and department 11 resolve to receiver 10. The
        // document's ID is rejected with an ArgumentException.
        s.Set(10, "ParentID", null);
        Assert.Equal(10, exporter.GetReceiver(12).ID);
        Assert.Equal(10, exporter.GetReceiver(11).ID);
        Assert.Throws<ArgumentException>(() => exporter.GetReceiver(doc));

        // GetOptionValue returns the option as text. An unknown name and an empty value both throw
        // ArgumentException.
        Assert.Equal("1", exporter.ObjectManager.GetOptionValue("DefaultDomainID"));
        Assert.Throws<ArgumentException>(() => exporter.ObjectManager.GetOptionValue("Нет"));
        s.Add("OPTION", ("Name", "Пустой"), ("Value", ""));
        Assert.Throws<ArgumentException>(() => exporter.ObjectManager.GetOptionValue("Пустой"));

        // Two operations with the same name are attached, one to the document and one to the mail.
        // GetOperations for the document must return only the one whose OBJECT is the document.
        var op = s.Add("OPERATION", ("Name", "Просмотр"), ("OBJECT", doc));
        s.Add("OPERATION", ("Name", "Просмотр"), ("OBJECT", mail));
        var container = (IObjectListContainer)exporter.GetReadOnlyObject("DOCUMENT", doc);
        Assert.Equal(new[] { op }, container.GetOperations(doc).Select(o => o.Attr<long>("ID")));
    }
}
