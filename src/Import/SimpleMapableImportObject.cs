/*
 * Imports one exchange object into LanDocs by using the ID resolved by the mapping base class to
 * choose between update and create. An update is built only from attributes whose values differ
 * from those stored in LanDocs, so an unchanged object produces no operation and no service call.
 * RegisterObject rewrites references through the mapping, builds at most one operation and
 * executes it as a batch. RegisterPrimitive is a separate path. It looks the object up by
 * NewObjectUid, skips objects already recorded in ImportHelper.ProceedObjects and returns the ID
 * that the service reports.
 */
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Interfaces.CommonTypes.Batches;
using LanDocs.Common.Interfaces.CommonTypes.Utils;
using LanDocs.Repository;
using System.Collections.Generic;
using System.Linq;

namespace VALRETRA.Common.Helpers.Import
{
    public class SimpleMapableImportObject : AbstractMapableImportObject
    {
        /// <summary>
        /// Create exclusions; empty except for TASK, which adds WorkInstanceID and WorkFlowID.
        /// </summary>
        private List<string> _createExcludeAttributes;
        /// <summary>
        /// Update exclusions; UID always, plus the TASK workflow attributes.
        /// </summary>
        private List<string> _updateExcludeAttributes;

        public SimpleMapableImportObject(ExchangeObject currentObject, ImportHelper importHelper)
            : base(currentObject, importHelper)
        {
            // Fills the exclusion lists before any operation can be built from them.
            Prepare();
        }

        private void Prepare()
        {
            _createExcludeAttributes = new List<string>();
            _updateExcludeAttributes = new List<string> { "UID" };

            if (CurrentObject.EntityName == "TASK")
            {
                _createExcludeAttributes.AddAll(new[] { "WorkInstanceID", "WorkFlowID" });
                _updateExcludeAttributes.AddAll(new[] { "WorkInstanceID", "WorkFlowID" });
            }
        }

        protected override void RegisterObject()
        {
            Log.Info($"Добавим объект {CurrentObject}");

            // Done before building operations, so the mapped references are what get compared and
            // written.
            UpdateAllReferencesWithMappingFlat();

            var batchId = 0;
            using (var batch = new BatchRequest())
            {
                batch.Operations.AddAll(GetOperations(ref batchId));

                // Reached when GetUpdateBatch found nothing changed; no batch is sent.
                if (!batch.Operations.Any()) return;

                batch.EmptyStream = true;
                foreach (var result in InteropService.ExecuteBatch(batch).Results)
                {
                    Log.DebugFormat("Выполнена операция [{0}] с результатом [{1}]. Tag = [{2}]",
                        result.LocalID, result.ResultEx, result.Tag);
                }
            }
        }

        /// <summary>
        /// Resolves the LanDocs ID for NewObjectUid, where 0 means no object was found. Already
        /// processed objects return that ID without writing anything. Otherwise it creates or
        /// updates the object and returns the Result of the single batch result. An update with no
        /// changes returns the existing ID.
        /// </summary>
        public override long RegisterPrimitive(List<string> excludedAttrs = null)
        {
            TryGetObjectIdFromLd(Entity.Name, NewObjectUid, out long id);

            // Checked after the lookup, so a processed object still returns its resolved ID, which
            // may be 0.
            if (ImportHelper.ProceedObjects.ContainsKey(Uid))
            {
                return id;
            }

            // Not incremented on this path, so the operation's LocalID is 0.
            var batchId = 0;
            var operations = new List<BatchOperation>();
            if (id == 0)
            {
                operations.AddAll(new[] { GetCreatePrimitiveBatch(batchId, NewObjectUid.Value, excludedAttrs) });
            }
            else
            {
                var updOperation = GetUpdatePrimitiveBatch(batchId, id, excludedAttrs);
                // Null means no attribute differs from LanDocs, so the existing ID is returned
                // without a call.
                if (updOperation == null)
                {
                    return id;
                }

                operations.AddAll(new[] { updOperation });
            }

            using (var batch = new BatchRequest())
            {
                batch.Operations.AddAll(operations);

                // Returns 0 when there is no operation to send.
                if (!batch.Operations.Any()) return 0;

                batch.EmptyStream = true;

                // Single throws unless the service returns exactly one result, which matches the
                // one operation sent.
                var result = InteropService.ExecuteBatch(batch).Results.Single();
                return result.Result;
            }
        }

        #region Get Operations

        private IReadOnlyCollection<BatchOperation> GetOperations(ref int batchId)
        {
            var operations = new List<BatchOperation>();

            // ID comes from the base class; any non-zero value is treated as an existing LanDocs
            // object.
            if (ID != 0)
            {
                Log.Info($"Объект {CurrentObject} уже есть в LanDocs. Обновляем");

                // May be null when nothing changed, and then the returned list is empty.
                var opUpdate = GetUpdateBatch(++batchId);
                if (opUpdate != null)
                {
                    operations.Add(opUpdate);
                }
            }
            else
            {
                Log.Info($"Объект {CurrentObject} отсутствует в LanDocs. Создаем");

                operations.Add(GetCreateBatch(++batchId));
            }

            return operations;
        }

        private BatchOperation GetUpdateBatch(int batchId)
        {
            var exchangeObjectAttributes = new Dictionary<string, object>();

            exchangeObjectAttributes.AddAll(CurrentObject.Fields
                .Where(f => !_updateExcludeAttributes.Contains(f.Name))
                .Select(f => new KeyValuePair<string, object>(f.Name, f.Value)));

            exchangeObjectAttributes.AddAll(CurrentObject.References
                .Where(r => !_updateExcludeAttributes.Contains(r.Name))
                .Select(f => new KeyValuePair<string, object>(f.Name, f.Value)));

            // если объект, который пытаемся обновить в LD имеет значения, аналогичные обновляемым, пропускаем такую операцию 
            var objectAttributes = GetUpdatedAttributes(ID, CurrentObject, exchangeObjectAttributes);
                        
            // Null or empty means every value already matches, so no update is issued.
            if (objectAttributes == null || !objectAttributes.Any())
            {
                return null;
            }

            // Added after the comparison so it only identifies the target row; Add throws if the
            // returned attributes already contain an ID key.
            objectAttributes.Add("ID", ID);

            var operation = new UpdateOperation
            {
                EntityName = CurrentObject.EntityName,
                LocalID = batchId,
                Members = objectAttributes
            };

            Log.Info(operation);

            return operation;
        }

        private BatchOperation GetCreateBatch(int batchId)
        {
            var members = new Dictionary<string, object>();

            members.AddAll(CurrentObject.Fields.Where(f => !_createExcludeAttributes.Contains(f.Name))
                .Select(f => new KeyValuePair<string, object>(f.Name, f.Value)));

            members.AddAll(CurrentObject.References.Where(r => !_createExcludeAttributes.Contains(r.Name))
                .Select(f => new KeyValuePair<string, object>(f.Name, f.Value)));

            var systemMembers = new Dictionary<string, object>();

            // Unlike the key-based import, this checks the exchange object's own fields for UID
            // and sends NewObjectUid, not the object's Uid.
            if (CurrentObject.Fields.Any(f => f.Name.Equals("UID")))
            {
                systemMembers.Add("UID", NewObjectUid);
            }

            var operation = new CreateOperation
            {
                EntityName = CurrentObject.EntityName,
                LocalID = batchId,
                Members = members,
                SystemMembers = systemMembers
            };

            Log.Info(operation);

            return operation;
        }
        #endregion
    }
}
