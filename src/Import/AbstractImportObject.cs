/*
 * Imports objects from an exchange package into the repository by resolving each object's stored
 * ID from its UID, building create or update batch operations from its fields and references, and
 * running them through the interop service. Registration has two passes: RegisterPrimitive creates
 * the object or updates its plain fields, and RegisterReferences later sends reference values once
 * they have been rewritten from UIDs to IDs. UpdateAllReferencesWithMappingFlat does that
 * rewriting, collecting linked objects through Helper.GetObjects and creating vocabulary objects
 * first. ImportHelper.ProceedObjects, a UID-to-ID map shared through the helper, is read to skip
 * objects already handled and filled as references resolve. An update carries only attributes
 * whose stored value differs from the package value, and a package State lower than the stored one
 * blocks the update.
 */
using VALRETRA.Common.Helpers.DORRENOR;
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.Common.Client.ApiInterfaces;
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Exchange.Script.Common.Filters;
using LanDocs.Common.Exchange.Script.Common.Interfaces;
using LanDocs.Common.Exchange.Script.Executor.Interfaces;
using LanDocs.Common.Interfaces.CommonTypes;
using LanDocs.Common.Interfaces.CommonTypes.Batches;
using LanDocs.Common.Interfaces.CommonTypes.Utils;
using LanDocs.Common.Objects;
using LanDocs.CommonTypes;
using LanDocs.CommonTypes.ServerTypes;
using LanDocs.Repository;
using LanDocs.Repository.Interfaces;
using System.Data;

namespace VALRETRA.Common.Helpers.Import
{
    /// <summary>
    /// Base for one imported object: it holds the package object plus the services taken from the
    /// import helper's environment, and subclasses supply RegisterObject.
    /// </summary>
    public abstract class AbstractImportObject
    {
        /// <summary>
        /// Every service is read from helper.Environment and checked here, so later members use
        /// them without null checks; a null UID on the package object also throws, so Uid is a real
        /// Guid for the life of the instance.
        /// </summary>
        protected AbstractImportObject(ExchangeObject currentObject, ImportHelper helper)
        {
            CurrentObject =
                currentObject ??
                throw new ArgumentNullException(nameof(currentObject));

            Environment =
                helper.Environment ??
                throw new ArgumentNullException(nameof(Environment));

            InteropService =
                helper.Environment.InteropService ??
                throw new ArgumentNullException(nameof(InteropService));

            Repository =
                helper.Environment.Repository ??
                throw new ArgumentNullException(nameof(Repository));

            Helper =
                helper.Environment.Helper ??
                throw new ArgumentNullException(nameof(Helper));

            Log =
                helper.Environment.Log ??
                throw new ArgumentNullException(nameof(Log));

            ObjectManager =
                helper.Environment.ObjectManager ??
                throw new ArgumentNullException(nameof(ObjectManager));

            PacketData =
                helper.Environment.PacketData ??
                throw new ArgumentNullException(nameof(PacketData));

            ExchangeData =
                helper.Environment.ExchangeData ??
                throw new ArgumentNullException(nameof(ExchangeData));

            ImportHelper = helper;

            Options =
                helper.Options ??
                throw new ArgumentNullException(nameof(Options));

            Uid =
                CurrentObject.Uid == null
                ? throw new ArgumentNullException(nameof(Uid))
                : CurrentObject.Uid.Value;
        }

        protected ImportHelper ImportHelper { get; }
        protected ImportExportOptions Options { get; }
        protected ILog Log { get; }
        protected IDescriptionHelper Helper { get; }
        protected IRepository Repository { get; }
        protected IApplicationInteropService InteropService { get; }
        public ExchangeObject CurrentObject { get; }

        public Environment Environment { get; }
        protected IObjectManager ObjectManager { get; }
        protected ExchangePacketAbonentData PacketData { get; }

        protected IExchangeData ExchangeData { get; }

        /// <summary>
        /// Runs a UID query on each read and returns null while the object is not yet stored;
        /// Entity is also fetched from Repository on each read.
        /// </summary>
        protected virtual IBusinessObject BusinessObject
        {
            get
            {
                if (!TryGetObjectIdFromLd(Entity.Name, Uid, out var id))
                    return null;
                return ObjectManager.GetBusinessObject(id, Entity.Name);
            }
        }
        /// <summary>
        /// Looks up another UID, but always within the current object's entity, and returns null
        /// when no row has that UID.
        /// </summary>
        public IBusinessObject GetBusinessObject(Guid uid)
        {
            if (!TryGetObjectIdFromLd(Entity.Name, uid, out var id))
                return null;
            return ObjectManager.GetBusinessObject(id, Entity.Name);
        }
        public virtual IBusinessObject GetBusinessObject()
        {
            if (!TryGetObjectIdFromLd(Entity.Name, Uid, out var id))
                return null;
            return ObjectManager.GetBusinessObject(id, Entity.Name);
        }


