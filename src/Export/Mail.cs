/*
 * Describes one message object for export through the description helper. InitializeLazyObject
 * resolves and loads the message for the stored id. It accepts only an INSTRUCTION entity or one
 * derived from it. AddBasicsToDescription writes the object record, an original-object field when
 * a mapping master exists, optional signatures, sheaf links in both directions, and one
 * LDMAILVERSION record per file version with its content. The sheaf and version collections are
 * fetched on first use and then cached in fields, so later calls reuse the same lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using VALRETRA.Common.Helpers.DORRENOR;
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.Common.Client.ApiInterfaces;
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Exchange.Script.Common.Filters;
using LanDocs.Common.Exchange.Script.Executor.Interfaces;
using LanDocs.Common.Interfaces;
using LanDocs.Common.Objects;
using LanDocs.CommonTypes.ServerTypes;
using LanDocs.Repository;
using LanDocs.Repository.Interfaces;

// ReSharper disable CheckNamespace

namespace VALRETRA.Common.Helpers.Export
{
    public class Mail : AbstractExportObject
    {
        /// <summary>
        /// Id of the message to export; the constructor accepts only a positive value, and
        /// InitializeLazyObject uses it to resolve the entity type and load the object.
        /// </summary>
        private readonly long _id;
        private readonly IRepository _repository;
        private readonly IDescriptionHelper _helper;

        /// <summary>
        /// Caches for the sheaf lists, filled on first property access; a null result is not
        /// cached, so the next access fetches again.
        /// </summary>
        private IReadOnlyCollection<IBusinessObject> _childSheafs;
        private IReadOnlyCollection<IBusinessObject> _parentSheafs;

        /// <summary>
        /// Cache for the FILES children read by Versions, filled the same way as the sheaf caches.
        /// </summary>
        private IReadOnlyCollection<IBusinessObject> _versions;

        public Mail(long id, IApplicationInteropService interopService, IRepository repository, IDescriptionHelper helper, Func<string, long, IIdentifiableBusinessObject> getObject, ILog log)
            : base(interopService, getObject, log)
        {
            // Zero and negative ids are rejected before any field is assigned.
            if (id <= 0)
            {
                throw new ArgumentNullException("id");
            }
            _helper = helper ?? throw new ArgumentNullException("helper");
            _id = id;
            _repository = repository ?? throw new ArgumentNullException("repository");
        }


        public IIdentifiableBusinessObject MailType
        {
            get { return CurrentObject.GetReference("INSTRUCTIONTYPE"); }
        }

        public IIdentifiableBusinessObject MailState
        {
            get
            {
                return CurrentObject.GetReference("INSTRUCTIONSTATE");
            }
        }

        /// <summary>
        /// The IsMainMail field is attached by a Uid filter, so it lands on the description record
        /// whose Uid matches this object.
        /// </summary>
        public void SetAsMainMail()
        {
            _helper.AddObjectField(new List<ExchangeObjectField>()
                {new ExchangeObjectField {Name = "IsMainMail", Value = "true"}}, ObjectFilter.ByUid(Uid));
        }

        /// <summary>
        /// Writes only the object record, the optional original-uid field and the signs; unlike
        /// AddBasicsToDescription it adds no sheaf links or versions.
        /// </summary>
        public override void AddToDescription()
        {
            _helper.AddObject(Id, Entity.Name, null, null, ObjectFlags.None);

            // When GetMappingMaster yields no uid, the OriginalObjUid field is skipped.
            var masterUid = GetMappingMaster();
            if (masterUid != null)
            {
                _helper.AddObjectField(new List<ExchangeObjectField>
                {
                    new ExchangeObjectField
                    {
                        Name = "OriginalObjUid", 
                        Value = masterUid, 
                        OwnerEntityName = Entity.Name
                    }
                }, ObjectFilter.ByUid(Uid));
            }

            _helper.AddObjectSign(Id, null, null, null, null, ObjectFlags.Obsolete, true);        
        }
        
        public void AddBasicsToDescription(ImportExportOptions options)
        {
            // A null options value writes nothing at all, not even the object record.
            if (options == null) {
                return;
            }

            _helper.AddObject(Id, Entity.Name, null, null, ObjectFlags.None);

            var masterUid = GetMappingMaster();
            if (masterUid != null)
            {
                _helper.AddObjectField(new List<ExchangeObjectField>
                {
                    new ExchangeObjectField
                    {
                        Name = "OriginalObjUid", 
                        Value = masterUid, 
                        OwnerEntityName = Entity.Name
                    }
                }, ObjectFilter.ByUid(Uid));
            }

            // Signatures are added only on request, and they use the ESIGNS name that
            // AddToDescription leaves null.
            if (options.IsExportSign) {
                _helper.AddObjectSign(Id, "ESIGNS", null, null, null, ObjectFlags.Obsolete, true);
            }

            // Child links put this message as UpdMaster and the parent loop reverses the roles,
            // for example message 10 with child 20 and parent 5 yields INSTRUCTIONSHEAF links (10,
            // 20) and (5, 10).
            foreach (var childSheaf in ChildSheafs) {
                _helper.AddObject(new List<Tuple<string, long>>() { new Tuple<string, long>("UpdMaster", Id), new Tuple<string, long>("UpdSlave", childSheaf.Attr<long>("ID")) }, "INSTRUCTIONSHEAF", null, null, ObjectFlags.None);
            }

            foreach (var parentSheaf in ParentSheafs) {
                _helper.AddObject(new List<Tuple<string, long>>() { new Tuple<string, long>("UpdMaster", parentSheaf.Attr<long>("ID")), new Tuple<string, long>("UpdSlave", Id), }, "INSTRUCTIONSHEAF", null, null, ObjectFlags.None);
            }

            // Versions are added last, after the object and its links are in the description.
            AddActualMailVersions();
        }

        public List<long> GetMailNode()
        {
            // Runs the stored procedure with the message id and converts each result row's ID
            // column to a long; an empty table gives an empty list.
            return InteropService.CallMethod(
                    "DOCUMENT",
                    "DORRENOR_SP_GetNodeByMail",
                    new Dictionary<string, object>
                    {
                        { "pMailID", Id }
                    }).TableResult.Rows.OfType<DataRow>().Select(r => Convert.ToInt64(r["ID"])).ToList();
        }

        /// <summary>
        /// Writes the same child links as AddBasicsToDescription, taking the master id from _id.
        /// </summary>
        private void AddChildSheafsToDescription()
        {            
            foreach (var childSheaf in ChildSheafs)
            {
                _helper.AddObject(new List<Tuple<string, long>>() { new Tuple<string, long>("UpdMaster", _id), new Tuple<string, long>("UpdSlave", childSheaf.Attr<long>("ID")) }, "INSTRUCTIONSHEAF", null, null, ObjectFlags.None);
            }
        }




        public IReadOnlyCollection<IBusinessObject> ChildSheafs
        {
            get {
                return _childSheafs ?? (_childSheafs = GetAllChildrenObjects("CHILDSHEAFS"));
            }
        }

        public IReadOnlyCollection<IBusinessObject> ParentSheafs
        {
            get {
                return _parentSheafs ?? (_parentSheafs = GetAllChildrenObjects("PARENTSHEAFS"));
            }
        }

        public long GetAttachedDocumentId {
            get { return CurrentObject.Attr<long>("ATTACHEDDOCUMENT"); }
        }

        public long GetBaseDocumentId { get { return CurrentObject.Attr<long>("ERCID"); } }

        /// <summary>
        /// Requests only the JournalID column of the DOCUMENT row whose ID equals docId, passing 0
        /// and 1 as the range arguments.
        /// </summary>
        public long GetJournalByDoc(long docId)
        {
            var tableSet = InteropService.LoadObjectsList("DOCUMENT", 0, 1,
                GroupAttributes.LongTexts, new[] { "JournalID" },
                new AttributeConstraint(ConstraintOperations.Equal, "ID", docId));
            // When the document has no row or no journal, 0 is returned as the journal id.
            if (!(tableSet.Tables["DOCUMENT"]?.Rows.Count > 0)) {
                return 0;
            }
            // The as long? conversion yields null for DBNull and for any value not boxed as a
            // long, which then becomes 0.
            return tableSet.Tables["DOCUMENT"].Rows[0]["JournalID"] as long? ?? 0;
        }

        private void AddActualMailVersions()
        {
            // Each version is wrapped in a MailVersion that shares this object's repository,
            // services, helper and log.
            var versions = Versions.Select(v => new MailVersion(v.Attr<long>("ID"), _repository, InteropService, _helper, GetObject, Log));
            foreach (var version in versions)
            {
                var actualId = version.GetActualFileId();
                try
                {
                // The content is registered under the version's actual file id before the record
                // that references it is written.
                _helper.AddContent(actualId);
                }
                catch (Exception e) {
                    // Only an exception whose type is named LoggedDataProcessingException is
                    // swallowed, and then the version record is still written; any other exception
                    // stops the loop and skips the remaining versions.
                    if (e.GetType().Name != "LoggedDataProcessingException")
                        throw;
                }
                // Each call generates a new Guid, so exporting the same version twice produces two
                // distinct records that link the mail Uid to the actual file Uid.
                var obj = new ExchangeObject
                {
                    EntityName = "LDMAILVERSION",
                    Uid = Guid.NewGuid(),
                    References = new List<ExchangeObjectReferenceField>() {
                        new ExchangeObjectReferenceField() { Name = "MailID", Value = Uid },
                        new ExchangeObjectReferenceField() { Name = "VersionID", Value = version.GetActualFileUid() }
                    }
                };
                _helper.AddObject(obj);
            }
        }

        public IReadOnlyCollection<IBusinessObject> Versions {
            get { return _versions ?? (_versions = GetAllChildrenObjects("FILES")); }
        }

        /// <summary>
        /// Unlike Versions, this is not cached; it loads each many-to-many FILES id as a VERSION
        /// object, drops the ones that fail to load, and returns an empty list when there are no
        /// children.
        /// </summary>
        public IReadOnlyCollection<IBusinessObject> GetVersions()
        {
            var versions = new List<IBusinessObject>();
            var childObjs = GetMany2ManyChilds("FILES");
            if (childObjs == null) {
                return versions;
            }
            var files = childObjs.Select(p => GetReadOnlyObject("VERSION", p)).Where(p => p != null);
            foreach (var file in files) {
                versions.Add(file);
            }
            return versions;
        }

        public IReadOnlyCollection<IIdentifiableBusinessObject> GetAllMemberReferencedObjects()
        {
            // The list follows the order of these calls: receiver, initiator, auditor, creator,
            // worker.
            var list = new List<IIdentifiableBusinessObject>();

            AddReferenceObject(list, "RECEIVER");
            AddReferenceObject(list, "INITIATOR");
            AddReferenceObject(list, "EXECAUDITOR");
            AddReferenceObject(list, "CreatorRef");
            AddReferenceObject(list, "WORKER");

            return list;
        }

        public IIdentifiableBusinessObject GetReceiver()
        {
            return CurrentObject.GetReference("RECEIVER");
        }

        protected override IIdentifiableBusinessObject InitializeLazyObject()
        {
            // The entity name is looked up from the id alone, so a blank name fails before the
            // repository is consulted.
            var objectEntityName = InteropService.GetObjectTypeName(_id);
            if (string.IsNullOrWhiteSpace(objectEntityName))
            {
                throw new ArgumentNullException(string.Format("Не удалось определить имя сущности объекта на выгрузку [{0}]", _id), (Exception)null);
            }

            var entity = _repository.FindEntityByType(objectEntityName);
            if (entity == null)
            {
                throw new ArgumentNullException(string.Format("Не удалось определить сущность по имени [{0}]", objectEntityName), (Exception)null);
            }
            // The object is accepted when its entity is INSTRUCTION itself or lists INSTRUCTION
            // among its ParentNames; any other entity fails the export.
            if (!entity.Name.Equals("INSTRUCTION"))
            {
                if (!entity.ParentNames.Any(p => p.Equals("INSTRUCTION")))
                {
                    throw new ArgumentException(string.Format("Переданный на выгрузку объект [{0}] не является сообщением. Экспорт невозможен", _id));
                }
            }

            // Loading under the resolved entity name rather than INSTRUCTION keeps the subtype's
            // own attributes.
            var mailObject = GetReadOnlyObject(entity.Name, _id);
            if (mailObject == null)
            {
                throw new ArgumentNullException(string.Format("Не удалось сформировать бизнес объект [{0}]", _id), (Exception)null);
            }

            // Fills the normal attribute group with no extra named attributes before the object is
            // returned.
            mailObject.LoadGeneric(GroupAttributes.Normal, new string[0]);
            return mailObject;
        }
    }
}
