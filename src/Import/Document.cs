/*
 * Imports one document card from an exchange packet into a journal, creating it or updating a
 * stored one, and then brings in its files and versions, coding users and their rights, child
 * objects, tasks and operations. The choice between create and update rests on DocumentObject.
 * RegisterObject fills it when a stored card has the target UID. RegisterOnlyDocument then either
 * registers a new card or sends only the attributes that GetUpdatedAttributes finds changed.
 * GetMappedObject rebuilds the packet object under the journal's card entity, using attribute
 * mapping rows that depend on that same choice. Register and RegisterAsSheafDocument store the
 * card first, because AddFiles, AddUserCodings, AddChilds and AddTasks need the resulting Id and
 * DocumentObject.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using VALRETRA.Common.Helpers.DORRENOR.Enums;
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.Common.Client.ApiInterfaces;
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Exchange.Script.Common.Filters;
using LanDocs.CommonTypes;
using LanDocs.CommonTypes.ServerTypes;
using LanDocs.Common.Exchange.Script.Common.Interfaces;
using LanDocs.Common.Exchange.Script.Executor.Interfaces;
using LanDocs.Common.Interfaces.CommonTypes.Batches;
using LanDocs.Common.Interfaces.CommonTypes.Utils;
using LanDocs.Repository;
using CommonTools = LanDocs.Common.Interfaces.CommonTypes.Utils.CommonTools;

namespace VALRETRA.Common.Helpers.Import
{
	public class Document: AbstractMapableImportObject, IOperationsOwner
	{
		/// <summary>
		/// Attribute names that GetUpdatedAttributes skips, on top of
		/// Consts.Lists.ActualityExcludedAttributes. A difference in any of them never triggers an
		/// update of a stored card, and none of them is sent in one. The list is static and
		/// mutable, so a change to it affects every instance.
		/// </summary>
		public static List<string> ExcludedAttributes = new() { "VersionCount", "Number", "VersionModeID", "ContainerName", "SheafCount", "Num", "ContainerID" };

        private readonly IExchangeScriptHost _exchangeScriptHost;

        /// <summary>
        /// Set to true by RegisterObject when a card with the target UID already exists. It stays
        /// false when the card is created.
        /// </summary>
        public bool IsExisted = false;

        /// <summary>
        /// The source journal, registration number and registration date are read from the packet
        /// object at construction, before any remapping or registration changes it.
        /// </summary>
        public Document(ExchangeObject currentObject, IExchangeScriptHost exchangeScriptHost, ImportHelper importHelper) : base(currentObject, importHelper)
        {
            _exchangeScriptHost = exchangeScriptHost ?? throw new ArgumentNullException(nameof(exchangeScriptHost));
            FilesCount = 0;
            DocOperations = new List<Guid>();
            Log.DebugFormat("Создаем объект документ. {0}", currentObject);
            SrcJournal = new Journal(CurrentObject, Helper, Log);
            SrcRegNumber = currentObject.Attr<string>("RegistrationNumber");
            SrcRegDateTime = currentObject.Attr<DateTime>("RegistrationDate");
        }

		/// <summary>
		/// The target card. Null means the card is still to be created: GetMappedObject then uses
		/// mapping mode 1 and RegisterOnlyDocument takes its create branch. A non-null value
		/// selects mode 2 and the update branch.
		/// </summary>
		public IDocument DocumentObject
		{
			get;
			private set;
		}

		/// <summary>
		/// UIDs of the card's files, read from DocumentObject.Files once the files have been
		/// registered, by Register and RegisterDocumentOnly.
		/// </summary>
		public IList<Guid> FilesUids { get; private set; }

		/// <summary>
		/// The target card's ID, set by RegisterOnlyDocument or RegisterDocumentOnly.
		/// RegisterObject copies it into the base _id. AddUserCodings uses it to find the card's
		/// files.
		/// </summary>
		public long Id { get; private set; }

		public int FilesCount { get; private set; }

        /// <summary>
        /// UIDs of the DOCOPERATION objects registered by AddOperations, in registration order. The
        /// list is appended to on each call, so calling AddOperations twice records each UID twice.
        /// </summary>
        public IList<Guid> DocOperations { get; }

        /// <summary>
        /// Registration values as the packet delivered them, kept apart from the remapped card.
        /// </summary>
        public Journal SrcJournal { get; }

        public string SrcRegNumber { get; }

        public DateTime SrcRegDateTime { get; }
        
        /// <summary>
        /// Matches a packet object whose DocumentID reference, compared as text and ignoring case,
        /// equals this document's packet UID.
        /// </summary>
        private bool IsFileOfDocument(ExchangeObject f)
        {
            return f.References.Any(r => r.Name.EqualsOrdIgnore("DocumentID") && r.Value.ToString().EqualsOrdIgnore(Uid.ToString()));
        }

        /// <summary>
        /// Returns DOCUMENTSHEAF link objects from the packet in which this document is either the
        /// parent or the child.
        /// </summary>
        public IEnumerable<ExchangeObject> GetSheafs()
        {
            return Helper.GetObjects(new ObjectEntityNameFilter("DOCUMENTSHEAF")).Where(s => s.References.Any(r =>
                (r.Name.EqualsOrdIgnore("ParentID") && r.Value.ToString().EqualsOrdIgnore(Uid.ToString()))
                || (r.Name.EqualsOrdIgnore("ChildID") && r.Value.ToString().EqualsOrdIgnore(Uid.ToString()))));
        }

        /// <summary>
        /// Returns USERFORCODING objects in the packet whose DocumentID reference points to this
        /// document.
        /// </summary>
        public IEnumerable<ExchangeObject> GetUsersForCoding()
        {
            return Helper.GetObjects(new ObjectEntityNameFilter("USERFORCODING")).Where(u => u.References.Any(r => r.Name.EqualsOrdIgnore("DocumentID") && r.Value.ToString().EqualsOrdIgnore(Uid.ToString())));
        }

        /// <summary>
        /// Registers each coding user, then makes sure that user holds every right of the
        /// RIGHTGROUP 526 list on every file of the stored card. Files are read by the card's Id,
        /// so this has to run after AddFiles. With no users, nothing is done. With no rights or no
        /// files, the users are still registered, but no RIGHTOBJECT is created.
        /// </summary>
        public void AddUserCodings()
        {
            var usersForCoding = GetUsersForCoding().Select(u => new SimpleImportObject(u, ImportHelper));
            var rightsList = InteropService.LoadObjectsList("RIGHTLIST", 0, -1, GroupAttributes.ChildList, new[] { "RIGHTGROUP" },
                new AttributeConstraint(ConstraintOperations.Equals, "RIGHTGROUP", 526), null);
            var files = InteropService.LoadObjectsList("DOCUMENTFILE", 0, -1, GroupAttributes.AllAttributes,
                null, new AttributeConstraint(ConstraintOperations.Equals, "DocumentID", Id), null);

            foreach (var obj in usersForCoding)
            {
                // The user is registered before its rights are checked, so the user is imported
                // even when no right rows or file rows exist.
                obj.Register();

                if (rightsList.Tables["RIGHTLIST"] != null && rightsList.Tables["RIGHTLIST"].Rows.Count > 0 && files.Tables["DOCUMENTFILE"] != null && files.Tables["DOCUMENTFILE"].Rows.Count > 0)
                {
                    foreach (var rightRow in rightsList.Tables["RIGHTLIST"].Rows.OfType<DataRow>())
                    {
                        foreach (var fileRow in files.Tables["DOCUMENTFILE"].Rows.OfType<DataRow>())
                        {
                            // Each user, right and file combination costs one lookup. For example,
                            // 2 users, 3 rights and 4 files give 24 RIGHTOBJECT queries.
                            var rightsObject = InteropService.LoadObjectsList("RIGHTOBJECT", 0, 1, GroupAttributes.AllAttributes,
                                null, new GroupConstraint(ConstraintGroups.And, new AttributeConstraint(ConstraintOperations.Equals, "ID", fileRow["ID"]),
                                                                                new AttributeConstraint(ConstraintOperations.Equals, "MemberID", obj.CurrentObject.Ref<long>("UserID")),
                                                                                new AttributeConstraint(ConstraintOperations.Equals, "RightID", rightRow["ID"])), null);

                            // A RIGHTOBJECT is created only when none exists for this file, member
                            // and right, so running the import again adds no duplicates.
                            if (rightsObject.Tables["RIGHTOBJECT"] == null || rightsObject.Tables["RIGHTOBJECT"].Rows.Count == 0)
                            {
                                var rightsObjectImport = new SimpleImportObject(
                                    new ExchangeObject
                                    {
                                        Uid = Guid.NewGuid(),
                                        EntityName = "RIGHTOBJECT",
                                        Fields = new()
                                        {
                                            new ExchangeObjectField() { Name = "ID", Value = fileRow["ID"] },
                                            new ExchangeObjectField() { Name = "MemberID", Value = obj.CurrentObject.Ref<long>("UserID") },
                                            new ExchangeObjectField() { Name = "RightID", Value = rightRow["ID"] }
                                        }
                                    },
                                    ImportHelper);
                                rightsObjectImport.Register();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stores the card in the target journal. The destination entity is DOCUMENT_ followed by
        /// the journal card's ID. GetMappedObject remaps the packet object into that entity. An
        /// existing DocumentObject is then updated with its changed attributes only, and otherwise
        /// a new card is registered. In both branches Id ends up holding the card's ID.
        /// </summary>
        private void RegisterOnlyDocument(long destJournalId)
        {
            IJournal journal;
            // Any failure of the journal lookup, such as a missing ID or missing rights, is turned
            // into one ApplicationException that names the journal and the current user.
            try
            {
                journal = _exchangeScriptHost.Journals[destJournalId];
            }
            catch
            {
                throw new ApplicationException(
                    $"Не удалось найти журнал с идентификатором [{destJournalId}] в списке журналов. Возможно его не существует или у пользователя [{_exchangeScriptHost.ObjectManager.CurrentUser.UserID}/{_exchangeScriptHost.ObjectManager.CurrentUser.Name}] отсутствуют права");
            }

            journal.LoadGeneric(GroupAttributes.ChildList);

            var cardObj = journal.GetReference("CARD");
            cardObj.LoadGeneric(GroupAttributes.PrimaryKey);

            var entity = Repository.GetEntity(CurrentObject.EntityName);
            Log.InfoFormat("Сущность документа, пришедшего на регистрацию - [{0}]", entity.Name);

            //Сущность, по которой строится журнал
            var destEntity = Repository.GetEntity("DOCUMENT_" + cardObj.Attributes.GetString("ID"));

            Log.InfoFormat("Сущность, по которой строится журнал - [{0}]", destEntity.Name);

            // The result depends on whether DocumentObject is set at this point. Mode 1 mapping
            // rows apply to new cards and mode 2 rows to updates.
            var remappedObj = GetMappedObject(entity, destEntity);

            if (DocumentObject != null)
            {
                // A stored card must already sit in the requested journal; this branch never moves
                // a card to another journal. The message shows the sender's JournalID or
                // ContainerID reference so that the JournalSheaf mapping can be checked.
                if (DocumentObject.Attr<long>("JournalID") != journal.ID)
                    throw new ArgumentException($"Неверно определился журнал для уже существуещего документа в журнале {DocumentObject.Journal.ID}! " +
                                                $"Мапинг для журнала отправителя {CurrentObject.References.FirstOrDefault(r => (r.Name.Equals("JournalID") || r.Name.Equals("ContainerID")))} в DORRENOR_VOC_JournalSheaf не существует или не верен");

                var jId = DocumentObject.Attr<long>("JournalID");
                Id = DocumentObject.ID;
                var mems = GetUpdatedAttributes(remappedObj, DocumentObject);
                // When nothing differs, the method returns before any update call. Id is then the
                // stored card's, and the card is left untouched.
                if (mems == null || !mems.Any())
                    return;

                // Only the changed members are sent. UID and ID are kept so that the helper can
                // still identify the stored object.
                remappedObj.Fields.RemoveAll(f => !(f.Name == "UID" || f.Name == "ID") && !mems.ContainsKey(f.Name));
                remappedObj.References.RemoveAll(f => !mems.ContainsKey(f.Name));
                // Single throws unless the mapped object holds exactly one UID field, so the
                // mapping must always produce it.
                remappedObj.Fields.Single(m => m.Name == "UID").Value = NewObjectUid;

                // JournalID and ContainerID may have been dropped by the trimming above. They are
                // set or added again with the card's current journal, which the check above makes
                // equal to the requested one.
                var mutableField = remappedObj.References.SingleOrDefault(e => e.Name.Equals("JournalID"));
                if (mutableField != null)
                    mutableField.Value = jId;
                else
                    remappedObj.References.Add(new ExchangeObjectReferenceField
                        { EntityName = "ABSTRACTJOURNAL", Name = "JournalID", OwnerEntityName = "DOCUMENT", Value = jId });

                mutableField = remappedObj.References.SingleOrDefault(e => e.Name.Equals("ContainerID"));
                if (mutableField != null)
                    mutableField.Value = jId;
                else
                    remappedObj.References.Add(new ExchangeObjectReferenceField
                        { EntityName = "ABSTRACTJOURNAL", Name = "ContainerID", OwnerEntityName = "DOCUMENT", Value = jId });

                DocumentObject = Helper.CreateDocumentObject(remappedObj);

                Helper.UpdateObject(DocumentObject);
                Id = DocumentObject.ID;
                Log.InfoFormat($"Обновлен документ {Uid}/{Id}");
                return;
            }

            // Create branch: both journal references point to the requested journal, and they are
            // added when the mapping did not produce them.
            var journalReference = remappedObj.References.SingleOrDefault(e => e.Name.Equals("JournalID"));
            if (journalReference != null)
                journalReference.Value = destJournalId;
            else
                remappedObj.References.Add(new ExchangeObjectReferenceField
                    { EntityName = "ABSTRACTJOURNAL", Name = "JournalID", OwnerEntityName = "DOCUMENT", Value = destJournalId });
            journalReference = remappedObj.References.SingleOrDefault(e => e.Name.Equals("ContainerID"));
            if (journalReference != null)
                journalReference.Value = destJournalId;
            else
                remappedObj.References.Add(new ExchangeObjectReferenceField
                    { EntityName = "ABSTRACTJOURNAL", Name = "ContainerID", OwnerEntityName = "DOCUMENT", Value = destJournalId });

            remappedObj.Fields.Single(m => m.Name == "UID").Value = NewObjectUid;

            DocumentObject = Helper.CreateDocumentObject(remappedObj);
            // AccessID is forced to 1 only when document options are not imported. Otherwise the
            // value comes from the mapped packet.
            if (!Options.IsImportDocOptions)
                DocumentObject.Attributes["AccessID"] = 1;
            Id = Helper.RegisterObject(DocumentObject);
            Log.InfoFormat($"Создан документ {Uid}/{Id}");
        }

        /// <summary>
        /// Returns the mapped members whose packet value differs from the stored object, keyed by
        /// attribute name. Members are skipped when they are unknown to the entity, calculated, or
        /// excluded by either list. Other values are compared as strings, with a null packet value
        /// read as an empty string; for example, a stored value A-1 and a packet value A-1 count as
        /// equal. An empty result tells RegisterOnlyDocument to leave the card alone. ToDictionary
        /// throws if two changed members share an attribute name.
        /// </summary>
        public Dictionary<string, object> GetUpdatedAttributes(ExchangeObject obj, IBusinessObject bo)
        {
            return obj.References.Union(obj.Fields)
                .Select(m => new { attr = bo.Entity.GetAttribute(m.Name), m.Value })
                .Where(m => m.attr != null && !m.attr.Calculated && !Consts.Lists.ActualityExcludedAttributes.Contains(m.attr.Name) && !ExcludedAttributes.Contains(m.attr.Name)).ToList().Where(mem =>
                {
                    // Date attributes are compared as DateTime values, so differences in text
                    // format do not count as changes. A null packet value counts as no date; an
                    // unparsable one makes DateTime.Parse throw.
                    if (mem.attr.Type == DataTypes.DateTime || mem.attr.Type == DataTypes.Date)
                    {
                        var dbVal = bo.Attr<DateTime>(mem.attr.Name);
                        var pacVal = mem.Value == null ? default : DateTime.Parse(mem.Value.ToString());
                        if (dbVal != pacVal)
                        {
                            Log.Info($"Атрибут {mem.attr.Name} сущности {obj.EntityName}/{obj.Uid} в базе {dbVal} отличается от значения в пакете {pacVal}. Обновляем объект");
                            return true;
                        }
                    }
                    else
                    {
                        var dbVal = bo.Attr<string>(mem.attr.Name);
                        var pacVal = mem.Value?.ToString() ?? string.Empty;
                        if (dbVal != pacVal)
                        {
                            Log.Info($"Атрибут {mem.attr.Name} сущности {obj.EntityName}/{obj.Uid} в базе {dbVal} отличается от значения в пакете {pacVal}. Обновляем объект");
                            return true;
                        }
                    }
                    return false;
                }).ToDictionary(m => m.attr.Name, m => m.Value);
        }

        /// <summary>
        /// Registration path for a document that arrives as part of a sheaf. It reuses the target
        /// UID mapped earlier for this original UID in the domain, or makes a new one. It stores
        /// the card in the given journal, records the UID mapping, and then imports the dependents
        /// as the options allow.
        /// </summary>
        public void RegisterAsSheafDocument(long destJournalId)
        {
            NewObjectUid = GetMappedObjectByOriginalUid(OriginalUid ?? Uid, Options.DomainId) ?? Guid.NewGuid();
            UpdateAllReferencesWithMappingFlat();
            // RegisterOnlyDocument takes its update branch only when DocumentObject is already set
            // on this instance; nothing in this method sets it before the call.
            RegisterOnlyDocument(destJournalId);

            Log.InfoFormat($"Обновлены системные поля документа {Uid}/{Id}");

            // The card is reloaded so that the file, child and task steps see its stored state
            // rather than the in-memory object built for registration.
            DocumentObject.LoadGeneric(GroupAttributes.Null);

            // The UID mapping is recorded only after the card has been stored, so a failed
            // registration leaves no mapping behind.
            Map(OriginalUid ?? Uid, NewObjectUid.Value, Options.DomainId);

            // Files are brought in only in CardsAndFiles mode. User codings look up the card's
            // files, so with any other mode they find none unless the card already has some.
            if (Options.ImportSheafDocsMode == SheafDocsImportExportMode.CardsAndFiles)
                AddFiles();

            if (Options.IsImportDocOptions)
                AddUserCodings();

            AddChilds();

            if (Options.IsImportDocTasks)
                AddTasks();
        }

        /// <summary>
        /// Same test as IsFileOfDocument; AddFiles uses this one for packets not tagged Outgoing
        /// docs.
        /// </summary>
        private bool IsDocumentFileOfDocument(ExchangeObject f)
        {
            return f.References.Any(r => r.Name.EqualsOrdIgnore("DocumentID") && r.Value.ToString().EqualsOrdIgnore(Uid.ToString()));
        }

        /// <summary>
        /// Registers every TASK whose ERCID reference points to this document. The list is built in
        /// full before the first task is registered.
        /// </summary>
        private void AddTasks()
        {
            foreach (var o in Helper.GetObjects(new ObjectEntityNameFilter("TASK"))
                         .Where(f => f.References.Any(r => r.Name.Equals("ERCID", StringComparison.OrdinalIgnoreCase)
                                                           && r.Value.ToString().Equals(Uid.ToString(), StringComparison.OrdinalIgnoreCase))).Select(f => new SimpleMapableImportObject(f, ImportHelper)).ToList()) o.Register();
        }

        /// <summary>
        /// Registers the card into the auto-registration journal named by the
        /// AutoRegistrationJournalID entry in the OPTIONS vocabulary. SingleOrDefault throws when
        /// the entry appears more than once. A missing entry, a value of 0 or less, or a journal
        /// whose State is 0 stops the import with an ApplicationException.
        /// </summary>
        private void RegisterDocumentOnly()
        {
            var regJournalSetting = ObjectManager.Vocabularies["OPTIONS"].SingleOrDefault(x => { return x.Attributes.GetString("Name").Equals("AutoRegistrationJournalID"); });

            if (regJournalSetting is null)
                throw new ApplicationException("Не найден ID журнала для авторегистрации входящих документов");

            var destJournalId = regJournalSetting.Attributes.GetLong("Value");

            if (destJournalId <= 0)
                throw new ApplicationException($"Журнал не найден. ID = {destJournalId}");

            Log.Info($"Регистрация документа будет выполнена в журнал {destJournalId}");

            var journal = ObjectManager.GetBusinessObject(destJournalId, "Journal");

            if (journal.Attr<long>("State") == 0)
                throw new ApplicationException($"Не удалось найти журнал с идентификатором [{destJournalId}] в списке журналов. Возможно его не существует или у пользователя [{_exchangeScriptHost.ObjectManager.CurrentUser.UserID}/{_exchangeScriptHost.ObjectManager.CurrentUser.Name}] отсутствуют права");

            var cardObj = journal.GetReference("CARD");
            cardObj.LoadGeneric(GroupAttributes.PrimaryKey);

            var entity = Repository.GetEntity(CurrentObject.EntityName);
            Log.InfoFormat("Сущность документа, пришедшего на регистрацию - [{0}]", entity.Name);

            //Сущность, по которой строится журнал
            var destEntity = Repository.GetEntity("REGISTEREDDOCUMENT_" + cardObj.Attributes.GetString("ID"));

            Log.InfoFormat("Сущность, по которой строится журнал - [{0}]", destEntity.Name);

            // Unlike GetMappedObject, this path maps attributes through the EntityAttrsMappingS
            // vocabulary into REGISTEREDDOCUMENT_ followed by the card ID. It has no mode split
            // and no excluded targets.
            var remappedObj = CopyDocumentWithMapFields(entity, destEntity);

            // The journal references are only overwritten here, never added, so a card without
            // them keeps none.
            var mutableField = remappedObj.References.SingleOrDefault(e => e.Name.Equals("JournalID"));
            if (mutableField != null)
                mutableField.Value = destJournalId;

            mutableField = remappedObj.References.SingleOrDefault(e => e.Name.Equals("ContainerID"));
            if (mutableField != null)
                mutableField.Value = destJournalId;

            DocumentObject = Helper.CreateDocumentObject(remappedObj);

            // CreateDocumentObject reports whether the card already exists through an ID above 0.
            // That selects update or create.
            var isExist = DocumentObject.ID > 0;
            Log.InfoFormat("В журнале {0} по идентификатору {1} {2}",
                journal.Attr<string>("Name"), Uid, isExist ? $"документ есть {DocumentObject.ID}" : "документа нет");

            if (!isExist)
            {
                Id = Helper.RegisterObject(DocumentObject);
                Log.InfoFormat($"Создан документ {Uid}/{Id}");
            }
            else
            {
                Helper.UpdateObject(DocumentObject);
                Id = DocumentObject.ID;
                Log.InfoFormat($"Обновлен документ {Uid}/{Id}");
            }

            Log.InfoFormat($"Обновлены системные поля документа {Uid}/{Id}");

            DocumentObject.LoadGeneric(GroupAttributes.Null);

            // Every file of the document is imported here, whatever the file mode. FilesUids is
            // then read from the card after the files were added.
            AddFiles();
            FilesUids =
                DocumentObject.Files.Select(f => f.Attr<Guid>("UID")).ToList();
        }

        /// <summary>
        /// DocumentObject must be set before this runs, because each DocumentOperation is built
        /// with it.
        /// </summary>
        public void AddOperations()
        {
            foreach (var o in GetAllDocOperationObjects(DocumentObject))
            {
                o.Register();
                DocOperations.Add(o.Uid);
            }

            // Log entries are imported only in AllOperations mode. The card is then reloaded so
            // that it reflects them.
            if (Options.ImportDocOperationsMode == DocOperationsImportExportMode.AllOperations)
            {
                foreach (var l in GetAllLogObjects())
                {
                    l.Register();
                }

                DocumentObject.LoadGeneric(GroupAttributes.Null);
            }
        }

        /// <summary>
        /// Builds the target object under the destination entity, keeping the packet UID. Explicit
        /// mapping pairs are passed to the AttributeMappingProcessor first, then every packet
        /// field, then every reference. The packet object's null Childs, References and Fields are
        /// replaced with empty lists here, so later steps such as AddChilds can iterate them.
        /// </summary>
        private ExchangeObject GetMappedObject(IEntity sourceEntity, IEntity destinationEntity)
        {
            var remappedObj = new ExchangeObject
            {
                EntityName = destinationEntity.Name,
                Uid = CurrentObject.Uid
            };

            if (CurrentObject.Childs == null)
                CurrentObject.Childs = new List<ExchangeObjectSimpleField>();

            if (CurrentObject.References == null)
                CurrentObject.References = new List<ExchangeObjectReferenceField>();

            if (CurrentObject.Fields == null)
                CurrentObject.Fields = new List<ExchangeObjectField>();

            // Mode 1 rows apply when no card exists yet and mode 2 rows when one does. Rows with
            // any other mode are ignored.
            var mapping = GetMappingAttributes(sourceEntity, destinationEntity).Where(m =>
                (DocumentObject == null && Convert.ToInt64(m["Mode"]) == 1)
                || (DocumentObject != null && Convert.ToInt64(m["Mode"]) == 2)).ToList();

            // A row with an empty SourceAttribute blocks its DestAttribute. Take the rows {"" →
            // Subject} and {Title → Subject}: no mapping pair for Subject is processed, the
            // blocking row included, and a packet field or reference named Subject is not copied
            // by name.
            var excludedMappings = mapping.Where(m => string.IsNullOrEmpty(m["SourceAttribute"].ToString()));

            var mapProc = new AttributeMappingProcessor(CurrentObject, remappedObj, sourceEntity, destinationEntity, Log);

            foreach (var m in mapping.Where(m => !excludedMappings.Any(em => m["DestAttribute"].ToString() == em["DestAttribute"].ToString())))
            {
                var srcName = m["SourceAttribute"].ToString();
                var dstName = m["DestAttribute"].ToString();
                mapProc.Process(srcName, dstName);
            }

            foreach (var srcField in CurrentObject.Fields.Where(f => !excludedMappings.Any(em => f.Name == em["DestAttribute"].ToString())))
            {
                mapProc.Process(srcField);
            }

            foreach (var srcRef in CurrentObject.References.Where(r => !excludedMappings.Any(em => r.Name == em["DestAttribute"].ToString())))
            {
                mapProc.Process(srcRef);
            }

            // Child entries are copied as new ExchangeObjectSimpleField instances.
            remappedObj.Childs = CurrentObject.Childs != null
                ? CurrentObject.Childs.Select(e => new ExchangeObjectSimpleField(e)).ToList()
                : new();

            return remappedObj;
        }

        /// <summary>
        /// Calls the mapping stored procedure with both entity names. The rows must carry the Mode,
        /// SourceAttribute and DestAttribute columns that GetMappedObject reads.
        /// </summary>
        private List<DataRow> GetMappingAttributes(IEntity sourceEntity, IEntity destinationEntity)
        {
            return _exchangeScriptHost.CallMethod("DOCUMENT", "DORRENOR_SP2_LDExchange_MappingAttributes",
                new Dictionary<string, object>
                {
                    { "pSourceEntityName", sourceEntity.Name },
                    { "pDestEntityName", destinationEntity.Name },
                }).TableResult.Rows.OfType<DataRow>().ToList();
        }

        /// <summary>
        /// Remaps the packet object for RegisterDocumentOnly. Vocabulary pairs go through the
        /// processor first, then every field except RegistrationNumber and RegistrationDate, then
        /// all references. The two registration fields are left for the target journal.
        /// </summary>
        private ExchangeObject CopyDocumentWithMapFields(IEntity sourceEntity, IEntity destinationEntity)
        {
            //Маппинги атрибутов
            var mappings = GetMappings(sourceEntity, destinationEntity);

            var remappedObj = new ExchangeObject
            {
                EntityName = destinationEntity.Name,
                Uid = CurrentObject.Uid
            };
            if (CurrentObject.Childs == null)
                CurrentObject.Childs = new List<ExchangeObjectSimpleField>();

            if (CurrentObject.References == null)
                CurrentObject.References = new List<ExchangeObjectReferenceField>();

            if (CurrentObject.Fields == null)
                CurrentObject.Fields = new List<ExchangeObjectField>();

            var mapProc = new AttributeMappingProcessor(CurrentObject, remappedObj, sourceEntity, destinationEntity, Log);

            foreach (var m in mappings)
            {
                var srcName = m.Attributes.GetString("SrcAttrName");
                var dstName = m.Attributes.GetString("DstAttrName");
                mapProc.Process(srcName, dstName);
            }

            foreach (var srcField in CurrentObject.Fields.Where(f => !f.Name.Equals("RegistrationNumber") && !f.Name.Equals("RegistrationDate")))
            {
                mapProc.Process(srcField);
            }

            foreach (var srcRef in CurrentObject.References)
            {
                mapProc.Process(srcRef);
            }

            remappedObj.Childs = CurrentObject.Childs != null
                ? CurrentObject.Childs.Select(e => new ExchangeObjectSimpleField(e)).ToList()
                : new();

            return remappedObj;
        }

        /// <summary>
        /// Loads the EntityAttrsMappingS vocabulary and keeps the rows whose source and destination
        /// entity names match exactly, case included. A missing vocabulary stops the import; no
        /// matching rows means no explicit pairs.
        /// </summary>
        private List<IBusinessObject> GetMappings(IEntity sourceEntity, IEntity destinationEntity)
        {
            var mappingTable = ObjectManager.Vocabularies["EntityAttrsMappingS"];
            if (mappingTable == null)
                throw new ApplicationException("Справочник маппинга атрибутов и сущностей не найден");

            mappingTable.LoadGeneric(GroupAttributes.PrimaryKey);

            //Загружаем только те, которые нужны 
            var mappings = mappingTable.Where(e =>
                    e.Attributes.GetString("SrcEntityName").Equals(sourceEntity.Name)
                    && e.Attributes.GetString("DstEntityName").Equals(destinationEntity.Name))
                .ToList();
            Log.DebugFormat("Будет использовано соответствие атрибутов:\n{0}", string.Join("\n", mappings.Select(m => $"[{m.Attributes.GetString("SrcEntityName")}.{m.Attributes.GetString("SrcAttrName")}] -> [{m.Attributes.GetString("DstEntityName")}.{m.Attributes.GetString("DstAttrName")}]")));

            return mappings;
        }

        /// <summary>
        /// Wraps every DOCOPERATION whose DocID reference points to this document. The list is
        /// built in full before AddOperations registers any of them.
        /// </summary>
        private IEnumerable<DocumentOperation> GetAllDocOperationObjects(IDocument document)
        {
            return Helper.GetObjects().Where(o => o.EntityName.Equals("DOCOPERATION", StringComparison.OrdinalIgnoreCase))
                .Where(o => o.References.Any(r => r.Name.Equals("DocID", StringComparison.OrdinalIgnoreCase) && r.Value.ToString().Equals(Uid.ToString(), StringComparison.OrdinalIgnoreCase)))
                .Select(o => new DocumentOperation(o, document, ImportHelper)).ToList();
        }

        /// <summary>
        /// Wraps every OPERATION packet object whose Object reference points to this document, for
        /// import as log entries.
        /// </summary>
        private IEnumerable<Log> GetAllLogObjects()
        {
            return Helper.GetObjects().Where(o => o.EntityName.Equals("OPERATION", StringComparison.OrdinalIgnoreCase))
                .Where(o => o.References.Any(r => r.Name.Equals("Object", StringComparison.OrdinalIgnoreCase) && r.Value.ToString().Equals(Uid.ToString(), StringComparison.OrdinalIgnoreCase)))
                .Select(o => new Log(o, ImportHelper)).ToList();
        }

		/// <summary>
		/// Chooses which packet objects to import as this card's files, then registers each one
		/// against DocumentObject. Only packets tagged Outgoing docs follow FilesImportMode; for
		/// any other tag, every DOCUMENTFILE that references the document is taken.
		/// </summary>
		public void AddFiles()
		{
			var files = new List<ExchangeObject>();

			if (ImportHelper.PacketData.Tag == "Outgoing docs")
				switch (Options.FilesImportMode)
				{
					case FilesImportExportMode.None:
						break;
					case FilesImportExportMode.AllFiles:
						files = Helper.GetObjects(new ObjectEntityNameFilter("DOCUMENTFILE")).Where(IsFileOfDocument).ToList();
						break;
					case FilesImportExportMode.MessageFiles:
						// In MessageFiles mode the files are the VersionID targets of the
						// LDMAILVERSION rows for the mail named in the MainObject header. A header
						// that is not a GUID yields no files.
						if (!Guid.TryParse(Helper.GetHeaderParameter("MainObject"), out Guid mailGuid))
							break;

						var versionObjects = Helper.GetObjects(new ObjectEntityNameFilter("LDMAILVERSION")).Where(mv => mv.Ref<Guid>("MailID") == mailGuid).ToList();
						files = Helper.GetObjects(ObjectFilter.ByUid(versionObjects.Select(mv => mv.Ref<Guid>("VersionID")).ToArray())).ToList();
						break;
				}
			else
				files = Helper.GetObjects(new ObjectEntityNameFilter("DOCUMENTFILE")).Where(IsDocumentFileOfDocument).ToList();

			foreach (var fileObj in files)
			{
				// With all versions enabled, the older versions of a file are registered before
				// the file itself, in ascending VerN order. For example, versions numbered 3, 1
				// and 2 are registered as 1, 2, 3, and then the file.
				if (Options.IsImportAllVersions)
					foreach (var version in Helper.GetObjects(new ObjectEntityNameFilter("VERSION")).Where(f => f.References.Any(r => r.Name.EqualsOrdIgnore("FileGlobalID") && r.Value.ToString().EqualsOrdIgnore(fileObj.Ref<string>("FileGlobalID")))).OrderBy(v => v.Attr<long>("VerN")))
						new DocumentFile(version, DocumentObject, ImportHelper).Register();

				var importObj = new DocumentFile(fileObj, DocumentObject, ImportHelper);
				importObj.Register();
			}
		}

		/// <summary>
		/// Builds a registration operation from the packet object: CardID from the CardID
		/// attribute, JournalID from the JournalID reference, every field and reference as members,
		/// and the UID as a system member.
		/// </summary>
		private RegisterDocumentOperation GetRegisterDocumentOperation(int operId)
		{
			var registration = new RegisterDocumentOperation
			{
				LocalID = operId,
				CardID = GetAttribute("CardID").Value.ConvertToLong(),
				JournalID = GetRefAttribute("JournalID").Value.ConvertToLong()
			};

			registration.Members.AddAll(CurrentObject.Fields.Select(f => new KeyValuePair<string, object>(f.Name, f.Value)));
			registration.Members.AddAll(CurrentObject.References.Select(f => new KeyValuePair<string, object>(f.Name, f.Value)));
			registration.SystemMembers.Add("UID", GetAttribute("UID").Value);

			return registration;
		}

		/// <summary>
		/// Returns the stored ID of the OPERATION with this UID, or 0 when none is found.
		/// </summary>
		public long GetOperId(Guid operationUid)
		{
			if (TryGetObjectIdFromLd("OPERATION", operationUid, out long opId))
				return opId;
			return 0;
		}

		/// <summary>
		/// The standard import path for a document. The card is stored by the base registration,
		/// then its files, user codings when enabled, children and tasks when enabled, in that
		/// order. The last step needs DocumentObject to be set by then.
		/// </summary>
		public override void Register()
		{
            // References are remapped before the base registration, as in RegisterAsSheafDocument.
            UpdateAllReferencesWithMappingFlat();
			base.Register();

			AddFiles();
			if (Options.IsImportDocOptions)
				AddUserCodings();

			AddChilds();
            if (Options.IsImportDocTasks)
                AddTasks();
			FilesUids = DocumentObject.Files.Select(f => f.Attr<Guid>("UID")).ToList();
		}
        /// <summary>
        /// Imports the packet children that belong to the concrete card entity; children that the
        /// base DOCUMENT entity declares are skipped. Only children whose value parses as a GUID
        /// are taken. A one-to-many child is registered once, if the packet holds its object. A
        /// many-to-many child is registered through its link object.
        /// </summary>
        public void AddChilds()
        {

            foreach (var child in CurrentObject.Childs)
            {
                if (Repository.GetEntity("DOCUMENT").GetChild(child.Name) is null &&
                    Guid.TryParse(child.Value.ToString(), out var uid))
                {
                    if (DocumentObject.Entity.GetChild(child.Name) is IOne2ManyChild one2Many)
                    {

                         // One-to-many objects already processed in this import, or absent from
                         // the packet, are skipped. The wrapper depends on whether the child
                         // entity has a UID attribute.
                         if (!ImportHelper.ProceedObjects.ContainsKey(uid) && Helper.GetObjects(ObjectFilter.ByUid(uid))
                                .FirstOrDefault() is not null)
                            if (one2Many.Entity.GetAttribute("UID") != null)
                                new SimpleMapableImportObject(Helper.GetObjects(ObjectFilter.ByUid(uid)).FirstOrDefault(), ImportHelper).Register();
                            else
                                new SimpleImportObject(Helper.GetObjects(ObjectFilter.ByUid(uid)).FirstOrDefault(), ImportHelper).Register();
                    }
                    else
                    if (DocumentObject.Entity.GetChild(child.Name) is Many2ManyChild childMany)
                    {
                        // The packet's own link is reused when it joins this document's packet UID
                        // to the child. Otherwise a link with a fresh UID and both references is
                        // built.
                        var link = Helper.GetObjects(new ObjectEntityNameFilter(childMany.LinkEntity.Name))
                            .FirstOrDefault(c => c.Ref<Guid>(childMany.ParentRef.Name) == CurrentObject.Uid
                                                 && c.Ref<Guid>(childMany.ToRef.Name) == uid);
                        if (link is null)
                        {
                            link = new ExchangeObject
                            {
                                EntityName = childMany.LinkEntity.Name,
                                Uid = Guid.NewGuid(),
                                References = new()
                                {
                                    new ExchangeObjectReferenceField
                                    {
                                        Name = childMany.ParentRef.Name,
                                        Value = CurrentObject.Uid,
                                        EntityName = childMany.ParentRef.Entity.Name,
                                        OwnerEntityName = childMany.LinkEntity.Name
                                    },
                                    new ExchangeObjectReferenceField
                                    {
                                        Name = childMany.ToRef.Name,
                                        Value = uid,
                                        EntityName = childMany.ToRef.Entity.Name,
                                        OwnerEntityName = childMany.LinkEntity.Name
                                    }
                                }
                            };
                        }
                        // Unlike the one-to-many branch, there is no ProceedObjects check here, so
                        // the link is registered each time AddChilds reaches it.
                        new SimpleImportObject(link, ImportHelper).Register();

                    }
                }
        }
        }
        /// <summary>
        /// Finds a stored card with the target UID, if there is one, and keeps it as DocumentObject
        /// so that RegisterOnlyDocument updates it, using the journal from the import options.
        /// </summary>
        protected override void RegisterObject()
        {
            // The card may have been registered under the journal's entity rather than the
            // packet's, so it is looked up under DOCUMENT as well.
            if (ID == 0)
                TryGetObjectIdFromLd("DOCUMENT", NewObjectUid, out _id);
            // A found ID whose business object is not an IDocument leaves DocumentObject null, and
            // the card is then registered as new.
            if (ID != 0)
            {
                DocumentObject = ObjectManager.GetBusinessObject(ID, "DOCUMENT") as IDocument;
                IsExisted = true;
            }

            // The base _id is overwritten with the Id the card ended up with, whether it was
            // created or updated.
            RegisterOnlyDocument(Options.RegJournalId);
            _id = Id;
        }

    }
}
