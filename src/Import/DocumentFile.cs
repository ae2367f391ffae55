/*
 * Imports one file object from an exchange packet into a document on the server, either as a new
 * file or as a new version of an existing file. The constructor fixes the file's identity: it
 * resolves the content name, and if the packet carries a global file id it derives a key from it
 * (or from an original id found in DOCUMENTFILEUID entries) and reuses the uid mapped to that key,
 * or makes a new one. Register sends the batch built by GetRegisterOperations, then records the
 * global-id mapping and, depending on the options, sends separate signature and stamp batches. The
 * public Id field links these steps: batch results set it, and the type check, ActualizeGlobalUid
 * and IsStampExists read it afterwards.
 */
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Exchange.Script.Common.Filters;
using LanDocs.Common.Exchange.Script.Executor.Interfaces;
using LanDocs.Common.Interfaces.CommonTypes.Batches;
using LanDocs.Common.Interfaces.CommonTypes.MuitiStream;
using LanDocs.Common.Interfaces.CommonTypes.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VALRETRA.Common.Helpers.Import
{
    /// <summary>
    /// Also implements IOperationsOwner, through which GetOperId resolves operation uids to server
    /// ids.
    /// </summary>
    public class DocumentFile : AbstractMapableImportObject, IOperationsOwner
    {
        /// <summary>
        /// Target document: its VERSIONS list and Files are searched to choose between new file,
        /// new version or existing version, and its ID becomes the DocumentId of a new file.
        /// </summary>
        private readonly IDocument _owner;
        /// <summary>
        /// Content name from the packet, looked up in Helper.Files to get the ContentID of the
        /// added file or version.
        /// </summary>
        private readonly string _fileName;

        /// <summary>
        /// Server id of the created file or version; it stays zero until a batch result sets it.
        /// </summary>
        public long Id;

        public DocumentFile(ExchangeObject fileObject, IDocument owner, ImportHelper importHelper) : base(fileObject, importHelper)
        {
            _owner = owner ?? throw new ArgumentNullException("owner");
            // With no content description, _fileName stays null and the check below throws.
            Guid? descriptionId = Helper.GetObjectContent(CurrentObject);
            if (descriptionId.HasValue)
            {
                _fileName = Helper.GetContentName(descriptionId.Value);
            }

            // A file without a resolvable content name cannot be imported.
            if (String.IsNullOrWhiteSpace(_fileName))
            {
                throw new ArgumentException($"Не удалось определить имя контента файла [{fileObject.EntityName}]");
            }

            // Only a parseable FileGlobalID puts the file into global-id mode; otherwise
            // GlobalFileUid stays null and Register records no mapping.
            if (Guid.TryParse(CurrentObject.Ref<string>("FileGlobalID"), out Guid objectGlobalFileUid))
            {
                GlobalFileUid = objectGlobalFileUid;
                // Finds the DOCUMENTFILEUID packet entry whose FileGlobalID field equals this
                // object's FileGlobalID, comparing strings case-insensitively.
                ExchangeObject foundFileObject = Helper.GetObjects(ObjectFilter.ByEntityName("DOCUMENTFILEUID")).FirstOrDefault(g => g.Fields.Any(f => f.Name.EqualsOrdIgnore("FileGlobalID") && f.Value.ToString().EqualsOrdIgnore(CurrentObject.Attr<string>("FileGlobalID"))));
                // If that entry has a parseable OriginalFileGlobalID, it becomes the mapping key
                // instead of the packet's own global id.
                if (foundFileObject != null && Guid.TryParse(foundFileObject.Ref<string>("OriginalFileGlobalID"), out Guid originalFileGlobalUid))
                    OriginalGlobalFileUid = originalFileGlobalUid;

                // Example: packet id A with original O, where O was mapped earlier in this domain
                // to N, gives N; with no such mapping a fresh Guid is used. Without an original
                // the key is A itself.
                NewGlobalFileUid = GetMappedObjectByOriginalUid(OriginalGlobalFileUid ?? GlobalFileUid.Value, Options.DomainId) ?? Guid.NewGuid();
                return;
            }
            // No global id in the packet means a fresh uid every time, never looked up in or
            // written to the mapping.
            NewGlobalFileUid = Guid.NewGuid();
        }

        /// <summary>
        /// Null unless a matching DOCUMENTFILEUID entry carries a parseable original id.
        /// </summary>
        public Guid? OriginalGlobalFileUid { get; }

        /// <summary>
        /// A non-null value switches Register, CreateAddOperation and CreateUpdateOperation into
        /// global-id behaviour.
        /// </summary>
        public Guid? GlobalFileUid { get; }

        /// <summary>
        /// The global id actually written to the server for this file.
        /// </summary>
        public Guid NewGlobalFileUid { get; }

        /// <summary>
        /// Создать операцию на добавление штампа версии
        /// </summary>
        /// <param name="batchId">Порядковый номер батча</param>
        /// <returns>Список операций</returns>
        public IReadOnlyCollection<BatchOperation> CreateAddStampOperation(ref int batchId)
        {
            // An empty list means nothing to add, either because the version already has a stamp
            // or because the packet holds none for it.
            List<BatchOperation> result = new List<BatchOperation>();
            // Queries the server by Id, so it must run after registration has set Id.
            if (IsStampExists())
                return result;

            #region Add stamp
            // Picks the first STAMP entity whose VERSION reference equals this object's Uid,
            // compared as strings case-insensitively.
            ExchangeObject stamp = Helper.GetObjects(new ObjectEntityNameFilter("STAMP")).FirstOrDefault(s => s.References.Any(r => r.Name.Equals("VERSION", StringComparison.OrdinalIgnoreCase) && r.Value.ToString().Equals(CurrentObject.Uid.ToString(), StringComparison.OrdinalIgnoreCase)));

            if (stamp == null)
                return result;

            // References are mapped to target ids before they are copied into Members.
            UpdateAllReferencesWithMappingFlat(stamp);

            var members = new Dictionary<string, object>();
            // The Picture field holds a content description Guid; it is resolved to a content name
            // and read fully into bytes, while other fields are copied as they are. Guid.Parse
            // throws if the value is not a Guid.
            members.AddAll(stamp.Fields.Select(f => new KeyValuePair<string, object>(f.Name, f.Name.EqualsOrdIgnore("Picture") ? Helper.Files.GetFileStream(Helper.GetContentName(Guid.Parse(f.Value.ToString()))).ReadFully() : f.Value)));
            members.AddAll(stamp.References.Select(r => new KeyValuePair<string, object>(r.Name, r.Value)));

            // Uses batchId without incrementing it; Register passes 0.
            var operation = new CreateOperation
            {
                EntityName = stamp.EntityName,
                LocalID = batchId,
                Members = members
            };
            result.Add(operation);
            #endregion

            return result;
        }

        /// <summary>
        /// Проверка, существует ли штамп у версии
        /// </summary>
        public bool IsStampExists()
        {
            // Loads at most one STAMP row (offset 0, count 1) whose VERSION equals Id and fetches
            // only IDs; any row means a stamp exists.
            return InteropService.LoadObjectsList("STAMP", 0, 1, LanDocs.CommonTypes.ServerTypes.GroupAttributes.ID, null, new LanDocs.Repository.AttributeConstraint(LanDocs.Repository.ConstraintOperations.Eq, "VERSION", Id))
                .Tables["STAMP"].Rows.Count != 0;
        }

        public override void Register()
        {
            // Id is filled during this step, and the steps below depend on it.
            RegisterObjectOnly();

            if (GlobalFileUid != null)
            {
                // DOCUMENTFILEUID is updated only when Id names a file; when a version was created
                // or found, this step is skipped.
                if (InteropService.GetObjectTypeName(Id) == "DOCUMENTFILE")
                {
                    ActualizeGlobalUid();
                }

                // Stores key to NewGlobalFileUid for this domain, so later imports with the same
                // key get the same uid in the constructor.
                Map(OriginalGlobalFileUid ?? GlobalFileUid.Value, NewGlobalFileUid, Options.DomainId);
            }

            // Signatures go in their own batch with their own content stream; local ids restart at
            // 0.
            if (Options.IsImportSign) using (var batchRequest = new BatchRequest())
            {
                int localID = 0;
                SignBatchBuilder signBatchBuilder = new SignBatchBuilder(this, CurrentObject, ImportHelper);
                batchRequest.Operations.AddAll(signBatchBuilder.BuildBatch(ref localID));
                using (var multiStream = new MultiStreamOutput(Helper.Files.Provider))
                {
                    batchRequest.MultiStream = multiStream;
                    var result = InteropService.ExecuteBatch(batchRequest);
                    foreach (BatchOperationResult resultOperation in result.Results)
                    {
                        Log.DebugFormat("Выполнена операция [{0}] с результатом [{1}]. Tag = [{2}]",
                            resultOperation.LocalID, resultOperation.Result, resultOperation.Tag);
                        // Id changes only while it is still zero, so an Id already set by
                        // registration is kept.
                        if (Id == 0L)
                        {
                            Id = resultOperation.Result;
                        }
                    }
                }
            }

            // No multistream is attached here; the stamp picture travels as a byte array inside
            // Members.
            if (Options.IsImportRegStamps) using (var batchRequest = new BatchRequest())
            {
                int localID = 0;
                batchRequest.Operations.AddAll(CreateAddStampOperation(ref localID));
                batchRequest.EmptyStream = true;
                var result = InteropService.ExecuteBatch(batchRequest);
                foreach (BatchOperationResult resultOperation in result.Results)
                {
                    Log.DebugFormat("Выполнена операция [{0}] с результатом [{1}]. Tag = [{2}]",
                        resultOperation.LocalID, resultOperation.Result, resultOperation.Tag);
                }
            }
        }

        protected override void RegisterObject()
        {
            // Content for the add operation is streamed from Helper.Files.Provider through the
            // multistream attached below.
            using (var batchRequest = new BatchRequest())
            {
                int localID = 0;
                batchRequest.Operations.AddAll(GetRegisterOperations(ref localID));
                using (var multiStream = new MultiStreamOutput(Helper.Files.Provider))
                {
                    batchRequest.MultiStream = multiStream;
                    var result = InteropService.ExecuteBatch(batchRequest);
                    foreach (BatchOperationResult resultOperation in result.Results)
                    {
                        Log.DebugFormat("Выполнена операция [{0}] с результатом [{1}]. Tag = [{2}]",
                            resultOperation.LocalID, resultOperation.Result, resultOperation.Tag);
                        // The first nonzero result becomes Id. Example: results 501, then updates,
                        // give Id 501; later results do not overwrite it.
                        if (Id == 0L)
                        {
                            Id = resultOperation.Result;
                        }
                    }
                }
            }
            // The file or the version it became is handed on, since a version is not found
            // under the packet's entity.
            _id = Id;
        }

        /// <summary>
        /// Создание операций
        /// </summary>
        /// <param name="batchId">Id операции в батч клиенте</param>
        public IReadOnlyCollection<BatchOperation> GetRegisterOperations(ref int batchId)
        {
            Log.Info($"Добавим файл {this.CurrentObject}");

            // References are rewritten to mapped ids before CreateUpdateOperation copies them.
            UpdateAllReferencesWithMappingFlat();
            var result = new List<BatchOperation>();
            #region Регистрация или проверка файла и версии
            // ID файла или версии, для ссылки на в базе на созданный объект.
            string fileOperId;
            string operType;
            long objId;
            (BatchOperation oper, operType, objId) = CreateAddOperation(++batchId, _owner.ID);
            // When an existing version matched, there is no add operation; its real ID is the
            // reference and operType is empty.
            fileOperId = objId.ToString();
            if (oper != null)
            {
                // Otherwise the add operation goes first, and later operations address the object
                // it creates through a local reference instead of a real id.
                fileOperId = BatchOperation.MakeLocalRef(result.AddEx(oper));
            }
            #endregion

            #region Add update UID operation
            result.TryAdd(CreateUpdateUidOperation(++batchId, fileOperId, operType));
            #endregion

            #region Add update state operation
            result.TryAdd(CreateUpdateFileStateOperation(++batchId, fileOperId, operType));
            #endregion

            #region Update operation
            result.TryAdd(CreateUpdateOperation(++batchId, fileOperId, operType));
            #endregion
            return result;
        }


        /// <summary>
        /// Создание операции добавления файла/версии
        /// </summary>
        /// <returns>Oper, operType, operId</returns>
        private (BatchOperation, string, long) CreateAddOperation(int batchId, long docId)
        {
            // An object matches here once CreateUpdateUidOperation has written its UIDEdit, so a
            // repeated import finds the earlier version and adds nothing.
            IObjectList files = _owner.List("VERSIONS");

            files.LoadGeneric(LanDocs.CommonTypes.ServerTypes.GroupAttributes.Plain | LanDocs.CommonTypes.ServerTypes.GroupAttributes.Reference, "FileGlobalID");
            IBusinessObject foundVersion = files.FirstOrDefault(v => v.Attr<Guid>("UID") == NewObjectUid);
            if (foundVersion != null)
                return (oper: null, "", foundVersion.Attr<long>("ID"));

            // In global-id mode an existing file is matched by FileGlobalID against
            // NewGlobalFileUid; a match gets a new version, otherwise a new file is added.
            if (GlobalFileUid != null)
            {
                _owner.Files.LoadGeneric(LanDocs.CommonTypes.ServerTypes.GroupAttributes.Plain | LanDocs.CommonTypes.ServerTypes.GroupAttributes.Reference, "FileGlobalID");
                var file = _owner.Files.FirstOrDefault(f => f.Attr<Guid>("FileGlobalID") == NewGlobalFileUid);
                return file == null ? (CreateAddFileOperation(batchId, docId), "NEWFILE", 0) : (CreateAddVersionOperation(batchId, file), "NEWVERSION", 0);
            }

            // Without a global id the match is by FileNumber from the packet.
            _owner.Files.LoadGeneric(LanDocs.CommonTypes.ServerTypes.GroupAttributes.Plain | LanDocs.CommonTypes.ServerTypes.GroupAttributes.Reference, "FileNumber");
            var fileByNumber = _owner.Files.FirstOrDefault(f => f.Attr<long>("FileNumber") == CurrentObject.Attr<long>("FileNumber"));
            return fileByNumber == null ? (CreateAddFileOperation(batchId, docId), "NEWFILE", 0) : (CreateAddVersionOperation(batchId, fileByNumber), "NEWVERSION", 0);

        }

        private BatchOperation CreateAddFileOperation(int batchId, long docId)
        {
            var fileOperation = new AddFileOperation();
            fileOperation.LocalID = batchId;
            fileOperation.DocumentId = docId;
            fileOperation.FileTypeId = CurrentObject.Attr<long>("FileType", Log);
            // Replaces the extension with the file type's extension. Example: "report.doc" with
            // extension "pdf" becomes "report.pdf", and an unknown type gives "report.tmp".
            fileOperation.Name = Path.ChangeExtension(CurrentObject.Attr<string>("Name", Log), GetFileTypeExtension(fileOperation.FileTypeId));
            fileOperation.ContentID = Helper.Files.IndexOf(_fileName);
            fileOperation.FileGlobalID = NewGlobalFileUid;
            Log.Info(fileOperation);
            return fileOperation;
        }

        private void ActualizeGlobalUid()
        {
            // DocumentID and FileNumber of the created file identify the DOCUMENTFILEUID record
            // whose FileGlobalID is set below.
            var curObject = ObjectManager.GetBusinessObject(Id, "DOCUMENTFILE");
            curObject.LoadGeneric(LanDocs.CommonTypes.ServerTypes.GroupAttributes.ID | LanDocs.CommonTypes.ServerTypes.GroupAttributes.Plain, "DocumentID", "FileNumber");
            var operation = new UpdateOperation
            {
                EntityName = "DOCUMENTFILEUID",
                Members = new Dictionary<string, object>
                {
                    {"DocID", curObject.Attr<long>("DocumentID") },
                    {"FileGlobalID", NewGlobalFileUid },
                    {"FileNumber", curObject.Attr<long>("FileNumber") },
                }
            };

            using (var batchRequest = new BatchRequest())
            {
                batchRequest.Operations.Add(operation);
                batchRequest.EmptyStream = true;
                var result = InteropService.ExecuteBatch(batchRequest);
                foreach (BatchOperationResult resultOperation in result.Results)
                {
                    Log.DebugFormat("Выполнена операция [{0}] с результатом [{1}]. Tag = [{2}]",
                        resultOperation.LocalID, resultOperation.ResultEx, resultOperation.Tag);
                }
            }
        }

        private BatchOperation CreateAddVersionOperation(int operId, IFile file)
        {
            // A version carries only its file and content; its attributes arrive through the
            // update operations that follow.
            var versionOperation = new AddVersionOperation();
            versionOperation.LocalID = operId;
            versionOperation.FileId = file.ID;
            versionOperation.ContentID = Helper.Files.IndexOf(_fileName);
            Log.Info(versionOperation);
            return versionOperation;
        }

        #region Создание операций для обновления
        private UpdateOperation CreateUpdateOperation(int batchId, string fileOperId, string operTypeName)
        {
            // UID is set through UIDEdit and FileGlobalID by the add operation, so both are kept
            // out of the copied fields and references.
            var withoutReferenceFields = new List<string> { "UID", "FileGlobalID" };

            // DocumentID and FileType are already given to the add operation, and StatusFile has
            // its own operation.
            var excludeRefFields = new List<string>()
            {
                "DocumentID",
                "FileType",
                "StatusFile",
            }.Union(withoutReferenceFields).ToList();

            // Version numbering fields from the packet are not copied.
            List<string> excludePlainFields = new List<string>
            {
                "VerN",
                "OrdNum",
                "VersionN"
            }.Union(withoutReferenceFields).ToList();

            // In global-id mode the target file was matched by global id, not by number, and the
            // packet's FileNumber is not written to it.
            if (GlobalFileUid != null)
            {
                excludePlainFields.Add("FileNumber");
            }

            // ID is either the local reference to the add operation or the real ID of an existing
            // version.
            var members = new Dictionary<string, object>
            {
                { "ID", fileOperId }
            };
            members.AddAll(CurrentObject.Fields.Where(f => !excludePlainFields.Contains(f.Name)).Select(f => new KeyValuePair<string, object>(f.Name, f.Value)));
            members.AddAll(CurrentObject.References.Where(r => !excludeRefFields.Contains(r.Name)).Select(f => new KeyValuePair<string, object>(f.Name, f.Value)));



            var operation = new UpdateOperation
            {
                EntityName = CurrentObject.EntityName,
                LocalID = batchId,
                Members = members,
                OperationTypeName = operTypeName,
            };
            Log.Info(operation);
            return operation;
        }

        private UpdateOperation CreateUpdateFileStateOperation(int batchId, string fileOperId, string operTypeName)
        {
            // Name matching here is exact and case-sensitive, unlike the other lookups in this
            // file; with no StatusFile reference, no operation is produced.
            if (!CurrentObject.References.Any(r => r.Name.Equals("StatusFile")))
            {
                return null;
            }

            var members = new Dictionary<string, object>
            {
                { "ID", fileOperId },
                { "StatusFile", CurrentObject.Ref<long>("StatusFile", Log)}
            };

            var operation = new UpdateOperation
            {
                EntityName = CurrentObject.EntityName,
                LocalID = batchId,
                Members = members,
                OperationTypeName = operTypeName,
            };
            Log.Info(operation);
            return operation;
        }

        private UpdateOperation CreateUpdateUidOperation(int batchId, string fileOperId, string operTypeName)
        {
            var members = new Dictionary<string, object>
            {
                { "ID", fileOperId }
            };
            // UIDEdit sets the object's UID to NewObjectUid, the value CreateAddOperation matches
            // on.
            var systemMembers = new Dictionary<string, object>
            {
                { "UIDEdit", NewObjectUid }
            };

            var operation = new UpdateOperation
            {
                EntityName = CurrentObject.EntityName,
                LocalID = batchId,
                Members = members,
                SystemMembers = systemMembers,
                OperationTypeName = operTypeName
            };
            Log.Info(operation);

            return operation;
        }

        private string GetFileTypeExtension(long id)
        {
            // Scans the FILETYPES vocabulary for the given ID and takes the first Extension found.
            var result = ObjectManager.Vocabularies["FILETYPES"].SelectMembers(new[] { "ID", "Extension" }).Where(f => f.GetLong("ID") == id)
               .Select(f => f.GetString("Extension")).FirstOrDefault();
            // An empty or missing extension falls back to "tmp".
            return !string.IsNullOrEmpty(result) ? result : "tmp";
        }
        #endregion

        public long GetOperId(Guid operationUid)
        {
            // An unresolved operation uid yields 0.
            if (TryGetObjectIdFromLd("OPERATION", operationUid, out long id))
                return id;
            return 0L;
        }

        public override string ToString() => CurrentObject.ToString();
    }
}
