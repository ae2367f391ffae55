/*
 * Covers importing the document part of a packet. It checks how ImportHelper works out the
 * receiver department, domain, registration journal and import flags, and how Journal resolves a
 * journal reference. It also checks how Document registers a card, updates it on a later delivery
 * and adds files, versions, signs, stamps and operations. Each test starts from a new Stand
 * holding the example packet. Redeliver is called between imports to deliver it again, and s.Obj
 * edits packet objects before the next import.
 */
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.StandIn;
using VALRETRA.Common.Helpers.DORRENOR.Enums;
using VALRETRA.Common.Helpers.Import;
using VALRETRA.Common.Helpers.Import.VocabularyStrategy.Interfaces;
using Xunit;
using static VALRETRA.Common.Helpers.Tests.Stand;

namespace VALRETRA.Common.Helpers.Tests;

public class ImportDocumentTests
{

    [Fact]
    public void ImportHelper_LoadsReceiverDomainJournalAndOptions()
    {
        var s = new Stand();
        // A helper built straight from packet and packet data gets domain and vocabulary options
        // but journal 0.
        var domainOnly = new ImportHelper(s.Importer, s.Packet, s.PacketData).Options;
        Assert.Equal(1, domainOnly.DomainId);
        Assert.Equal(1, domainOnly.DefaultDomainId);
        Assert.Equal(0, domainOnly.RegJournalId);
        // By default DEPARTMENT is domained and USER skips updates.
        Assert.Equal(VocClass.Domained, domainOnly.VocOptions.Single(v => v.ObjectTypeName == "DEPARTMENT").Class);
        Assert.True(domainOnly.VocOptions.Single(v => v.ObjectTypeName == "USER").IsSkipUpdate);

        // Through the Stand's helper, the options also carry journal 20, all files, signs on,
        // versions limited to the actual one and all document operations.
        var options = s.Helper().Options;
        Assert.Equal(20, options.RegJournalId);
        Assert.Equal(FilesImportExportMode.AllFiles, options.FilesImportMode);
        Assert.True(options.IsImportSign);
        Assert.False(options.IsImportAllVersions);
        Assert.Equal(DocOperationsImportExportMode.AllOperations, options.ImportDocOperationsMode);
    }

    [Fact]
    public void ImportHelper_RejectsMissingOrUnknownReceiverAndRemoteDomain()
    {
        var s = new Stand();
        // Three receiver headers are tried in turn: a value that is not a Guid, a Guid no
        // department has, and a known department moved to domain -1. Each one stops helper
        // creation with ArgumentException; the last one's message speaks of the remote domain.
        s.Packet.AddHeaderParameter("ReceiverDepartment", "нет");
        Assert.Throws<ArgumentException>(() => s.Helper());
        s.Packet.AddHeaderParameter("ReceiverDepartment", Guid.NewGuid().ToString());
        Assert.Throws<ArgumentException>(() => s.Helper());
        s.Packet.AddHeaderParameter("ReceiverDepartment", "0d000000-0000-0000-0000-000000000010");
        s.Set(10, "DomainID", -1);
        Assert.Contains("удалённым", Assert.Throws<ArgumentException>(() => s.Helper()).Message);
    }

    [Fact]
    public void ImportHelper_FindsJournalBySheafThenDomainThenOption_WithDefaultOptions()
    {
        var s = new Stand();
        // A new journal tied through DORRENOR_DOMAINJOURNAL to owner domain 1 is chosen over
        // journal 20. Row 40 first gets a random SenderGUID, and the options read afterwards have
        // files mode None.
        var archive = s.Add("ABSTRACTJOURNAL", ("Name", "Архив"), ("CARD", 100), ("State", 1));
        s.Set(40, "SenderGUID", Guid.NewGuid().ToString());
        var domainJournal = s.Add("DORRENOR_DOMAINJOURNAL", ("OwnerDomainID", 1), ("JournalID", archive));
        var options = s.Helper().Options;
        Assert.Equal(archive, options.RegJournalId);
        Assert.Equal(FilesImportExportMode.None, options.FilesImportMode);

        // Once the domain journal belongs to domain 2, the choice falls back to journal 20.
        s.Set(domainJournal, "OwnerDomainID", 2);
        Assert.Equal(20, s.Helper().Options.RegJournalId);

        // A Value of "0" in row 2 makes helper creation throw. So do journals 99 and 98 set on
        // rows 41 and 42.
        s.Set(2, "Value", "0");
        Assert.Throws<ApplicationException>(() => s.Helper());
        s.Set(2, "Value", "20");
        s.Set(41, "JournalID", 99);
        s.Set(42, "JournalID", 98);
        Assert.Throws<ApplicationException>(() => s.Helper());
    }