        public Guid Uid { get; }

        /// <summary>
        /// Returns the members whose stored value differs from the package value, keyed by
        /// attribute name, or null when the package State is older than the stored one. Members
        /// whose name the entity does not know, calculated attributes and names in
        /// ActualityExcludedAttributes are dropped before any comparison. When bo is not given it
        /// is loaded by id.
        /// </summary>
        public Dictionary<string, object> GetUpdatedAttributes(
            long id,
            ExchangeObject obj,
            Dictionary<string, object> members,
            IBusinessObject bo = null)
        {
            if (bo == null)
            {
                bo = ObjectManager.GetBusinessObject(id, obj.EntityName);
            }
            // Example: package State 2 and stored State 3 give 2 < 3, so the update is refused and
            // null is returned, which the batch builders treat like having nothing to send; State
            // 3 or higher goes on to the comparison. Convert.ToInt64 throws if the package value
            // is not numeric.
            if (members.TryGetValue("State", out var value))
            {
                var state = bo.Attr<long>("State");
                if (Convert.ToInt64(value) < state)
                {
                    Log.Info($"Объект {CurrentObject} имеет состоянее старее чем объект в базе. Не обновляем!");
                    return null;
                }
            }
            var attributes = members
                .Select(m => new { attr = bo.Entity.GetAttribute(m.Key), val = m.Value })
                .Where(m => m.attr != null && !m.attr.Calculated && !Consts.Lists.ActualityExcludedAttributes.Contains(m.attr.Name))
                .ToList();
            // The names of the kept attributes are passed to LoadGeneric before their stored
            // values are read below.
            bo.LoadGeneric(GroupAttributes.All, attributes.Select(m => m.attr.Name).ToArray());
            return attributes
                .Where(mem =>
                {
                    // Dates are compared as parsed DateTime values, so a text difference in format
                    // alone does not count as a change. A null package value counts as no date; an
                    // unparsable one makes DateTime.Parse throw.
                    if (mem.attr.Type == DataTypes.DATE || mem.attr.Type == DataTypes.DATETIME)
                    {
                        var dateVal = bo.Attr<DateTime>(mem.attr.Name);
                        var paramDateVal = mem.val == null ? default : DateTime.Parse(mem.val.ToString());
                        if (dateVal != paramDateVal)
                        {
                            Log.Info($"Атрибут {mem.attr.Name} сущности {obj.EntityName}/{obj.Uid} в базе {dateVal} отличается от значения в пакете {paramDateVal}. Обновляем объект");
                            return true;
                        }
                    }
                    else
                    {
                        // Values other than dates are compared as strings, so a stored 5 and a
                        // package "5" are equal, while forms that print differently, such as 5.0
                        // and 5, count as a change; null on both sides counts as equal.
                        string dbVal = bo.Attributes[mem.attr.Name]?.ToString();
                        string paramVal = mem.val?.ToString();
                        if (dbVal != paramVal)
                        {
                            Log.Info($"Атрибут {mem.attr.Name} сущности {obj.EntityName}/{obj.Uid} в базе {dbVal} отличается от значения в пакете {paramVal}. Обновляем объект");
                            return true;
                        }
                    }
                    return false;
                })
                .ToDictionary(m => m.attr.Name, m => m.val);
        }

