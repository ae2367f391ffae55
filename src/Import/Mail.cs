/*
 * Imports a mail exchange object and its mail-version links, then carries report state up to the
 * parent instruction and sends signing operations. RegisterObject updates an existing record only
 * when the incoming LastEditDateTime is newer. If the record is missing, it creates it and links
 * LDMAILVERSION rows through a local reference to that create. Register calls RegisterObjectOnly
 * first and then sends three batches in order: system fields through UpdateSystemFields, the
 * parent INSTRUCTION update, and the operations built by SignBatchBuilder. The constructor reads
 * the optional ATTACHEDDOCUMENT and ERCID refs into Guid properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Exchange.Script.Common.Filters;
using LanDocs.Common.Exchange.Script.Executor.Interfaces;
using LanDocs.Common.Interfaces;
using LanDocs.Common.Interfaces.CommonTypes;
using LanDocs.Common.Interfaces.CommonTypes.Batches;
using LanDocs.Common.Interfaces.CommonTypes.Utils;
using LanDocs.CommonTypes;
using LanDocs.CommonTypes.ServerTypes;
using LanDocs.Common;

namespace VALRETRA.Common.Helpers.Import
{
    public class Mail : AbstractMapableImportObject, IOperationsOwner
    {
        public Mail(ExchangeObject currentObject, ImportHelper importHelper)
            : base(currentObject, importHelper)
        {
            // SingleOrDefault throws if a ref name occurs more than once, and the name match is
            // case-sensitive. A missing ref leaves the property null; otherwise its value is
            // converted to Guid.
            var attachment = CurrentObject.References.SingleOrDefault(r => r.Name.Equals("ATTACHEDDOCUMENT"))?.Value;
            AttachmentUid = attachment == null ? (Guid?)null : CommonTools.ConvertTo<Guid>(attachment);
            var baseErc = CurrentObject.References.SingleOrDefault(r => r.Name.Equals("ERCID"))?.Value;
            BaseErcUid = baseErc == null ? (Guid?)null : CommonTools.ConvertTo<Guid>(baseErc);
        }

        private IReadOnlyCollection<BatchOperation> GetOperations(ref int batchId)
        {
            var ops = new List<BatchOperation>();

            long objId;
            // Existence is checked by NewObjectUid in the target store, not by the source object's
            // own id.
            if (TryGetObjectIdFromLd(CurrentObject.EntityName, NewObjectUid, out objId))
            {
                // An update happens only when the stored LastEditDateTime is strictly earlier than
                // the incoming one. An equal or later stored value yields no operation, so the
                // batch stays empty.
                if (Environment.ObjectManager.GetBusinessObject((CompoundKey) objId, CurrentObject.EntityName)
                        .Attr<System.DateTime>("LastEditDateTime", true) <
                    CurrentObject.Attr<System.DateTime>("LastEditDateTime", Log))
                {
                    Log.Info($"Сообщение {CurrentObject} уже есть в LanDocs. Обновляем");
                    // GetUpdateOperation returns null when the incoming INSTRUCTIONSTATE is lower
                    // than the stored one, and that result is handed to TryAdd rather than Add.
                    ops.TryAdd(GetUpdateOperation(++batchId, objId));
                }
            }
            else
            {
                Log.Info($"Сообщение {CurrentObject} отсутствует в LanDocs. Создаем");
                // The create takes the next LocalID (1 on a fresh batch), and the version links
                // follow as 2, 3 and so on.
                var createOp = GetCreateBatch(++batchId);
                // AddEx returns the added operation so MakeLocalRef can reference it. The version
                // creates then point MailID at a record that only comes into being within the same
                // batch.
                var mailOperLocalRef = BatchOperation.MakeLocalRef(ops.AddEx(createOp));
                ops.AddRange(GetMailVersionCreateOperations(ref batchId, mailOperLocalRef));
            }

            return ops;
        }

        private IReadOnlyCollection<BatchOperation> GetMailVersionCreateOperations(ref int batchId, string mailOperId)
        {
            var filter = new ObjectFilter[]
            {
                new ObjectEntityNameFilter("LDMAILVERSION")
            };

            // Loads every LDMAILVERSION object from the helper and keeps those whose MailID ref
            // equals this mail's Uid, compared as strings with case ignored.
            var mailVersions = Helper.GetObjects(filter)
                .Where(mv => mv.References.Any(r => r.Name.EqualsOrdIgnore("MailID") && r.Value.ToString().EqualsOrdIgnore(Uid.ToString()))).ToList();

            var batch = new List<BatchOperation>();
            foreach (var mailVersion in mailVersions)
            {
                // Mapping rewrites the version's refs in place, so VersionID holds a target id. A
                // zero after mapping means the version did not resolve, and it is skipped.
                UpdateAllReferencesWithMappingFlat(mailVersion);
                if (mailVersion.Ref<long>("VersionID") != 0)
                {
                    // MailID here is the local-ref string to the mail create in the same batch,
                    // not a stored id.
                    var members = new Dictionary<string, object>
                    {
                        {"MailID", mailOperId},
                        {"VersionID", mailVersion.Ref<long>("VersionID")}
                    };
                    CreateOperation createOperation = new CreateOperation
                    {
                        EntityName = "LDMAILVERSION",
                        LocalID = ++batchId,
                        Members = members
                    };
                    batch.Add(createOperation);
                }
            }

            return batch;
        }

        private BatchOperation GetCreateBatch(int batchId)
        {
            // These plain fields are not copied on create. The reference exclusion list is empty,
            // so every reference is copied.
            var excludePlainFields = new List<string> { "Category", "AcceptReport", "HasNotes", "NextChainID", "RedirectFlag", "ReportText" };
            var excludeRefFields = new List<string> { };

            var members = new Dictionary<string, object>();
            members.AddAll(CurrentObject.Fields.Where(f => !excludePlainFields.Contains(f.Name)).Select(f => new KeyValuePair<string, object>(f.Name, f.Value)));
            members.AddAll(CurrentObject.References.Where(r => !excludeRefFields.Contains(r.Name)).Select(f => new KeyValuePair<string, object>(f.Name, f.Value)));
            // The new record gets NewObjectUid, the same uid that TryGetObjectIdFromLd uses on a
            // later run to find it.
            var systemMembers = new Dictionary<string, object>
            {
                {"UID", NewObjectUid}
            };

            var createOperation = new CreateOperation
            {
                EntityName = CurrentObject.EntityName,
                LocalID = batchId,
                Members = members,
                SystemMembers = systemMembers
            };

            Log.Info(createOperation);
            return createOperation;
        }

        /// <summary>
        /// Builds an update that sets UIDEdit to NewObjectUid on the record whose ID member is
        /// mailOperId.
        /// </summary>
        private UpdateOperation CreateUpdateUidOperation(int batchId, string mailOperId)
        {
            var members = new Dictionary<string, object>
            {
                {"ID", mailOperId}
            };

            var systemMembers = new Dictionary<string, object>
            {
                {"UIDEdit", NewObjectUid}
            };

            var updateOperation = new UpdateOperation
            {
                EntityName = CurrentObject.EntityName,
                LocalID = batchId,

                Members = members,
                SystemMembers = systemMembers
            };

            Log.Info(updateOperation);
            return updateOperation;
        }

        public override void Register()
        {
            // UpdateSystemFields reads ID, so the record has to be registered before any of the
            // batches below.
            RegisterObjectOnly();

            UpdateSystemFields();

            int batchId = 0;

            #region Update Parent

            batchId = 0;
            // Unlike RegisterObject, this batch is sent even when GetUpdateParentOperations
            // returns an empty list.
            using (var batch = new BatchRequest())
            {
                batch.Operations.AddAll(GetUpdateParentOperations(ref batchId));

                batch.EmptyStream = true;

                var result = InteropService.ExecuteBatch(batch);

                foreach (var operation in result.Results)
                {
                    Log.DebugFormat("Выполнена операция [{0}] с результатом [{1}]. Tag = [{2}]", operation.LocalID, operation.Result, operation.Tag);
                }
            }

            #endregion

            batchId = 0;
            using (var batch = new BatchRequest())
            {
                // The builder receives this mail and the source object, and numbers its operations
                // from batchId 0 again.
                var signBatchBuilder = new SignBatchBuilder(this, CurrentObject, ImportHelper);

                batch.Operations.AddAll(signBatchBuilder.BuildBatch(ref batchId));

                batch.EmptyStream = true;

                var result = InteropService.ExecuteBatch(batch);

                foreach (var operation in result.Results)
                {
                    Log.DebugFormat("Выполнена операция [{0}] с результатом [{1}]. Tag = [{2}]", operation.LocalID, operation.Result, operation.Tag);
                }
            }
        }

        protected override void RegisterObject()
        {
            UpdateAllReferencesWithMappingFlat();

            int batchId = 0;

            using (var batch = new BatchRequest())
            {
                batch.Operations.AddAll(GetOperations(ref batchId));

                // An empty list means either the mail is up to date or the state check dropped the
                // update, so nothing is sent.
                if (!batch.Operations.Any()) return;

                batch.EmptyStream = true;

                var result = InteropService.ExecuteBatch(batch);

                foreach (var operation in result.Results)
                    Log.DebugFormat("Выполнена операция [{0}] с результатом [{1}]. Tag = [{2}]", operation.LocalID, operation.ResultEx, operation.Tag);
            }
        }

        private IReadOnlyCollection<BatchOperation> GetUpdateParentOperations(ref int batchId)
        {
            var ops = new List<BatchOperation>();

            // Null means no business object resolved for this mail, so there is no parent to
            // update.
            var bo = GetBusinessObject();
            if (bo == null)
                return ops;

            // The short attribute group is loaded before the type, parent and state attributes are
            // read below.
            bo.LoadGeneric(GroupAttributes.Short);

            //тип сообщения - отчёт
            var isReport = (bo.Attr<long>("INSTRUCTIONTYPE", true) == 132);

            // Only instruction type 132 goes on; any other type leaves the parent untouched.
            if (!isReport)
            {
                Log.Info($"Сообщение {CurrentObject} Не является отчётом. Основное сообщение не обновляется");
                return ops;
            }

            // A ParentID of 0 means the report has no parent record to carry its state to.
            var parentId = bo.Attr<long>("ParentID", true);
            if (parentId == 0)
            {
                Log.Info($"У сообщения {CurrentObject} не найден ParentID. Основное сообщение не обновляется");
                return ops;
            }

            // INSTRUCTIONSTATE is always copied. Result and worker are added only when nonzero, so
            // zero values are left out of the update.
            var attrs = new Dictionary<string, object>
            {
                { "ID", parentId },
                { "INSTRUCTIONSTATE", bo.Attr<long>("INSTRUCTIONSTATE", true) }
            };

            var resultState = bo.Attr<long>("INSTRUCTIONRESULT", true);
            if (resultState != 0)
                attrs.Add("INSTRUCTIONRESULT", resultState);

            var worker = bo.Attr<long>("WORKER", true);
            if (worker != 0)
                attrs.Add("WORKER", worker);

            // For example, a report with ParentID 500, state 4 and worker 0 yields an INSTRUCTION
            // update with ID 500 and INSTRUCTIONSTATE 4 only.
            var updateOp = new UpdateOperation
            {
                EntityName = "INSTRUCTION",
                LocalID = ++batchId,
                Members = attrs
            };

            ops.Add(updateOp);

            return ops;
        }

        public Guid? AttachmentUid { get; }
        public Guid? BaseErcUid { get; }

        private void UpdateSystemFields()
        {
            // LocalID is fixed at 1 because this batch holds a single operation.
            var operation = GetUpdateOperation(1, ID);

            if (operation == null)
                return;

            using (var batch = new BatchRequest())
            {
                batch.Operations.Add(operation);
                batch.EmptyStream = true;

                var result = InteropService.ExecuteBatch(batch);

                foreach (var batchOperationResult in result.Results)
                {
                    Log.DebugFormat("Выполнена операция [{0}] с результатом [{1}]. Tag = [{2}]", batchOperationResult.LocalID, batchOperationResult.Result, batchOperationResult.Tag);
                }
            }
        }

        private UpdateOperation GetUpdateOperation(int operId, long objId)
        {
            // The stored state is read from BusinessObject. For example, stored 3 and incoming 2
            // gives null; incoming 3 or 4 gives an update, so this path never lowers the state
            // number.
            var currentState = BusinessObject.Attr<long>("INSTRUCTIONSTATE", true);
            if (CurrentObject.Attr<long>("INSTRUCTIONSTATE") < currentState)
                return null;

            var updateOperation = new UpdateOperation
            {
                LocalID = operId,
                EntityName = Entity.Name,
                Version = VersionOption.NoAnalyze
            };

            updateOperation.Members.Add("ID", objId);
            // The record keeps NewObjectUid as its UID system member.
            updateOperation.SystemMembers.Add("UID", NewObjectUid);

            // Each of the three refs is added only when GetRefAttribute finds it, under its own
            // name, as a system member.
            var reference = GetRefAttribute("INSTRUCTIONSTATE");
            if (reference != null)
                updateOperation.SystemMembers.Add(reference.Name, reference.Value);

            reference = GetRefAttribute("INITIATOR");
            if (reference != null)
                updateOperation.SystemMembers.Add(reference.Name, reference.Value);

            reference = GetRefAttribute("CreatorRef");
            if (reference != null)
                updateOperation.SystemMembers.Add(reference.Name, reference.Value);

            return updateOperation;
        }

        /// <summary>
        /// Looks up an OPERATION record by uid. A return of 0 means not found, so callers must
        /// treat 0 as absent.
        /// </summary>
        public long GetOperId(Guid operationUid)
        {
            long resultId;

            if (TryGetObjectIdFromLd("OPERATION", operationUid, out resultId))
                return resultId;

            return 0;
        }

        private bool IsVersionOfCurrentMail(ExchangeObject mv)
        {
            return mv.References.Any(r => r.Name.EqualsOrdIgnore("MailID") && r.Value.ToString().EqualsOrdIgnore(Uid.ToString()));
        }
    }
}