    [Fact]
    public void ImportHelper_TakesTheJournalOfAnAlreadyImportedDocument()
    {
        var s = new Stand();
        var document = s.ImportDocument();
        var archive = s.Add("ABSTRACTJOURNAL", ("Name", "Архив"), ("CARD", 100), ("State", 1));
        // The imported card is moved to the new journal, and the redelivered card gets an empty
        // OriginalObjUid field. The helper then takes the journal from the card already in the
        // installation.
        s.Set(document.Id, "ContainerID", archive);
        s.Redeliver();
        s.Obj("DOCUMENT_100").Fields.Add(new ExchangeObjectField { Name = "OriginalObjUid" });
        Assert.Equal(archive, s.Helper().Options.RegJournalId);
    }

    [Fact]
    public void Journal_ResolvesJournalIdThenContainerId()
    {
        var s = new Stand();
        var log = new TextLog(TextWriter.Null);
        // The journal is found from the document object's JournalID reference, and its name comes
        // from the packet.
        var journal = new Journal(s.Obj("DOCUMENT_100"), s.Packet, log);
        Assert.True(journal.HasValue);
        Assert.Equal("Исходящие", journal.Name);

        var reference = s.Obj("DOCUMENT_100").References.Single(r => r.Name == "JournalID");
        // Renamed to ContainerID, the reference still resolves to the same journal.
        reference.Name = "ContainerID";
        Assert.Equal("Исходящие", new Journal(s.Obj("DOCUMENT_100"), s.Packet, log).Name);

        var unknown = Guid.NewGuid();
        // An unknown Guid leaves HasValue false but keeps that Guid in Uid. A value that is not a
        // Guid gives no journal at all.
        reference.Value = unknown.ToString();
        journal = new Journal(s.Obj("DOCUMENT_100"), s.Packet, log);
        Assert.False(journal.HasValue);
        Assert.Equal(unknown, journal.Uid);

        reference.Value = "журнал";
        Assert.False(new Journal(s.Obj("DOCUMENT_100"), s.Packet, log).HasValue);
    }

    [Fact]
    public void Document_Register_CreatesCardInTargetJournalWithMappedAttributesFileAndMap()
    {
        var s = new Stand();
        var document = s.ImportDocument();

        // The card keeps entity DOCUMENT_100, lands in journal 20 with JournalID and ContainerID
        // both set, and holds the sender's number in NOutDoc.
        var card = s.Server.Find(document.Id);
        Assert.Equal("DOCUMENT_100", card.Entity.Name);
        Assert.Equal(20L, card.Get("JournalID"));
        Assert.Equal(20L, card.Get("ContainerID"));
        Assert.Equal("15-исх", card.Get("NOutDoc"));
        Assert.Equal(new DateTime(2024, 5, 14), card.Get("NOutDocDate"));
        Assert.Equal("О поставке оборудования", card.Get("Annotation"));
        // The correspondent is created as the only ORGANIZATION row and referenced from the card
        // by its ID.
        var organization = s.Rows("ORGANIZATION").Single();
        Assert.Equal(organization.Id, card.Get("Correspondent"));
        Assert.Equal(Guid.Parse(DocUid), card.Get("UID"));
        // An object map row records the document's UID from the packet.
        Assert.Contains(s.Rows("DORRENOR_LDEXCHANGE_OBJECTMAP"), m => LanDocsServer.Same(m.Get("OriginalObjUid"), DocUid));

        // The one file takes its name and content from the packet, and its UID goes into
        // FilesUids.
        var file = s.Rows("DOCUMENTFILE").Single();
        Assert.Equal(document.Id, file.Get("DocumentID"));
        Assert.Equal("Акт.txt", file.Get("Name"));
        Assert.StartsWith("Акт приёма-передачи", System.Text.Encoding.UTF8.GetString(file.Content));
        Assert.Equal(new[] { Guid.Parse(FileUid) }, document.FilesUids);
    }

