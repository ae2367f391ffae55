/*
 * Wraps one document attached to a mail message and writes it, with related objects, into an
 * exchange description through the description helper. The document object itself is built lazily
 * by InitializeLazyObject, which resolves the object type from the stored id, finds the matching
 * repository entity and loads a read-only object. Related collections such as versions, files,
 * users, tasks and operations are fetched on first read and kept in fields. Three description
 * paths exist: a minimal reference with the original uid, a full recursive description with signs
 * and journal, and an options-driven one that adds signs, readers, tasks and operations.
 */
using LanDocs.Common.Client.ApiInterfaces;
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Exchange.Script.Common.Filters;
using LanDocs.Common.Exchange.Script.Executor.Interfaces;
using LanDocs.Common.Interfaces;
using LanDocs.Common.Interfaces.CommonTypes;
using LanDocs.Common.Objects;
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.CommonTypes.ServerTypes;
using LanDocs.Repository;
using LanDocs.Repository.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALRETRA.Common.Helpers.Export
{
    /// <summary>
    /// Класс, позволяющий реализовывать логику экспорта документа, связанного с сообщением.
    /// </summary>
    public class MailDocument : AbstractExportObject
    {
        /// <summary>
        /// May be null (constructor default); only read for its Id inside the error text when no
        /// document is present.
        /// </summary>
        private readonly Mail _mail;

        /// <summary>
        /// Required: the constructor throws ArgumentNullException for null, since every description
        /// method writes through it.
        /// </summary>
        private readonly IDescriptionHelper _helper;

        /// <summary>
        /// Not null-checked here; a null repository fails later in InitializeLazyObject or during
        /// signature export.
        /// </summary>
        private readonly IRepository _repository;

        /// <summary>
        /// Used only to build the lazy object; the base class receives nothing about the document
        /// id directly.
        /// </summary>
        private readonly long _id;
        
        /// <summary>
        /// These cache fields stay null until the matching property is first read, then are filled
        /// once through ??= and reused.
        /// </summary>
        private IReadOnlyCollection<IBusinessObject> _versions;

        private IReadOnlyCollection<IBusinessObject> _files;

        /// <summary>
        /// Holds the projection returned by GetAllFiles: the server query has already run, but the
        /// Select over the loaded rows is re-evaluated on each enumeration.
        /// </summary>
        private IEnumerable<long> _fileIds;

        /// <summary>
        /// Cached like _fileIds, holding a deferred projection over the INSTRUCTION rows loaded
        /// once.
        /// </summary>
        private IEnumerable<long> _instructions;

        private IReadOnlyCollection<IBusinessObject> _sheafs;

        private IReadOnlyCollection<IBusinessObject> _users;

        private IReadOnlyCollection<IBusinessObject> _tasks;

        private IReadOnlyCollection<IBusinessObject> _operations;

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="id">Идентификатор документа, который данный помошник представляет</param>
        /// <param name="interopService">Реализация доменного сервиса для работы с документами</param>
        /// <param name="repository">Репозиторий.</param>
        /// <param name="helper">Помощник записи описания</param>
        /// <param name="getObject">Делегат для получения объекта.</param>
        /// <param name="log">Логирование.</param>
        /// <param name="mail">Сообщение, к которому прикреплен документ.</param>
        public MailDocument(
            long id, 
            IApplicationInteropService interopService,
            IRepository repository,
            IDescriptionHelper helper,
            Func<string, long, IIdentifiableBusinessObject> getObject,
            ILog log,
            Mail mail = null) : base(interopService, getObject, log)
        {
            _id = id;
            _mail = mail;
            // Failing fast here keeps every later _helper call free of null checks.
            _helper = helper ?? throw new ArgumentNullException(nameof(helper));
            _repository = repository;
        }

        /// <summary>
        /// Добавляет описание экспортируемой в данный момент ссылки на основной документ.
        /// </summary>
        public void AddMinimalToDescription()
        {
            _helper.AddObject(Id, Entity.Name);

            // Only when a mapping master value exists is the extra field written; otherwise the
            // object is described with its default fields alone.
            var originObjUid = GetMappingMaster();

            if (originObjUid.HasValue)
                _helper.AddObjectField(new List<ExchangeObjectField>
                {
                    new ExchangeObjectField
                    {
                        // The field is attached to the object already in the description by
                        // filtering on this document's Uid, so AddObject must run first.
                        Name = "OriginalObjUid",
                        Value = originObjUid,
                        OwnerEntityName = Entity.Name
                    }
                }, ObjectFilter.ByUid(Uid));
        }

        /// <summary>
        /// Добавляет описание документа, прикрепленного к сообщению, вместе с подписями и журналом.
        /// </summary>
        public override void AddToDescription()
        {
            // The exception string goes to the message parameter because innerException is named,
            // so it is not treated as a parameter name.
            if (CurrentObject == null)
            {
                throw new ArgumentNullException($"Данный бизнес процесс предполагает, что к сообщению должен быть прикреплен документ. Сообщение [{_mail?.Id}].", innerException: null);
            }

            // Adds the document with the FILES and DOCOPERATIONS names and the Recursive flag,
            // before the reference cleanup below reads what was added.
            _helper.AddObject(Id, Entity.Name, null, new[]
            {
                "FILES", 
                "DOCOPERATIONS"
            }, ObjectFlags.Recursive);

            // Collects the names of reference fields pointing at the NOMENCLATURE entity; ToList
            // materializes them so the removal loop does not alter the collection it is iterating.
            // The entity name comparison is case-sensitive.
            var referencePropertiesToRemove = _helper.GetObjects(ObjectFilter.ByUid(Uid))
                .SelectMany(o => o.References)
                .Where(r => r.EntityName.Equals("NOMENCLATURE"))
                .Select(r => r.Name)
                .ToList();

            foreach (var propertyName in referencePropertiesToRemove)
            {
                _helper.RemoveObjectReferenceField(propertyName, ObjectFilter.ByUid(Uid));
            }

            // Signatures are added after the reference cleanup, for the same document Id.
            _helper.AddObjectSign(Id);

            // The journal is taken from the JournalID reference of the loaded object and added by
            // its ID.
            var journalReference = CurrentObject.GetReference("JournalID");

            _helper.AddObject(journalReference.ID);
        }

        /// <summary>
        /// Получает идентификатор журнала документа
        /// </summary>
        public long JournalID => CurrentObject.Attr<long>(
            "JournalID");

        /// <summary>
        /// Версии документа.
        /// </summary>
        public IReadOnlyCollection<IBusinessObject> Versions
        {
            // VERSIONS children are fetched once and cached; later reads return the same
            // collection.
            get { return _versions ??= GetAllChildrenObjects("VERSIONS"); }
        }

        /// <summary>
        /// Идентификаторы всех файлов экспортируемого документа.
        /// </summary>
        /// <remarks>Включая файлы, прикрепленные к версиям</remarks>
        public IEnumerable<long> FileIds => _fileIds ??= GetAllFiles();

        /// <summary>
        /// Selects DOCUMENTFILE rows whose DocumentID equals this Id and returns their IDs; the
        /// (long) cast requires the ID column to hold boxed long values.
        /// </summary>
        private IEnumerable<long> GetAllFiles()
        {
            var tableListResult = InteropService.LoadObjectsList("DOCUMENTFILE", 0, -1,
                GroupAttributes.ServiceAttrs, null,
                new AttributeConstraint(ConstraintOperations.Equals, "DocumentID", Id),
                null, GetListOptions.Default);

            // OfType turns the non-generic row collection into a typed sequence for the
            // projection.
            return tableListResult.Tables["DOCUMENTFILE"].Rows
                .OfType<System.Data.DataRow>()
                .Select(r => (long)r["ID"]);
        }

        /// <summary>
        /// Скан-копии документа
        /// </summary>
        public IReadOnlyCollection<IBusinessObject> Files
        {
            get
            {
                // Cached on first read, unlike GetFiles, which requests FILES again on every call.
                return _files ??= GetAllChildrenObjects("FILES");
            }
        }

        /// <summary>
        /// Идентификаторы поручений
        /// </summary>
        public IEnumerable<long> Instructions
        {
            get
            {
                return _instructions ??= GetAllInstructions();
            }
        }

        /// <summary>
        /// Selects INSTRUCTION rows whose ATTACHEDDOCUMENT equals this Id, returning their IDs with
        /// the same (long) cast.
        /// </summary>
        private IEnumerable<long> GetAllInstructions()
        {
            var tableListResult = InteropService.LoadObjectsList("INSTRUCTION", 0, -1,
                GroupAttributes.ServiceAttrs, null,
                new AttributeConstraint(ConstraintOperations.Equals, "ATTACHEDDOCUMENT", Id),
                null, GetListOptions.Default);

            return tableListResult.Tables["INSTRUCTION"].Rows
                .OfType<System.Data.DataRow>()
                .Select(r => (long)r["ID"]);         
        }

        /// <summary>
        /// Вышестоящие и нижестоящие документы.
        /// </summary>
        public IReadOnlyCollection<IBusinessObject> Sheafs => _sheafs ??=
            GetAllChildrenObjects("PARENTDOCUMENTS")
            .Union(GetAllChildrenObjects("CHILDDOCUMENTS"))
            .ToList().AsReadOnly();

        /// <summary>
        /// Пользователи, ознакомленные с документом.
        /// </summary>
        public IReadOnlyCollection<IBusinessObject> Users
        {
            get
            {
                return _users ??= GetAllChildrenObjects("USERS");
            }
        }

        /// <summary>
        /// Поручения по документу.
        /// </summary>
        public IReadOnlyCollection<IBusinessObject> Tasks
        {
            get
            {
                return _tasks ??= GetAllChildrenObjects("DOCTASKS");
            }
        }

        /// <summary>
        /// Операции
        /// </summary>
        public IReadOnlyCollection<IBusinessObject> Operations
        {
            get
            {
                // The child name comes from the Consts attribute constant rather than a literal.
                return _operations ??= GetAllChildrenObjects(Consts.Attributes.Child.Logs);
            }
        }

        /// <summary>
        /// Добавляет описание экспортируемого в данный момент документа.
        /// </summary>
        /// <param name="options">Параметры экспорта.</param>
        public void AddToDescription(Helpers.DORRENOR.ImportExportOptions options)
        {
            // Starts exactly like AddMinimalToDescription: the object, then OriginalObjUid if a
            // mapping master exists.
            _helper.AddObject(Id, Entity.Name);

            var originObjUid = GetMappingMaster();

            if (originObjUid.HasValue)
                _helper.AddObjectField(new List<ExchangeObjectField>
                {
                    new ExchangeObjectField
                    {
                        Name = "OriginalObjUid",
                        Value = originObjUid,
                        OwnerEntityName = Entity.Name
                    }
                }, ObjectFilter.ByUid(Uid));

            // Signatures: loads OPERATION rows for this object whose VersionESign is not null,
            // adds each with the entity's ServiceAndPublic attributes, then adds the ESIGNS signs.
            if (options.IsExportSign)
            {
                foreach (System.Data.DataRow row in
                         InteropService.LoadObjectsList(
                                 "OPERATION",
                                 0,
                                 -1,
                                 GroupAttributes.ServiceAttrs,
                                 null,
                                 new GroupConstraint(
                                     ConstraintGroups.And,
                                     new AttributeConstraint(ConstraintOperations.Equals, "OBJECT", Id),
                                     new AttributeConstraint(
                                         ConstraintOperations.IsNotNull, 
                                         "VersionESign",
                                         null)),
                                 null,
                                 GetListOptions.Default)
                             .Tables["OPERATION"].Rows)
                {
                    // Convert.ToInt64 accepts any numeric ID column type, unlike the direct cast
                    // used in GetAllFiles.
                    _helper.AddObject(
                        Convert.ToInt64(row["ID"]),
                        "OPERATION",
                        DocOperation.GetGroupMembersAttributes(_repository.GetEntity("OPERATION"), GroupAttributes.ServiceAndPublic.ToString()));
                }
                _helper.AddObjectSign(Id, "ESIGNS");
            }

            // For every reader, adds the user object and a USERFORCODING object identified by the
            // DocumentID and UserID pair; e.g. two readers give four AddObject calls.
            if (options.IsExportDocOptions)
            { 

                foreach (var user in Users)
                {
                    _helper.AddObject(user.Attr<long>("ID"));

                    _helper.AddObject(
                        new List<Tuple<string, long>>
                        {
                            new Tuple<string, long>("DocumentID", Id),
                            new Tuple<string, long>(
                                "UserID",
                                user.Attr<long>("ID"))
                        },
                        "USERFORCODING");
                }
            }

            // Each document task is added by its ID attribute only.
            if (options.IsExportDocTasks)
            {
                foreach (var task in Tasks)
                {
                    _helper.AddObject(task.Attr<long>("ID"));
                }
            }
            
            // Runs regardless of options: every DOCOPERATIONS child is wrapped in a DocOperation
            // and describes itself; ToList builds all wrappers before any is described.
            foreach (var currentDocOp  in GetDocOperations()
                         .Select(o => new DocOperation(o, InteropService, _helper, GetObject, Log))
                         .ToList())
            {
                currentDocOp.AddToDescription();
            }

            // Если экспортируем все операции - добавляем операции в описание
            if (options.ExportDocOperationsMode == Helpers.DORRENOR.Enums.DocOperationsImportExportMode.AllOperations)
            {
                // Log operations are added with their own entity's ServiceAndPublic attributes,
                // only in AllOperations mode.
                foreach (var rowOp in Operations)
                {
                    _helper.AddObject(
                        rowOp.Attr<long>("ID"),
                        rowOp.Entity.Name,
                        DocOperation.GetGroupMembersAttributes(rowOp.Entity,  GroupAttributes.ServiceAndPublic.ToString()));
                }
            }
        }

        /// <summary>
        /// Получает связанный файлы.
        /// </summary>
        public IReadOnlyCollection<IBusinessObject> GetFiles()
        {
            // Not cached: each call fetches the FILES children again.
            return GetAllChildrenObjects("FILES");
        }

        /// <summary>
        /// Получает операции с документом.
        /// </summary>
        public IReadOnlyCollection<IBusinessObject> GetDocOperations()
        {
            // Not cached; AddToDescription(options) calls it once per export.
            return GetAllChildrenObjects("DOCOPERATIONS");
        }

        /// <summary>
        /// Инициализация объекта.
        /// </summary>
        protected override IIdentifiableBusinessObject InitializeLazyObject()
        {
            // The object type name is resolved from the stored id first, because the entity and so
            // the object's class are not known in advance.
            var objectType = InteropService.GetObjectTypeName(_id);

            var entity = _repository.FindEntityByType(objectType);

            var result = GetReadOnlyObject(entity.Name, _id);

            // Loads the object's data before it is handed back as the lazy value.
            result.LoadGeneric();

            return result;
        }      
        
    }
}