        /// <summary>
        /// Uses the same per-type comparison as GetUpdatedAttributes but stops at the first
        /// difference and returns a flag. Unlike GetUpdatedAttributes it keeps calculated
        /// attributes and makes no State check.
        /// </summary>
        public bool IsUpdateNeeded(
            long id,
            ExchangeObject obj,
            Dictionary<string, object> members,
            IBusinessObject bo = null)
        {
            if (bo == null)
            {
                bo = ObjectManager.GetBusinessObject(id, obj.EntityName);
            }
            var attributes = members
                .Select(m => new { attr = bo.Entity.GetAttribute(m.Key), val = m.Value })
                .Where(m => m.attr != null && !Consts.Lists.ActualityExcludedAttributes.Contains(m.attr.Name))
                .ToList();
            bo.LoadGeneric(GroupAttributes.All, attributes.Select(m => m.attr.Name).ToArray());
            foreach (var attr in attributes)
            {
                if (attr.attr.Type == DataTypes.DATE || attr.attr.Type == DataTypes.DATETIME)
                {
                    var dateVal = bo.Attr<DateTime>(attr.attr.Name);
                    var paramDateVal = attr.val == null ? default : DateTime.Parse(attr.val.ToString());
                    if (dateVal != paramDateVal)
                    {
                        Log.Info($"Атрибут {attr.attr.Name} сущности {obj.EntityName}/{obj.Uid} в базе {dateVal} отличается от значения в пакете {paramDateVal}. Обновляем объект");
                        return true;
                    }
                }
                else
                {
                    string dbVal = bo.Attributes[attr.attr.Name]?.ToString();
                    string paramVal = attr.val?.ToString();
                    if (dbVal != paramVal)
                    {
                        Log.Info($"Атрибут {attr.attr.Name} сущности {obj.EntityName}/{obj.Uid} в базе {dbVal} отличается от значения в пакете {paramVal}. Обновляем объект");
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// When set, RegisterPrimitive returns the found ID without sending anything, and
        /// RegisterReferences is skipped unless HasJustCreated is already set.
        /// </summary>
        public bool IsSkipUpdate;
        /// <summary>
        /// Set by RegisterPrimitive after it executes a batch, for a create and for an update
        /// alike.
        /// </summary>
        protected bool HasJustCreated;

        /// <summary>
        /// First pass of registration. An object already in ProceedObjects, or one marked
        /// IsSkipUpdate, just returns its looked-up ID. A stored object (nonzero ID) gets an update
        /// of changed fields, and when nothing changed or the package State is older, the existing
        /// ID is returned with no call. A new object (ID 0) gets a create operation, and the ID
        /// from the batch result is returned.
        /// </summary>
        public virtual long RegisterPrimitive(List<string> excludedAttrs = null)
        {
            // The result flag is ignored: id stays 0 when no row has this UID, because the lookup
            // sets it to 0 before querying, and that 0 selects the create branch.
            TryGetObjectIdFromLd(Entity.Name, Uid, out var id);
            if (ImportHelper.ProceedObjects.ContainsKey(Uid) || IsSkipUpdate)
                return id;
            var batchId = 0;
            var batchOperations = new List<BatchOperation>();
            if (id != 0)
            {
                var updateBatch = GetUpdatePrimitiveBatch(batchId, id, excludedAttrs: excludedAttrs);
                if (updateBatch is null)
                    return id;
                batchOperations.AddAll(updateBatch);
            }
            else
            {
                batchOperations.AddAll(GetCreatePrimitiveBatch(batchId, Uid, excludedAttrs));
            }
            using var batchRequest = new BatchRequest();
            batchRequest.Operations.AddAll(batchOperations);
            if (!batchRequest.Operations.Any())
                return default;
            batchRequest.EmptyStream = true;
            var batchResult = InteropService.ExecuteBatch(batchRequest);
            HasJustCreated = true;
            // Single throws unless the batch yields exactly one result; that result's Result value
            // is returned as the object's ID.
            return batchResult.Results.Single().Result;
        }
        /// <summary>
        /// Second pass of registration: sends only the references whose value differs from the
        /// stored one. In UpdateAllReferencesWithMappingFlat a vocabulary's reference fields are
        /// all resolved to IDs before its RegisterReferences runs, so the values compared and sent
        /// are IDs.
        /// </summary>
        public virtual void RegisterReferences(
            long id,
            List<string> excludedAttrs = null)
        {
            if (ImportHelper.ProceedObjects.ContainsKey(Uid))
                return;
            if (IsSkipUpdate && !HasJustCreated)
                return;
            var batchId = 0;
            var batchOperations = new List<BatchOperation>();
            var updateBatch = GetUpdateReferencesBatch(batchId, id, excludedAttrs);
            if (updateBatch is null)
                return;
            batchOperations.AddAll(updateBatch);

            using var batchRequest = new BatchRequest();
            batchRequest.Operations.AddAll(batchOperations);
            if (!batchRequest.Operations.Any())
                return;
            batchRequest.EmptyStream = true;
            InteropService.ExecuteBatch(batchRequest);
        }

        /// <summary>
        /// Takes non-null references, drops excludedAttrs, and keeps only changed ones; returns
        /// null when nothing changed or the package State is older.
        /// </summary>
        public BatchOperation GetUpdateReferencesBatch(int batchId, long id, List<string> excludedAttrs = null)
        {
            Dictionary<string, object> members = new Dictionary<string, object>();
            members.AddAll(CurrentObject.References
               .Where(r => r.Value != null)
               .Select(f => new KeyValuePair<string, object>(f.Name, f.Value)));
            if (excludedAttrs != null)
            {
                foreach (var ea in excludedAttrs)
                {
                    members.Remove(ea);
                }
            }
            var attrs = GetUpdatedAttributes(id, CurrentObject, members);
            if (attrs is null || !attrs.Any())
                return null;
            // ID is added after the comparison, so it is never compared itself; it names the row
            // that the UpdateOperation changes.
            attrs.Add("ID", id);
            var batch = new UpdateOperation
            {
                LocalID = batchId,
                EntityName = CurrentObject.EntityName,
                Members = attrs
            };
            Log.Info(batch);
            return batch;
        }
        /// <summary>
        /// Builds the field update from non-null package fields minus UpdateExcludedAttributes and
        /// excludedAttrs, with the same null result as the reference update when there is nothing
        /// to send.
        /// </summary>
        protected BatchOperation GetUpdatePrimitiveBatch(int batchId, long id, List<string> excludedAttrs = null)
        {
            Dictionary<string, object> members = new Dictionary<string, object>();
            members.AddAll(CurrentObject.Fields
                .Where(f => f.Value != null && !Consts.Lists.UpdateExcludedAttributes.Contains(f.Name))
                .Select(f => new KeyValuePair<string, object>(f.Name, f.Value)));
            // Нельзя передать в апдейт состояние 5, т.к. резолюции не найдены, и они фильтруются
            if (Entity.Name == "USER" && ObjectManager.GetBusinessObject(id, Entity.Name).Attr<long>("State") == 5)
            {
                // The stored USER object is loaded here on its own, separately from the load
                // inside GetUpdatedAttributes.
                members.Remove("State");
            }
            if (excludedAttrs != null)
            {
                foreach (var ea in excludedAttrs)
                {
                    members.Remove(ea);
                }
            }
            var attrs = GetUpdatedAttributes(id, CurrentObject, members);
            if (attrs is null || !attrs.Any())
                return null;
            attrs.Add("ID", id);
            var batch = new UpdateOperation
            {
                LocalID = batchId,
                EntityName = CurrentObject.EntityName,
                Members = attrs
            };
            Log.Info(batch);
            return batch;
        }
        /// <summary>
        /// Builds the create operation. Members hold the non-null fields, plus AccessID,
        /// Parent/ParentID and the references the entity marks as required; every other reference
        /// is left for RegisterReferences. These references carry whatever value they hold at this
        /// point, a resolved ID or still a UID.
        /// </summary>
        protected BatchOperation GetCreatePrimitiveBatch(
            int batchId, Guid uid, List<string> excludedAttrs = null)
        {
            List<KeyValuePair<string, object>> attributes = new List<KeyValuePair<string, object>>();
            attributes.AddAll(CurrentObject.Fields
                .Where(f => f.Value != null)
                .Select(f => new KeyValuePair<string, object>(f.Name, f.Value)));
            Dictionary<string, object> systemAttributes = new Dictionary<string, object>();
            // The uid argument goes into SystemMembers only when the package has a UID field; that
            // field's own value also stays in Members.
            if (CurrentObject.Fields.Any(f => f.Name.Equals("UID")))
            {
                systemAttributes.Add(
                                "UID",
                    uid
                                );
            }
            var accessId = CurrentObject.References
                .FirstOrDefault(f => f.Name.Equals("AccessID"));
            if (accessId != null)
            {
                attributes.Add(new KeyValuePair<string, object>(
                    "AccessID",
                    accessId.Value));
            }
            // Parent references are added even when their value is null, unlike fields, which are
            // filtered for null above.
            attributes.AddAll(CurrentObject.References
                .Where(r => r.Name.EqualsOrdIgnore("Parent") || r.Name.EqualsOrdIgnore("ParentID"))
                .Select(r => new KeyValuePair<string, object>(r.Name, r.Value)));
            attributes.AddAll(CurrentObject.References.Where(r => Entity.GetReference(r.Name)?.Required ?? false)
                .Select(r => new KeyValuePair<string, object>(r.Name, r.Value)));

            if (excludedAttrs != null)
            {
                attributes = attributes.Where(m => !excludedAttrs.Contains(m.Key)).ToList();
            }
            // The indexer lets a later entry overwrite an earlier one. For example, an AccessID
            // that is also a required reference is added twice but ends up as one key, and a
            // reference overrides a field with the same name.
            Dictionary<string, object> attrDict = new Dictionary<string, object>();
            foreach (var attr in attributes)
            {
                attrDict[attr.Key] = attr.Value;
            }
            var batch = new CreateOperation()
            {
                LocalID = batchId,
                EntityName = CurrentObject.EntityName,
                Members = attrDict,
                SystemMembers = systemAttributes
            };
            Log.Info(batch);
            return batch;
        }

        /// <summary>
        /// By default registration is just RegisterObjectOnly; subclasses may replace it.
        /// </summary>
        public virtual void Register()
        {
            RegisterObjectOnly();
        }

        /// <summary>
        /// Looks up the mapped UID for an original UID in one domain, asking the map entity for
        /// NewObjectUid only. With no row, the default domain maps a UID to itself and any other
        /// domain yields null; with a row, its NewObjectUid is parsed and returned.
        /// </summary>
        protected Guid? GetMappedObjectByOriginalUid(Guid originalGuid, long domainId)
        {
            var resultTable = InteropService.LoadObjectsList
            (
                        "DORRENOR_LDEXCHANGE_OBJECTMAP", 0, 1,
                        GroupAttributes.All,
                        new[] { "NewObjectUid" },
                        new GroupConstraint
                        (
                            ConstraintGroups.And,
                            new AttributeConstraint
                            (
                                ConstraintOperations.Equals,
                                "OriginalObjUid",
                                originalGuid
                            ),
                            new AttributeConstraint
                            (
                                ConstraintOperations.Equals,
                                "DomainID",
                                domainId
                            )
                        )
            ).Tables["DORRENOR_LDEXCHANGE_OBJECTMAP"];

            if (resultTable.Rows.Count < 1 && domainId == Options.DefaultDomainId)
                return originalGuid;

            return resultTable.Rows.Count < 1
                ? (Guid?)null
                : Guid.Parse(resultTable.Rows[0]["NewObjectUid"].ToString());
        }

        /// <summary>
        /// Objects already in ProceedObjects are skipped; otherwise RegisterObject runs through
        /// ObjectLock.RunWithLock keyed by this object's Uid.
        /// </summary>
        protected virtual void RegisterObjectOnly()
        {
            if (ImportHelper.ProceedObjects.ContainsKey(Uid))
                return;
            ObjectLock.RunWithLock(Uid, RegisterObject);
        }
        /// <summary>
        /// The base version throws, so any subclass that reaches it through Register must override
        /// it.
        /// </summary>
        protected virtual void RegisterObject()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Writes a mapping row unless a row already has this new UID, or has both this original
        /// UID and this domain. Example: with A mapped to B in domain 1, a call with A, C and
        /// domain 1 matches the second condition, and nothing is written.
        /// </summary>
        protected void Map(Guid originalObjUid, Guid newObjectUid, long domainId)
        {
            var resultTable = InteropService.LoadObjectsList
            (
                        "DORRENOR_LDEXCHANGE_OBJECTMAP", 0, 1, GroupAttributes.All, null,
                        new GroupConstraint
                        (
                            ConstraintGroups.Or,
                            new AttributeConstraint
                            (
                                ConstraintOperations.Equals,
                                "NewObjectUid",
                                newObjectUid
                            ),
                            new GroupConstraint
                            (
                                ConstraintGroups.And,
                                new AttributeConstraint
                                (
                                    ConstraintOperations.Equals,
                                    "OriginalObjUid",
                                    originalObjUid
                                ),
                                new AttributeConstraint
                                (
                                    ConstraintOperations.Equals,
                                    "DomainID",
                                    domainId
                                )
                            )
                        )
            ).Tables["DORRENOR_LDEXCHANGE_OBJECTMAP"];
            if (resultTable.Rows.Count > 0)
                return;
            var createMap = new CreateOperation
            {
                LocalID = 0,
                EntityName = "DORRENOR_LDEXCHANGE_OBJECTMAP",
                Members = new Dictionary<string, object>
                {
                    {"NewObjectUid", newObjectUid},
                    {"DomainID", domainId},
                    {"OriginalObjUid", originalObjUid}
                }
            };

            using var batchRequest = new BatchRequest();
            batchRequest.Operations.AddAll(createMap);
            if (!batchRequest.Operations.Any())
                return;
            batchRequest.EmptyStream = true;
            var batchResult = InteropService.ExecuteBatch(batchRequest);
            // Each operation result is only logged at debug level; the result is not checked.
            foreach (var batchOperationResult in batchResult.Results)
                Log.DebugFormat(
                    "Выполнена операция [{0}] с результатом [{1}]. Tag = [{2}]",
                    batchOperationResult.LocalID, batchOperationResult.Result, batchOperationResult.Tag);
        }

        public void UpdateAllReferencesWithMappingFlat()
        {
            UpdateAllReferencesWithMappingFlat(CurrentObject);
        }
        /// <summary>
        /// Rewrites exchangeObject's reference values from UIDs to IDs in place, in four steps.
        /// First, each UID reference to another object takes its ID from ProceedObjects when known;
        /// otherwise the referenced object and everything it links to are collected. Second, each
        /// collected object that belongs to a vocabulary is created. Third, each vocabulary's
        /// references are resolved and sent. Last, exchangeObject's own references are resolved, so
        /// vocabulary IDs exist before they are looked up.
        /// </summary>
        protected void UpdateAllReferencesWithMappingFlat(
            ExchangeObject exchangeObject)
        {
            #region Update state variables

            var objsLinkedToProceed = new List<ExchangeObject>();

            var vocabularies = new List<Vocabulary>();

            #endregion

            // ссылки на вокабуляры
            foreach (ExchangeObjectReferenceField field in exchangeObject.References)
            {
                // Values that are not UIDs, such as IDs already written in or empty values, and
                // references to the object itself are left as they are.
                if (!Guid.TryParse(field.Value?.ToString(), out var uid) || exchangeObject.Uid == uid)
                    continue;

                if (ImportHelper.ProceedObjects.TryGetValue(uid, out long id))
                {
                    // A stored ID of 0 is written as null, so the reference is cleared instead of
                    // pointing at ID 0.
                    field.Value = id == 0 ? null : id;
                    continue;
                }

                // An object already collected was walked together with its links, so it is not
                // walked again; a UID that Helper.GetObjects cannot find is left for the final
                // ProcessReferenceFlat step.
                if (objsLinkedToProceed.All(res => res.Uid != uid))
                {
                    var linkedToObj = Helper.GetObjects(ObjectFilter.ByUid(uid)).FirstOrDefault();
                    if (linkedToObj is null)
                        continue;

                    GetAllReferenceObjects(linkedToObj, objsLinkedToProceed);
                }
            }
            // ссылки на вокабуляры
            foreach (ExchangeObject obj in objsLinkedToProceed)
            {
                ProcessVocabulary(obj, objsLinkedToProceed, vocabularies);
            }
            // ссылки на вокабуляры и обычные объекты
            foreach (var vocabulary in vocabularies)
            {
                foreach (ExchangeObjectReferenceField field in vocabulary.CurrentObject.References)
                {
                    ProcessReferenceFlat(field, objsLinkedToProceed, vocabularies);
                }
                vocabulary.RegisterReferences();
            }
            // ссылки на обычные объекты
            foreach (ExchangeObjectReferenceField field in exchangeObject.References)
            {
                ProcessReferenceFlat(field, objsLinkedToProceed, vocabularies);
            }
        }

        /// <summary>
        /// Базовый функционал обработки Вокабуляра по атрибутам и ссылкам
        /// </summary>
        /// <param name="obj">Объект (вокабуляр)</param>
        /// <param name="objects">Все объекты, из которых можно вытащить вокабуляры</param>
        /// <param name="vocList">Список уже обработанных вокабуляров, чтоб не перебирать их туда-сюда</param>
        private void ProcessVocabulary(ExchangeObject obj, List<ExchangeObject> objects, List<Vocabulary> vocList)
        {
            if (vocList.Any(v => v.CurrentObject.Uid == obj.Uid))
                return;

            var vocabularyNames = ObjectManager.Vocabularies
                .GetVocabulriesNamesByEntityNames(new string[] { obj.EntityName });
            if (vocabularyNames is null || !vocabularyNames.Any())
                return;

            var refFields = obj.References.Where(r => r.Name.EqualsOrdIgnore("Parent") || r.Name.EqualsOrdIgnore("ParentID")).ToList();
            if (refFields.Any())
            {
                // The first Parent/ParentID value must hold a UID at this point; Guid.Parse throws
                // on an ID, on text that is not a UID, and on a null value.
                var parent = Guid.Parse(refFields.First().Value.ToString());
                if (!ImportHelper.ProceedObjects.TryGetValue(parent, out var parentId))
                {
                    var ldObj = objects.FirstOrDefault(o => o.Uid == parent);
                    if (ldObj is not null)
                        ProcessVocabulary(ldObj, objects, vocList);
                    // The parent is looked up in obj's own entity after its possible creation
                    // above; when it is not found, parentId stays 0 and the fields below become
                    // null.
                    _ = TryGetObjectIdFromLd(obj.EntityName, parent, out parentId);
                }
                foreach (ExchangeObjectReferenceField field in refFields)
                {
                    // Every Parent/ParentID field gets the same resolved ID.
                    field.Value = parentId == 0 ? null : parentId;
                }
            }

            var entity = Repository.GetEntity(obj.EntityName);
            foreach (ExchangeObjectReferenceField field in obj.References.Where(r => entity.GetReference(r.Name)?.Required ?? false))
            {
                if (Guid.TryParse(field.Value?.ToString(), out var reqRefUid))
                {
                    if (!ImportHelper.ProceedObjects.TryGetValue(reqRefUid, out var reqRefId))
                    {
                        var refObj = objects.FirstOrDefault(o => o.Uid == reqRefUid);
                        if (refObj is not null)
                        {
                            ProcessVocabulary(refObj, objects, vocList);
                            _ = TryGetObjectIdFromLd(refObj.EntityName, reqRefUid, out reqRefId);
                        }
                    }
                    // When the UID is neither in ProceedObjects nor among the collected objects,
                    // reqRefId stays 0 from the failed TryGetValue, so the field becomes null.
                    field.Value = reqRefId == 0 ? null : reqRefId;
                }
            }

            var v = new Vocabulary(obj, ImportHelper);
            v.RegisterPrimitive();
            vocList.Add(v);
        }

        /// <summary>
        /// Проверка одной ссылки - это Вокабуляр, или обычный объект
        /// </summary>
        /// <param name="reference">Ссылка</param>
        /// <param name="objects">Все доступные объекты</param>
        /// <param name="vocList">Уже обработанные Вокабуляры</param>
        private void ProcessReferenceFlat(ExchangeObjectReferenceField reference,
            List<ExchangeObject> objects, List<Vocabulary> vocList)
        {
            var uidAttribute = Repository.GetEntity(reference.EntityName)?.GetAttribute("UID");
            if (uidAttribute is null)
                return;
            if (!Guid.TryParse(reference.Value?.ToString(), out var referenceUid))
                return;
            // Если это ссылка на которую уже ссылались
            if (ImportHelper.ProceedObjects.TryGetValue(referenceUid, out var refId))
            {
                reference.Value = refId == 0 ? null : refId;
                return;
            }
            if (reference.EntityName.EqualsOrdIgnore("DOCUMENTFILEUID") ||
                reference.EntityName.EqualsOrdIgnore("VERSIONGUID"))
                return;

            if (reference.EntityName.EqualsOrdIgnore("OBJECTTYPE"))
            {
                _ = TryGetObjectIdFromLd(
                    reference.EntityName,
                    referenceUid,
                    out refId);
                // Unlike the other branches, a failed lookup here writes 0 rather than null.
                reference.Value = refId;
                return;
            }

            var vocabulary = vocList.FirstOrDefault(v => v.CurrentObject.Uid == referenceUid);
            if (vocabulary == null)
            {
                var vocabularyNames = ObjectManager.Vocabularies
                .GetVocabulriesNamesByEntityNames(new string[] { reference.EntityName });
                if (vocabularyNames is null || !vocabularyNames.Any())
                {
                    var linkedToObj = objects.FirstOrDefault(o => o.Uid == referenceUid);
                    var original = referenceUid;
                    // Example: reference R points to a collected object whose OriginalObjUid field
                    // is O. O is looked up in Options.DomainId, and a mapped UID N is used when
                    // one exists; otherwise O itself is used. Without that field, R itself goes
                    // through the map lookup.
                    if (Guid.TryParse(
                        linkedToObj
                            ?.Fields
                            .FirstOrDefault(f => f.Name.Equals("OriginalObjUid"))
                            ?.Value.ToString(), out var originalUid))
                        original = originalUid;


                    var mappedObject = GetMappedObjectByOriginalUid(original, Options.DomainId);
                    var resultUid = mappedObject ?? original;
                    reference.Value = TryGetObjectIdFromLd(reference.EntityName, resultUid, out refId)
                        ? refId
                        : null;
                }
                else
                {
                    reference.Value = TryGetObjectIdFromLd(reference.EntityName,
                        referenceUid, out refId)
                        ? refId : null;
                }
                // Only a nonzero ID is cached in ProceedObjects; a failed lookup leaves the
                // reference null and is tried again on the next reference to the same UID.
                if (refId == 0)
                    return;
                // The ID is cached under the package UID, not the mapped one, so later references
                // to the same UID take the early ProceedObjects branch; TryAdd keeps any entry
                // already present.
                ImportHelper.ProceedObjects.TryAdd(referenceUid, refId);
            }
            else
                reference.Value = vocabulary.Id != 0
                    ? vocabulary.Id
                    : null;
        }

        /// <summary>
        /// Depth-first collection: obj is added before its references are scanned, which ends
        /// cycles; for example, in A to B to A, the scan of B finds A already in result. Only UIDs
        /// that are not yet processed, not the object itself, not already collected, and found
        /// through Helper.GetObjects are followed.
        /// </summary>
        protected void GetAllReferenceObjects(ExchangeObject obj, List<ExchangeObject> result)
        {
            if (result.All(r => r.Uid != obj.Uid))
                result.Add(obj);

            var objsToProceed = new List<ExchangeObject>();
            // Рекурсивно проходим по всем ссылочным объектам
            foreach (ExchangeObjectReferenceField field in obj.References)
            {
                if (Guid.TryParse(field.Value?.ToString(), out var uid)
                    && !ImportHelper.ProceedObjects.ContainsKey(uid)
                    && uid != obj.Uid
                    && result.All(res => res.Uid != uid))
                {
                    var linkedToObj = Helper.GetObjects(ObjectFilter.ByUid(uid)).FirstOrDefault();
                    if (linkedToObj is not null)
                    {
                        objsToProceed.Add(linkedToObj);
                    }
                }
            }
            foreach (ExchangeObject linkedTo in objsToProceed)
            {
                GetAllReferenceObjects(linkedTo, result);
            }
        }

        protected bool IsGuid(object value)
        {
            // value must not be null, because ToString is called on it directly.
            return Guid.TryParse(value.ToString(), out _);
        }

        /// <summary>
        /// Queries the entity for at most one row whose UID equals value, reading primitive
        /// attributes, and returns that row's ID column, matched ignoring case. registeredObjectId
        /// is set to 0 first, so callers that ignore the result still see 0 when there is no row or
        /// no ID column.
        /// </summary>
        protected bool TryGetObjectIdFromLd(string entityName, object value, out long registeredObjectId)
        {
            Log.InfoFormat("Пытаемся найти идентификатор объекта [{0}/{1}] в Ландокс", entityName, value);
            registeredObjectId = 0;
            var resultTable = InteropService.LoadObjectsList
            (
                entityName, 0, 1,
                GroupAttributes.Primitive, null,
                new AttributeConstraint(ConstraintOperations.Equals, "UID", value)
            ).Tables[entityName];

            if (resultTable.Rows.Count == 0)
            {
                Log.WarnFormat("Объект отсутствует: entity={0}, key={1}", entityName, value);
                return false;
            }

            foreach (DataColumn column in resultTable.Rows[0].Table.Columns)
            {
                var columnName = column.ColumnName;
                if (!columnName.Equals("ID", StringComparison.OrdinalIgnoreCase))
                    continue;
                registeredObjectId = resultTable.Rows[0][columnName].ConvertToLong();
                Log.InfoFormat("Идентификатор объекта [{0}/{1}] в Ландокс - [{2}]",
                    entityName, value, registeredObjectId);
                return true;
            }
            Log.InfoFormat("Идентификатор объекта [{0}/{1}] в Ландокс не найден",
                entityName, value);
            return false;
        }

        /// <summary>
        /// True when a row with this object's UID exists in its entity.
        /// </summary>
        public virtual bool IsObjectExists()
        {
            return TryGetObjectIdFromLd(Entity.Name, Uid, out _);
        }

        /// <summary>
        /// Converts the field value to a Guid and finds that object through Helper.GetObjects; more
        /// than one match throws, and no match returns null.
        /// </summary>
        protected ExchangeObject GetObjectFromDescription(ExchangeObjectField field)
        {
            var uid = field.Value.ConvertTo<Guid>();
            var objects = Helper.GetObjects(ObjectFilter.ByUid(uid));

            if (objects.Count > 1)
                throw new Exception($"В файле-описании найдено несколько объектов с идентификатором {uid}, на которые должен ссылаться данный объект.");

            return objects.SingleOrDefault();
        }

        protected IEntity Entity => Repository.GetEntity(CurrentObject.EntityName);

        /// <summary>
        /// Names are matched ignoring case; two fields that match a name this way make
        /// SingleOrDefault throw.
        /// </summary>
        protected ExchangeObjectField GetAttribute(string name) =>
            CurrentObject.Fields.SingleOrDefault(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        protected ExchangeObjectField GetRefAttribute(string name) =>
CurrentObject.References.SingleOrDefault(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Throws ArgumentException when the entity has no reference with the field's name, so
        /// callers always get a non-null result.
        /// </summary>
        protected IReferenceAttribute GetReferenceAttribute(ExchangeObjectField field)
        {
            var result = Entity.AllReferencies.SingleOrDefault(r => r.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
            if (result == null)
                throw new ArgumentException($"Для текущего объекта [{Entity.Name}] не существует ссылочного поля [{field.Name}]");
            return result;
        }
    }
}
