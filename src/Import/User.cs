
/*
 * Imports a user exchange object in two passes: RegisterPrimitive creates or updates the plain
 * attributes and returns the record id, then RegisterReferences writes the references for that id.
 * SidHistoryPrecessing then adds any USERSIDHISTORY rows for the user that are not already stored.
 * An existing user whose DomainID is not -1, or with IsSkipUpdate set, is left unchanged, but a
 * user this instance just created still gets its references written. ImportHelper.ProceedObjects
 * records users whose references were written, so later calls for the same Uid return early.
 * Login, LicTypeID, DomainID and CREATOR are passed as exclusions to every batch builder.
 */
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Exchange.Script.Executor.Interfaces;
using LanDocs.Common.Exchange.Script.Common.Filters;
using LanDocs.Common.Interfaces.CommonTypes.Batches;

using System;
using System.Collections.Generic;
using System.Linq;

using LanDocs.CommonTypes.ServerTypes;
using LanDocs.Repository;

using LanDocs.Common.Interfaces.CommonTypes.Utils;

using System.Collections.Immutable;

namespace VALRETRA.Common.Helpers.Import
{
    public class User : AbstractImportObject
    {
        private static readonly List<string> _stopAttributes = new List<string>
        {
            "Login", "LicTypeID", "DomainID", "CREATOR",
        };

        /// <summary>
        /// Holds the existing record; null when the user does not exist yet, and re-read from
        /// BusinessObject after a create.
        /// </summary>
        private IBusinessObject _bo;

        public User(ExchangeObject currentObject, ImportHelper importHelper) : base(currentObject, importHelper)
        {
            _bo = BusinessObject;
            if (_bo != null)
            {
                _bo.LoadGeneric(GroupAttributes.Last, "DomainID");

                // IsLocal is set only here, so it stays false when no record exists at
                // construction.
                IsLocal = _bo.Attr<long>("DomainID") != -1;
            }
        }

        private bool IsLocal { get; }

        public override long RegisterPrimitive(List<string> excludedAttrs = null)
        {
            // operationId stays 0; each batch in this method holds a single operation.
            var operationId = 0;
            var operations = new List<BatchOperation>();

            // && binds tighter than ||, so this returns early when an existing user is local or
            // skipped, or when the Uid is already in ProceedObjects.
            if (_bo != null && (IsLocal || IsSkipUpdate) || ImportHelper.ProceedObjects.ContainsKey(Uid))
            {
                return _bo.ID();
            }

            if (_bo == null)
            {
                operations.AddAll(new[]
                {
                    GetCreatePrimitiveBatch(operationId, Uid, _stopAttributes),
                });
            }
            else
            {
                var operation = GetUpdatePrimitiveBatch(operationId, _bo.ID(), _stopAttributes);
                // When the builder returns null, no request is sent and the existing id is
                // returned.
                if (operation == null)
                {
                    return _bo.ID();
                }

                operations.AddAll(new[]
                {
                    operation,
                });
            }

            using var batch = new BatchRequest();

            batch.Operations.AddAll(operations);

            if (!batch.Operations.Any())
            {
                return 0;
            }

            batch.EmptyStream = true;
            var result = InteropService.ExecuteBatch(batch);
            // Single() throws unless exactly one result comes back; its Result is taken as the
            // record id.
            var id = result.Results.Single().Result;
            if (_bo == null)
            {
                // HasJustCreated lets RegisterReferences write references for a new user that the
                // IsLocal or IsSkipUpdate check would otherwise skip.
                HasJustCreated = true;
                _bo = BusinessObject;
            }

            return id;
        }

        public override void RegisterReferences(long id, List<string> excludedAttrs = null)
        {
            if (ImportHelper.ProceedObjects.ContainsKey(Uid))
            {
                return;
            }

            // Existing local or skipped users get no reference update, unless RegisterPrimitive on
            // this instance created them.
            if ((IsLocal || IsSkipUpdate) && !HasJustCreated)
            {
                return;
            }

            var operationId = 0;
            var operations = new List<BatchOperation>();

            // The caller's exclusions are merged with _stopAttributes; Union drops duplicates and
            // a null excludedAttrs counts as empty.
            var operation = GetUpdateReferencesBatch(operationId, id, _stopAttributes.Union(excludedAttrs ?? new List<string>()).ToList());
            if (operation == null)
            {
                return;
            }

            operations.AddAll(new[]
            {
                operation
            });

            using var batch = new BatchRequest();

            batch.Operations.AddAll(operations);

            if (!batch.Operations.Any())
            {
                return;
            }

            batch.EmptyStream = true;
            InteropService.ExecuteBatch(batch);
            // The Uid is recorded only after the batch ran, which makes both register methods
            // return early on later calls; TryAdd leaves an existing entry unchanged.
            ImportHelper.ProceedObjects.TryAdd(Uid, id);
        }