    [Fact]
    public void Document_SecondImport_LeavesUnchangedCardOrUpdatesChangedAttributes()
    {
        var s = new Stand();
        var first = s.ImportDocument();
        var number = s.Server.Find(first.Id).Get("RegistrationNumber");
        s.Redeliver();
        // The second delivery finds the card, sets IsExisted and adds no document or version row.
        // Nothing is logged as updated when no attribute changed.
        var second = s.ImportDocument();
        Assert.Equal(first.Id, second.Id);
        Assert.True(second.IsExisted);
        Assert.Single(s.Rows("DOCUMENT"));
        Assert.Single(s.Rows("VERSION"));
        Assert.DoesNotContain("Обновлен документ", s.Log.ToString());

        s.Redeliver();
        // The third delivery changes the annotation, empties the registration date and adds an
        // empty NOutDocDate field. The annotation is updated, the registration number stays as it
        // was, and the update is logged.
        s.Obj("DOCUMENT_100").Fields.Single(f => f.Name == "Annotation").Value = "Изменено";
        s.Obj("DOCUMENT_100").Fields.Single(f => f.Name == "RegistrationDate").Value = null;
        s.Obj("DOCUMENT_100").Fields.Add(new ExchangeObjectField { Name = "NOutDocDate", OwnerEntityName = "DOCUMENT_100" });
        var third = s.ImportDocument();
        Assert.Equal(first.Id, third.Id);
        Assert.Equal("Изменено", s.Server.Find(first.Id).Get("Annotation"));
        Assert.Equal(number, s.Server.Find(first.Id).Get("RegistrationNumber"));
        Assert.Contains("Обновлен документ", s.Log.ToString());
    }

    [Fact]
    public void Document_RegisteredUnderTheJournalsCardEntity_IsFoundOnASecondDelivery()
    {
        var s = new Stand();
        // Card type 3229 is inserted with that fixed ID and given to journal 20. An attribute
        // mapping from DOCUMENT_3227 to DOCUMENT_3229 sends RegistrationNumber into NOutDoc.
        s.Server.Insert(s.Server.Entity("CARD"), new Dictionary<string, object> { { "Name", "Письмо" } }, 3229);
        s.Set(20, "CARD", 3229);
        s.Add("DORRENOR_LDEXCHANGE_MAPATTR", ("SourceEntityName", "DOCUMENT_3227"), ("DestEntityName", "DOCUMENT_3229"),
            ("SourceAttribute", "RegistrationNumber"), ("DestAttribute", "NOutDoc"), ("Mode", 1));
        var ids = new List<long>();
        // Two deliveries of the object renamed to DOCUMENT_3227. Both must resolve to one card of
        // the journal's entity and record the same ID in ProceedObjects.
        for (var delivery = 0; delivery < 2; delivery++)
        {
            s.Redeliver();
            var obj = s.Obj("DOCUMENT_100");
            obj.EntityName = "DOCUMENT_3227";
            var helper = new ImportHelper(s.Importer, s.Packet, s.PacketData, obj);
            new Document(obj, s.Importer, helper).Register();
            ids.Add(helper.ProceedObjects[Guid.Parse(DocUid)]);
        }
        var card = s.Rows("DOCUMENT").Single();
        Assert.Equal("DOCUMENT_3229", card.Entity.Name);
        Assert.Equal("15-исх", card.Get("NOutDoc"));
        Assert.Equal(new[] { card.Id, card.Id }, ids);
    }

    [Fact]
    public void Document_AddOperations_RegistersTheOperationThenTheApprovalEntry()
    {
        var s = new Stand();
        Guid operation = Guid.NewGuid(), entry = Guid.NewGuid();
        // An operation on the document, plus a DOCOPERATION entry that points at it, are added to
        // the packet.
        s.Packet.Objects.Add(Object("OPERATION", operation, new { UID = operation, Name = "Согласование", StartDateTime = "2024-05-14T10:00:00" },
            Ref("OBJECT", "DOCUMENT_100", DocUid), Ref("MEMBER", "USER", UserUid), Ref("PhysicalUserID", "USER", UserUid)));
        s.Packet.Objects.Add(Object("DOCOPERATION", entry, new { UID = entry, State = 1 },
            Ref("DocID", "DOCUMENT_100", DocUid), Ref("OperationID", "OPERATION", operation), Ref("Visor", "USER", UserUid)));
        var document = s.ImportDocument();
        // AddOperations runs after the import, so the document's ID exists to fill OBJECT and
        // DocID.
        document.AddOperations();

        var op = s.Rows("OPERATION").Single();
        Assert.Equal(document.Id, op.Get("OBJECT"));
        Assert.Equal(12L, op.Get("MEMBER"));
        // SessionID points at a session row whose UserID is 12.
        Assert.Equal(12L, s.Server.Find((long)op.Get("SessionID")).Get("UserID"));
        var approval = s.Rows("DOCOPERATION").Single();
        Assert.Equal(document.Id, approval.Get("DocID"));
        Assert.Equal(op.Id, approval.Get("OperationID"));
        Assert.Equal(new[] { entry }, document.DocOperations);
    }

