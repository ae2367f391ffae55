/*
 * Imports one approval-sheet entry tied to a document operation by resolving and registering the
 * referenced operation first, rewriting the entry's operation references to that operation's ID,
 * and then sending either an update or a create request in a single batch. RegisterObject drives
 * the flow: GetOperation fills _operation, references are mapped, and then GetOperations picks
 * update or create depending on whether the object already exists. The two builder methods
 * assemble the member and system-member dictionaries that the batch sends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALRETRA.Common.Helpers.Import.Exceptions;
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Exchange.Script.Common.Filters;
using LanDocs.Common.Interfaces.CommonTypes.Batches;
using LanDocs.Common.Interfaces.CommonTypes.Utils;

namespace VALRETRA.Common.Helpers.Import
{
    public class DocumentOperation : AbstractMapableImportObject
    {
        /// <summary>
        /// Document passed in by the caller; the constructor rejects null, so later code never has
        /// to check it.
        /// </summary>
        readonly IDocument _document;
        /// <summary>
        /// Set only by RegisterObject; GetOperations reads its ID when creating, so it must run
        /// after GetOperation.
        /// </summary>
        IBusinessObject _operation;

        public DocumentOperation(ExchangeObject currentObject, IDocument document, ImportHelper importHelper) :
            base(currentObject, importHelper)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        /// <inheritdoc />
        protected override void RegisterObject()
        {
            // Must come first: the reference rewrites below and the create path both read
            // _operation.
            _operation = GetOperation();
            // Вставляем маппинг ID операции
            var refField = CurrentObject
                .References
                .FirstOrDefault(r => r.Name == "OperationID");
            if (refField != null)
                refField.Value = _operation.ID();
            // Вставляем маппинг ESign операции
            refField = CurrentObject
                .References
                .FirstOrDefault(r => r.Name == "OperationESign");
            // Both the OperationID and OperationESign references receive the same operation ID.
            if (refField != null)
                refField.Value = _operation.ID();
            // Маппим оставшиеся ссылки по UID
            UpdateAllReferencesWithMappingFlat();

            // Counter shared with the builders through ref; each operation pre-increments it, so
            // the first LocalID is 1.
            var batchId = 0;
            using (var batchRequest = new BatchRequest())
            {
                batchRequest.Operations.AddAll(GetOperations(ref batchId));
                // When the update path finds nothing changed, the batch is empty and no service
                // call is made.
                if (!batchRequest.Operations.Any())
                    return;
                batchRequest.EmptyStream = true;

                var batchResult = InteropService.ExecuteBatch(batchRequest);
                foreach (var result in batchResult.Results)
                {
                    Log.DebugFormat("Выполнена операция [{0}] с результатом [{1}]. Tag = [{2}]", 
                        result.LocalID, result.Result, result.Tag);
                }
            }
        }

        /// <summary>
        /// Existing object: adds at most one update operation, with the stored ID and OperationID
        /// read from BusinessObject. Missing object: always adds one create operation whose
        /// OperationID is the resolved operation's ID passed as a string.
        /// </summary>
        IReadOnlyCollection<BatchOperation> GetOperations(ref int batchId)
        {
            var batchOperations = new List<BatchOperation>();
            var operation = BusinessObject;
            if (IsObjectExists())
            {
                BatchOperation updateOperation =
                    GetUpdateDocOperationBatch(++batchId, operation.Attr<long>("ID"), operation.Attr<long>("OperationID"));
                if (updateOperation != null)
                    batchOperations.Add(updateOperation);

                return batchOperations;
            }
            else
            {
                Log.Info($"Элемент листа согласования {CurrentObject} отсутствует в LanDocs. Создаем");

                var operationId = _operation.Attr<long>("ID");
                batchOperations.Add(GetCreateDocOperationBatch(++batchId, operationId.ToString()));
            }

            return batchOperations;
        }

        IBusinessObject GetOperation()
        {
            // OperationID is tried first and OperationESign is the fallback; if neither parses as
            // a GUID, an ArgumentException is thrown with no message.
            if (!Guid.TryParse(CurrentObject.Ref<string>("OperationID", Log) ?? CurrentObject.Ref<string>("OperationESign", Log),
                out var operationUid))
                throw new ArgumentException();

            var operationObj = Helper
                .GetObjects(ObjectFilter.ByUid(operationUid))
                .FirstOrDefault(o => o.EntityName.Equals("OPERATION"));
            var operationImporter = new Log(operationObj, ImportHelper);
            // The operation is registered before it is used, so its ID is current by the time it
            // is read below.
            operationImporter.Register();
            var operation = operationImporter.GetBusinessObject();
            if (operation == null)
                throw new ArgumentException("");
            // ID 0 means the operation has no stored row yet; for a document approval this is
            // reported as a missing dependency instead of writing a zero reference.
            if (operation.Attr<long>("ID") == 0 && CurrentObject.EntityName == LdMD.MD_DOC_APPROVAL)
                throw new MissedDependencyObjectException(operationObj, CurrentObject);
            
            return operation;
        }

        BatchOperation GetUpdateDocOperationBatch(int batchId, long id, long operationId)
        {
            // UID is dropped from the fields, and the OperationID reference is replaced below by
            // the numeric operationId.
            var excludePlainFields = new List<string> { "UID" };
            var excludeRefFields = new List<string> { "OperationID" };

            var members = new Dictionary<string, object>();
            members.AddAll(CurrentObject.Fields
                .Where(f => !excludePlainFields.Contains(f.Name))
                .Select(f => new KeyValuePair<string, object>(f.Name, f.Value))); // Добавляем поля объекта
            members.AddAll(CurrentObject.References
                .Where(r => !excludeRefFields.Contains(r.Name))
                .Select(f => new KeyValuePair<string, object>(f.Name, f.Value))); // Добавляем маппинги ссылок
            members.Add("OperationID", operationId); // Вставляем маппинг ID операции

            // Only changed attributes are kept; null or empty means nothing to send, so no update
            // is built.
            var updatedMembers = GetUpdatedAttributes(id, CurrentObject, members);
            if (updatedMembers == null || !updatedMembers.Any())
                return null;

            // ID is added after the change check, so it alone can never make an update non-empty.
            updatedMembers.Add("ID", id);
            var systemMembers = new Dictionary<string, object>();
            // SignDate goes into system members only when it is among the changed attributes.
            if (updatedMembers.TryGetValue("SignDate", out var signDate))
                systemMembers.Add("SignDate", signDate);

            var batchOperation = new UpdateOperation
            {
                EntityName = CurrentObject.EntityName,
                LocalID = batchId,
                Members = updatedMembers,
                SystemMembers = systemMembers
            };
            Log.Info(batchOperation);
            return batchOperation;
        }

        BatchOperation GetCreateDocOperationBatch(int batchId, string operationId)
        {
            var excludePlainFields = new List<string> { "UID" };
            // OperationESign is also excluded here, unlike the update path, so a new row gets only
            // OperationID.
            var excludeRefFields = new List<string> { "OperationID", "OperationESign" };

            var members = new Dictionary<string, object>();
            members.AddAll(CurrentObject.Fields
                .Where(f => !excludePlainFields.Contains(f.Name))
                .Select(f => new KeyValuePair<string, object>(f.Name, f.Value))); // Добавляем поля объекта
            members.AddAll(CurrentObject.References
                .Where(r => !excludeRefFields.Contains(r.Name))
                .Select(f => new KeyValuePair<string, object>(f.Name, f.Value))); // Добавляем маппинги ссылок
            //Добавляем ссылки на id операции
            members.Add("OperationID", operationId); // Вставляем маппинг ID операции

            var systemMembers = new Dictionary<string, object>();
            systemMembers.Add("UID", NewObjectUid);
            // Dictionary indexer: throws KeyNotFoundException if the source object has no State
            // field.
            systemMembers.Add("State", members["State"]);
            // Вытаскиваем системные поля
            if (members.TryGetValue("SignDate", out var signDate))
            {
                systemMembers.Add("SignDate", signDate);
            }
            else
            {
                // SignDate is always present in system members on create, as null when the source
                // has none.
                systemMembers.Add("SignDate", null);
            }

            var batchOperation = new CreateOperation
            {
                EntityName = CurrentObject.EntityName,
                LocalID = batchId,
                Members = members,
                SystemMembers = systemMembers
            };
            Log.Info(batchOperation);
            return batchOperation;
        }
    }
}
