
/*
 * Imports one exchange object as a task attached to a given document, either updating that
 * document's matching task or creating a new one, in a single batch request. RegisterObject first
 * remaps the object's references, then GetOperations looks among the document's DOCTASKS children
 * for a TASK whose UID equals the exchange object's Uid. It picks GetUpdateBatch or GetCreateBatch
 * from that result. Both builders copy the object's fields and references into the batch members,
 * leaving out a few names. The batch id counter is passed by ref, so the built operation takes the
 * next local id.
 */
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Interfaces.CommonTypes.Batches;
using LanDocs.Common.Interfaces.CommonTypes.Utils;
using LanDocs.CommonTypes.ServerTypes;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace VALRETRA.Common.Helpers.Import
{
    public class Task : AbstractMapableImportObject
    {
        private readonly IDocument _document;

        public Task(ExchangeObject currentObject, IDocument document, ImportHelper importHelper) : base(currentObject, importHelper)
        {
            // A null document is rejected here, so GetOperations can read its attributes without
            // further checks.
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        private IReadOnlyCollection<BatchOperation> GetOperations(ref int batchId)
        {
            var operations = new List<BatchOperation>();

            // Each DOCTASKS child is loaded as a TASK business object and the first with a
            // matching UID is kept; with no match, task is null and the create path runs.
            var task = _document.Attributes.GetManyChild("DOCTASKS")
                .Select(t => Environment.ObjectManager.GetBusinessObject(t, "TASK"))
                .FirstOrDefault(t => t.Attr<Guid>("UID") == CurrentObject.Uid.Value);

            if (task != null)
            {
                Log.Info($"Задача {CurrentObject} уже есть в LanDocs. Обновляем");
                // Loads the light attribute group plus ID and OperationID so the ID read just
                // below is available.
                task.LoadGeneric(GroupAttributes.Light, "ID", "OperationID");

                // Pre-increment: with batchId starting at 0 in RegisterObject, this operation gets
                // local id 1.
                operations.Add(GetUpdateBatch(++batchId, task.Attr<long>("ID")));

                return operations;
            }

            Log.Info($"Задача {CurrentObject} отсутствует в LanDocs. Создаем");
            operations.Add(GetCreateBatch(++batchId));

            return operations;
        }

        private BatchOperation GetUpdateBatch(int batchId, long id)
        {
            // On update, UID and WorkInstanceID are not sent; the ID member added below identifies
            // the target record instead.
            var excludePlainFields = new List<string>
            {
                "UID", "WorkInstanceID",
            };

            var excludeRefFields = new List<string>
            {
                "WorkFlowID",
            };

            var members = new Dictionary<string, object>
            {
                { "ID", id },
            };

            members.AddAll(CurrentObject.Fields
                .Where(f => !excludePlainFields.Contains(f.Name))
                .Select(f => new KeyValuePair<string, object>(f.Name, f.Value)));

            members.AddAll(CurrentObject.References
                .Where(r => !excludeRefFields.Contains(r.Name))
                .Select(f => new KeyValuePair<string, object>(f.Name, f.Value)));

            var operation = new UpdateOperation
            {
                EntityName = CurrentObject.EntityName,
                LocalID = batchId,
                Members = members,
            };

            Log.Info(operation);

            return operation;
        }

        private BatchOperation GetCreateBatch(int batchId)
        {
            // Unlike the update path, UID is not excluded here, so it is sent with the other
            // fields when the object has it.
            var excludePlainFields = new List<string>
            {
                "WorkInstanceID",
            };

            var excludeRefFields = new List<string>
            {
                "WorkFlowID",
            };

            var members = new Dictionary<string, object>();

            members.AddAll(CurrentObject.Fields
                .Where(f => !excludePlainFields.Contains(f.Name))
                .Select(f => new KeyValuePair<string, object>(f.Name, f.Value)));

            members.AddAll(CurrentObject.References
                .Where(r => !excludeRefFields.Contains(r.Name))
                .Select(f => new KeyValuePair<string, object>(f.Name, f.Value)));

            var operation = new CreateOperation
            {
                EntityName = CurrentObject.EntityName,
                LocalID = batchId,
                Members = members,
            };

            Log.Info(operation);

            return operation;
        }

        protected override void RegisterObject()
        {
            Log.Info($"Добавим задачу {CurrentObject}");

            // Must run before GetOperations, which copies CurrentObject.References values into the
            // batch members as they are at that moment.
            UpdateAllReferencesWithMappingFlat();

            var batchId = 0;
            using var batch = new BatchRequest();

            batch.Operations.AddAll(GetOperations(ref batchId));

            if (!batch.Operations.Any())
            {
                return;
            }

            batch.EmptyStream = true;
            var result = InteropService.ExecuteBatch(batch);
            // Results are only logged; each LocalID matches the id the builder assigned.
            foreach (var res in result.Results)
            {
                Log.DebugFormat("Выполнена операция [{0}] с результатом [{1}]. Tag = [{2}]", res.LocalID, res.Result, res.Tag);
            }
        }
    }
}