    [Fact]
    public void Document_RegisterAsSheafDocument_AddsFilesOnlyInCardsAndFilesMode()
    {
        var s = new Stand();
        var sheaf = new Document(s.Obj("DOCUMENT_100"), s.Importer, s.Helper());
        // In the default mode the sheaf document is registered in the given journal without files.
        // A second Stand with CardsAndFiles on row 41 brings in the one file.
        sheaf.RegisterAsSheafDocument(20);
        Assert.Equal(20L, s.Server.Find(sheaf.Id).Get("JournalID"));
        Assert.Empty(s.Rows("DOCUMENTFILE"));

        s = new Stand();
        s.Set(41, "ImportSheafDocsMode", (int)SheafDocsImportExportMode.CardsAndFiles);
        sheaf = new Document(s.Obj("DOCUMENT_100"), s.Importer, s.Helper());
        sheaf.RegisterAsSheafDocument(20);
        Assert.Single(s.Rows("DOCUMENTFILE"));
    }

    [Theory]
    [InlineData(FilesImportExportMode.None, "Outgoing docs", 0)]
    [InlineData(FilesImportExportMode.AllFiles, "Outgoing docs", 1)]
    [InlineData(FilesImportExportMode.MessageFiles, "Outgoing docs", 1)]
    [InlineData(FilesImportExportMode.None, "Incoming docs", 1)]
    public void Document_AddFiles_FollowsFilesImportModeForOutgoingDocsPackets(FilesImportExportMode mode, string tag, int files)
    {
        // The files mode is only applied to packets tagged "Outgoing docs". None gives no file,
        // while AllFiles and MessageFiles give the one file. An "Incoming docs" packet gets its
        // file even under None.
        var s = new Stand();
        s.Set(41, "ImportFilesMode", (int)mode);
        s.PacketData.Tag = tag;
        s.ImportDocument();
        Assert.Equal(files, s.Rows("DOCUMENTFILE").Count());
    }

    [Fact]
    public void DocumentFile_OfAKnownFile_AddsANewVersion()
    {
        var s = new Stand();
        var document = s.ImportDocument();
        s.Redeliver();
        var version = Guid.NewGuid();
        // The redelivered file gets a new UID and new content, so it arrives as a new version of
        // the known file.
        var file = s.Obj(Guid.Parse(FileUid));
        file.Uid = version;
        file.Fields.Single(f => f.Name == "UID").Value = version.ToString();
        s.Packet.Contents.Clear();
        s.AddContent("act2.txt", "Акт, редакция 2", version);
        s.ImportDocument();

        // Two VERSION rows exist for the document. The second points back to the first through
        // FILE and carries the new UID and content, while both share one DOCUMENTFILEUID row.
        var versions = s.Rows("VERSION").Where(v => Equals(v.Get("DocumentID"), document.Id)).ToList();
        Assert.Equal(2, versions.Count);
        Assert.Equal("VERSION", versions[1].Entity.Name);
        Assert.Equal(versions[0].Id, versions[1].Get("FILE"));
        Assert.Equal(version, versions[1].Get("UID"));
        Assert.Equal("Акт, редакция 2", System.Text.Encoding.UTF8.GetString(versions[1].Content));
        Assert.Single(s.Rows("DOCUMENTFILEUID"));
    }