        /// <summary>
        /// id is the user's record id and becomes the USER reference of each history row created.
        /// </summary>
        public void SidHistoryPrecessing(long id)
        {
            // Selects exchange objects whose master reference is this user's Uid.
            var sidHistoryElementExchangeObjects = Helper.GetObjects(ObjectFilter.ByMasterReference(CurrentObject.Uid.Value, "USERSIDHISTORY"));
            Log.Debug($"В файле описания найдено {sidHistoryElementExchangeObjects.Count} объектов истории SID. \n{string.Join<ExchangeObject>("\n", sidHistoryElementExchangeObjects)}\n");

            var entity = Repository.GetEntity("USERSIDHISTORY");
            if (entity is null)
            {
                throw new ApplicationException("Сущность USERSIDHISTORY не найдена в репозитории");
            }

            // Attributes are resolved once before the loop and reused in every existence query.
            var refAttribute = GetRefAttribute(entity, "USER");
            var plainAttributeSID = GetPlainAttribute(entity, "SID");
            var plainAttributeChangeDateTime = GetPlainAttribute(entity, "ChangeDateTime");

            foreach (var sidHistoryElementExchangeObject in sidHistoryElementExchangeObjects)
            {
                Log.Debug($"Обрабатываем элемент истории SID [{sidHistoryElementExchangeObject}]");

                var sid = sidHistoryElementExchangeObject.Attr<string>("SID", Log);
                var userId = id;
                var changeDateTime = sidHistoryElementExchangeObject.Attr<DateTime>("ChangeDateTime", Log);

                Log.Info($"Проверим существование SID [{sid}]/[{changeDateTime}]/[{userId}] в LanDocs");

                // A row counts as existing when SID, ChangeDateTime and USER all match; a match
                // skips the create, so running again adds no duplicates.
                var ds = InteropService.LoadObjectsList("USERSIDHISTORY", -1, -1, GroupAttributes.Light, null,
                    GroupConstraint.Combine(ConstraintGroups.And, new[]
                    {
                        AttributeConstraint.Equal(plainAttributeSID, sid),
                        AttributeConstraint.Equal(plainAttributeChangeDateTime, changeDateTime),
                        AttributeConstraint.Equal(refAttribute, userId),
                    }));
                if (ds.Tables["USERSIDHISTORY"] is null)
                {
                    throw new ApplicationException("Не удалось получить данные сущности USERSIDHISTORY");
                }

                if (ds.Tables["USERSIDHISTORY"].Rows.Count == 0)
                {
                    Log.Debug($"SID [{sid}]/[{changeDateTime}]/[{userId}] не существует в LanDocs");

                    // Each missing row is created in its own one-operation batch.
                    using var batch = new BatchRequest();
                    var createOperation = new CreateOperation
                    {
                        EntityName = "USERSIDHISTORY",
                        Members = new Dictionary<string, object>
                        {
                            { "USER", userId },
                            { "SID", sid },
                            { "ChangeDateTime", changeDateTime },
                        },
                    };

                    batch.Operations.Add(createOperation);
                    batch.EmptyStream = true;

                    Log.Debug($"Выполняем операцию {createOperation}");
                    InteropService.ExecuteBatch(batch);
                    Log.Debug($"SID [{sid}]/[{changeDateTime}]/[{userId}] был добавлен в LanDocs");

                    continue;
                }

                Log.Debug($"SID [{sid}]/[{changeDateTime}]/[{userId}] был добавлен в LanDocs ранее");
            }
        }

        private IAttribute GetRefAttribute(IEntity entity, string name)
        {
            if (entity is null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            // The name match is exact and case-sensitive; Single throws InvalidOperationException
            // when zero or several references share the name.
            var attribute = entity.AllReferencies.Single(r => r.Name.Equals(name));
            if (attribute is null)
            {
                throw new ApplicationException($"Атрибут {name} не найден в репозитории для сущности {entity.Name}");
            }

            return attribute;
        }

        private IAttribute GetPlainAttribute(IEntity entity, string name)
        {
            if (entity is null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            // Same lookup as GetRefAttribute, but over the entity's plain attributes in
            // AllAttributes.
            var attribute = entity.AllAttributes.Single(r => r.Name.Equals(name));
            if (attribute is null)
            {
                throw new ApplicationException($"Атрибут {name} не найден в репозитории для сущности {entity.Name}");
            }

            return attribute;
        }
    }
}
