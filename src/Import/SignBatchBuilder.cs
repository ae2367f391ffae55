/*
 * Builds batch create operations that attach the current exchange object's electronic signatures
 * during import. BuildBatch hands each sign to ProcessSign, which maps references and registers
 * the sign's operation to get a server ID. It then adds an OBJECTESIGN operation, plus an
 * OPERATIONESIGN operation when exactly one matching exchange object exists. A shared batchId
 * counter is incremented before each operation is built. Both builders query the server first and
 * return null when a matching record is already stored.
 */
using LanDocs.Common.Exchange.Enums;
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Exchange.Script.Common.Filters;
using LanDocs.Common.Exchange.Script.Executor.Base;
using LanDocs.Common.Interfaces.CommonTypes.Batches;
using LanDocs.CommonTypes.ServerTypes;
using LanDocs.Repository;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALRETRA.Common.Helpers.Import
{
    public class SignBatchBuilder : AbstractImportObject
    {
        private readonly IOperationsOwner _owner;

        public SignBatchBuilder(IOperationsOwner owner, ExchangeObject currentObject, ImportHelper importHelper)
            : base(currentObject, importHelper)
        {
            _owner = owner;
        }

        public SignBatchBuilder(ExchangeObject currentObject, ImportHelper importHelper)
            : base(currentObject, importHelper)
        {
        }

        /// <summary>
        /// batchId is passed by reference so the caller's counter continues past the IDs used here.
        /// For example, starting at 0 with two signs that each get both operations, IDs 1 to 4 are
        /// used and batchId ends at 4.
        /// </summary>
        public IReadOnlyCollection<BatchOperation> BuildBatch(ref int batchId)
        {
            Log.Info($"Добавим подписи объекта {CurrentObject}");
            var batches = new List<BatchOperation>();
            foreach (var sign in Helper.GetObjectSigns(CurrentObject))
            {
                ProcessSign(sign, ref batchId, batches);
            }
            return batches;
        }

        public void ProcessSign(ExchangeObject sign, ref int batchId, List<BatchOperation> result)
        {
            // The operation's and the sign's references are rewritten through the mapping before
            // their IDs are read.
            var signOper = Helper.GetSignOperation(sign);
            UpdateAllReferencesWithMappingFlat(signOper);
            UpdateAllReferencesWithMappingFlat(sign);
            Log.Info($"Обрабатываем подпись {sign}");
            Log.Info($"Обрабатываем операцию {signOper}");

            // The operation is registered first because its server ID becomes the Operation member
            // of both created records. An ID of 0 aborts processing with an exception.
            var so = new Log(signOper, ImportHelper);
            so.Register();
            if (so.ID == 0)
            {
                throw new ArgumentException();
            }

            var objectId = sign.Ref<string>("Object");

            // The ++batchId is consumed even when GetSignBatch returns null for an already stored
            // signature.
            result.TryAdd(GetSignBatch(++batchId, so.ID, objectId, sign, signOper));

            // The operation's own signature is found among all OPERATIONESIGN exchange objects by
            // matching their Operation field to the operation's UID.
            var operSign = Helper.GetObjects(
                    ObjectFilter.ByEntityName("OPERATIONESIGN"))
                .Where(s => s.Attr<Guid>("Operation", Log) == signOper.Attr<Guid>("UID", Log))
                .ToList();

            // Zero or several matches are only logged, so just the object signature is kept.
            if (operSign.Count != 1)
            {
                Log.WarnFormat("Подпись операции не найдена или их несколько [{0}]", signOper.Uid);
                return;
            }

            result.TryAdd(GetOperationSignBatch(++batchId, so.ID, operSign.Single()));
        }

        private BatchOperation GetSignBatch(int batchId, long operID, string objectOrOperId, ExchangeObject sign, ExchangeObject signOper)
        {
            var objId = sign.Ref<string>("Object", Log);
            var phUserID = sign.Ref<string>("PhysicalUserID", Log);
            // For a positive operation ID, an existing row with the same physical user, object and
            // operation means the signature is already stored, and null is returned instead of a
            // create operation.
            if (operID > 0)
            {
                var check = InteropService.LoadObjectsList("OBJECTESIGN", -1, -1,
                    GroupAttributes.Service,
                    new[]
                    {
                        "PhysicalUserID",
                        "Object",
                        "Operation"
                    },
                    GroupConstraint.Combine(ConstraintGroups.All,
                        AttributeConstraint.Equal("PhysicalUserID", phUserID),
                        AttributeConstraint.Equal("Object", objId),
                        AttributeConstraint.Equal("Operation", operID)));

                // A missing table in the response is treated as a load failure rather than as zero
                // rows.
                if (check.Tables["OBJECTESIGN"] == null)
                {
                    throw new ApplicationException("Не удалось получить данные сущности OBJECTESIGN");
                }
                if (check.Tables["OBJECTESIGN"].Rows.Count > 0)
                {
                    return null;
                }
            }

            // SignDate is taken as the raw field value and is null when the sign has no such
            // field.
            var signDate = sign.Fields.FirstOrDefault(f => f.Name.Equals("SignDate"))?.Value;

            var createOperation = new CreateOperation
            {
                LocalID = batchId,
                EntityName = "OBJECTESIGN",
                Members = new Dictionary<string, object>
                {
                    { "Operation", operID },
                    { "Object", objectOrOperId },
                    { "Sign", Helper.GetSignContent(sign) }
                },
                SystemMembers = new Dictionary<string, object>
                {
                    { "PhysicalUserID", phUserID },
                    { "SignDate", signDate }
                }
            };

            Log.Info(createOperation);

            return createOperation;
        }
        
        private BatchOperation GetOperationSignBatch(int batchId, long signOperId, ExchangeObject oper)
        {
            // Existence is checked by operation ID alone, so any stored OPERATIONESIGN for this
            // operation suppresses a new one.
            if (signOperId > 0)
            {
                var check = InteropService.LoadObjectsList("OPERATIONESIGN", -1, -1,
                    GroupAttributes.Service,
                    null,
                    AttributeConstraint.Equal("Operation", signOperId)
                );

                if (check.Tables["OPERATIONESIGN"] == null)
                {
                    throw new ApplicationException("Не удалось получить данные сущности OPERATIONESIGN");
                }
                if (check.Tables["OPERATIONESIGN"].Rows.Count > 0)
                {
                    return null;
                }
            }

            // The signature content comes from the matched OPERATIONESIGN exchange object, not
            // from the object signature.
            var createOperation = new CreateOperation
            {
                LocalID = batchId,
                EntityName = "OPERATIONESIGN",
                Members = new Dictionary<string, object>
                {
                    { "Operation", signOperId },
                    { "Sign", Helper.GetSignContent(oper) }
                }
            };

            Log.Info(createOperation);

            return createOperation;
        }
    }
}