    [Fact]
    public void DocumentFile_ArrivingAsANewVersion_HandsItsVersionOnToItsSignatureAndOperation()
    {
        var s = new Stand();
        // With all versions imported, an earlier VERSION sharing the file's global ID arrives
        // alongside the file. The packet's file is then stored as a VERSION row, and the sign and
        // operation addressed to it must follow it there.
        s.Set(41, "IsImportAllVersions", "+");
        Guid earlier = Guid.NewGuid(), operation = Guid.NewGuid();
        s.Packet.Objects.Add(Object("VERSION", earlier, new { UID = earlier, Name = "Акт.txt", VerN = 1 },
            Ref("DocumentID", "DOCUMENT_100", DocUid), Ref("FileGlobalID", "DOCUMENTFILEUID", "0e000000-0000-0000-0000-000000000001")));
        s.AddContent("act1.txt", "Акт, редакция 1", earlier);
        s.Packet.Objects.Add(Object("OPERATION", operation, new { UID = operation, Name = "Подписание" },
            Ref("OBJECT", "DOCUMENTFILE", FileUid), Ref("MEMBER", "USER", UserUid), Ref("PhysicalUserID", "USER", UserUid)));
        s.Packet.Signs.Add(Object("OBJECTESIGN", Guid.NewGuid(), new { Sign = Convert.ToBase64String(new byte[] { 1 }) },
            Ref("Object", "DOCUMENTFILE", FileUid), Ref("Operation", "OPERATION", operation)));
        var document = s.ImportDocument();
        document.AddOperations();

        var version = s.Server.Find((long)s.Rows("OBJECTESIGN").Single().Get("Object"));
        Assert.Equal("VERSION", version.Entity.Name);
        Assert.StartsWith("Акт приёма-передачи", System.Text.Encoding.UTF8.GetString(version.Content));
        Assert.Equal(version.Id, s.Rows("OPERATION").Single().Get("OBJECT"));
    }

    [Fact]
    public void DocumentFile_ImportsItsSignatureOnceAndItsStamp()
    {
        var s = new Stand();
        s.Set(41, "IsImportRegStamps", "+");
        Guid operation = Guid.NewGuid(), sign = Guid.NewGuid(), stamp = Guid.NewGuid();
        // Adds an operation on the file, its OPERATIONESIGN, an OBJECTESIGN on the file and a
        // stamp on the file. It is called once per delivery with the same operation, sign and
        // stamp UIDs.
        void Extend()
        {
            s.Packet.Objects.Add(Object("OPERATION", operation, new { UID = operation, Name = "Подписание" },
                Ref("OBJECT", "DOCUMENTFILE", FileUid), Ref("MEMBER", "USER", UserUid), Ref("PhysicalUserID", "USER", UserUid)));
            s.Packet.Objects.Add(Object("OPERATIONESIGN", Guid.NewGuid(), new { Sign = Convert.ToBase64String(new byte[] { 9 }) }, Ref("Operation", "OPERATION", operation)));
            s.Packet.Signs.Add(Object("OBJECTESIGN", sign, new { SignDate = "2024-05-14T11:00:00", Sign = Convert.ToBase64String(new byte[] { 1, 2, 3 }) },
                Ref("Object", "DOCUMENTFILE", FileUid), Ref("Operation", "OPERATION", operation), Ref("PhysicalUserID", "USER", UserUid)));
            s.Packet.Objects.Add(Object("STAMP", stamp, new { Picture = s.AddContent("stamp.png", "штамп"), Text = "Вх. № 1" }, Ref("VERSION", "VERSION", FileUid)));
        }
        Extend();
        s.ImportDocument();
        s.Redeliver();
        Extend();
        s.ImportDocument();

        // After two deliveries, the file, sign, operation, operation sign and stamp each exist
        // once. The sign and stamp point at the file's row.
        var file = s.Rows("DOCUMENTFILE").Single();
        var objectSign = s.Rows("OBJECTESIGN").Single();
        Assert.Equal(file.Id, objectSign.Get("Object"));
        Assert.Equal(new byte[] { 1, 2, 3 }, objectSign.Get("Sign"));
        var op = s.Rows("OPERATION").Single();
        Assert.Equal(op.Id, objectSign.Get("Operation"));
        Assert.Equal(op.Id, s.Rows("OPERATIONESIGN").Single().Get("Operation"));
        var stampRow = s.Rows("STAMP").Single();
        Assert.Equal(file.Id, stampRow.Get("VERSION"));
        // The stamp picture comes from packet content added by AddContent.
        Assert.Equal("штамп", System.Text.Encoding.UTF8.GetString((byte[])stampRow.Get("Picture")));
    }
}
