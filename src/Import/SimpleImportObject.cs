/*
 * Imports one exchange object into LanDocs by sending a single create or update operation in a
 * batch. The constructor builds the attribute exclusion lists before anything else runs.
 * RegisterObject first rewrites references through the mapping, then GetOperations reads the
 * entity's key values and checks whether a matching row exists. That check decides between an
 * update and a create that carries the UID as a system member. Key attributes are loaded from the
 * repository once and cached for the life of the instance.
 */
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Interfaces.CommonTypes.Batches;
using LanDocs.Common.Interfaces.CommonTypes.Utils;
using LanDocs.Repository;
using System.Collections.Generic;
using System.Linq;
using LanDocs.Common.Interfaces.CommonTypes;
using LanDocs.CommonTypes.ServerTypes;

namespace VALRETRA.Common.Helpers.Import
{
    public class SimpleImportObject : AbstractImportObject
    {
        /// <summary>
        /// Attribute names left out of create operations; empty except for TASK, where
        /// WorkInstanceID and WorkFlowID are added.
        /// </summary>
        private List<string> _createExcludeAttributes;
        /// <summary>
        /// Attribute names left out of update operations; UID is always excluded, so an existing
        /// object's UID is never overwritten.
        /// </summary>
        private List<string> _updateExcludeAttributes;
        /// <summary>
        /// Cache for KeyFields; null until the first access.
        /// </summary>
        private IList<IAttribute> _keyFields;

        public SimpleImportObject(ExchangeObject currentObject, ImportHelper importHelper)
            : base(currentObject, importHelper)
        {
            // Must run in the constructor, because GetCreateBatch and GetUpdateBatch filter
            // against the lists it creates.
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

            // Runs before the operations are built, so the batch carries whatever this call leaves
            // in the references.
            UpdateAllReferencesWithMappingFlat();

            // Pre-incremented in GetOperations, so the single operation gets LocalID 1.
            var batchId = 0;
            using (var batch = new BatchRequest())
            {
                batch.Operations.AddAll(GetOperations(ref batchId));

                // Leaves without calling the service when no operation was produced.
                if (!batch.Operations.Any()) return;

                batch.EmptyStream = true;
                // Each result is logged with its LocalID so it can be matched to the operation
                // that produced it.
                foreach (var result in InteropService.ExecuteBatch(batch).Results)
                {
                    Log.DebugFormat("Выполнена операция [{0}] с результатом [{1}]. Tag = [{2}]",
                        result.LocalID, result.ResultEx, result.Tag);
                }
            }
        }

        #region Get Operations

        /// <summary>
        /// Reads the entity definition on first access only; later calls reuse the same key list.
        /// </summary>
        private IList<IAttribute> KeyFields
        {
            get
            {
                if (_keyFields == null)
                {
                    var currentEntity = Environment.Repository.GetEntity(CurrentObject.EntityName);
                    _keyFields = currentEntity.Keys;
                }
                return _keyFields;
            }
        }

        private IReadOnlyCollection<BatchOperation> GetOperations(ref int batchId)
        {
            var operations = new List<BatchOperation>();

            // Maps each key attribute name to its value read from the object as long; ToDictionary
            // throws if two keys share a name.
            var keys = KeyFields.ToDictionary(k => k.Name, k => Extenders.Attr<long>(CurrentObject, k.Name, Log));

            // The existence check alone picks the branch: a match means update, no match means
            // create.
            if (IsObjectExists(CurrentObject.EntityName, keys))
            {
                Log.Info($"Объект {CurrentObject} уже есть в LanDocs. Обновляем");

                operations.Add(GetUpdateBatch(++batchId, keys));
            }
            else
            {
                Log.Info($"Объект {CurrentObject} отсутствует в LanDocs. Создаем");

                operations.Add(GetCreateBatch(++batchId));
            }

            return operations;
        }

        public override bool IsObjectExists()
        {
            var keys = KeyFields.ToDictionary(k => k.Name, k => Extenders.Attr<long>(CurrentObject, k.Name, Log));
            return IsObjectExists(CurrentObject.EntityName, keys);
        }

        /// <summary>
        /// With no keys it returns false, so an entity without key attributes is always created,
        /// never updated.
        /// </summary>
        public bool IsObjectExists(string entityName, Dictionary<string, long> keys)
        {
            if (keys == null || !keys.Any()) return false;

            // One Equal constraint per key, joined in an AND group; keys {A: 5, B: 7} match only
            // rows where A = 5 and B = 7.
            var keyRestrictions = keys.Select(k => (IConstraint)new AttributeConstraint(ConstraintOperations.Equal, k.Key, k.Value))
                .ToArray();

            // Requests at most one row starting at 0, which is enough to tell whether any match
            // exists.
            var res = InteropService.LoadObjectsList(entityName, 0, 1, GroupAttributes.grpUnlocked,
                constraint: new GroupConstraint(ConstraintGroups.AndGroup, keyRestrictions));

            // Existence means the entity's table in the result holds at least one row.
            return res.Tables[entityName].Rows.Count != 0;
        }

        private BatchOperation GetUpdateBatch(int batchId, Dictionary<string, long> keys)
        {
            var objectAttributes = new Dictionary<string, object>();

            // Fields are added first and references second, both filtered by the update exclusion
            // list.
            objectAttributes.AddAll(CurrentObject.Fields
                .Where(f => !_updateExcludeAttributes.Contains(f.Name))
                .Select(f => new KeyValuePair<string, object>(f.Name, f.Value)));

            objectAttributes.AddAll(CurrentObject.References
                .Where(r => !_updateExcludeAttributes.Contains(r.Name))
                .Select(f => new KeyValuePair<string, object>(f.Name, f.Value)));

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
            var objectAttributes = new Dictionary<string, object>();

            objectAttributes.AddAll(CurrentObject.Fields.Where(f => !_createExcludeAttributes.Contains(f.Name))
                .Select(f => new KeyValuePair<string, object>(f.Name, f.Value)));

            objectAttributes.AddAll(CurrentObject.References.Where(r => !_createExcludeAttributes.Contains(r.Name))
                .Select(f => new KeyValuePair<string, object>(f.Name, f.Value)));

            var systemAttributes = new Dictionary<string, object>();
            // UID goes into SystemMembers only when the entity defines a UID attribute, and its
            // value comes from the object's Uid.
            if (Entity.AllAttributes.Any(f => f.Name.Equals("UID")))
            {
                systemAttributes.Add("UID", CurrentObject.Uid);
            }

            var operation = new CreateOperation
            {
                EntityName = CurrentObject.EntityName,
                LocalID = batchId,
                Members = objectAttributes,
                SystemMembers = systemAttributes
            };

            Log.Info(operation);

            return operation;
        }
        #endregion
    }
}
