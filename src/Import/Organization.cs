/*
 * Imports an organization exchange object in two phases. RegisterPrimitive creates the bare record
 * with a one-operation batch, and RegisterReferences later writes its reference attributes with an
 * update batch. The business object cached by the constructor decides the first phase: if one
 * exists, its ID is returned and nothing is created. HasJustCreated lets the reference phase run
 * even when updates are skipped. ImportHelper.ProceedObjects records the Uid once references are
 * written, so a repeat call does nothing.
 */
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.Common.Interfaces.CommonTypes.Batches;
using LanDocs.Common.Interfaces.CommonTypes.Utils;
using LanDocs.CommonTypes.ServerTypes;
using LanDocs.Common.Exchange.Script.Common;
using System.Collections.Generic;
using System.Linq;

namespace VALRETRA.Common.Helpers.Import
{
    public class Organization : AbstractImportObject
    {
        public Organization(ExchangeObject currentObject, ImportHelper importHelper)
            : base(currentObject, importHelper)
        {
            // A null _bo means no matching organization was found, so no attributes are loaded and
            // RegisterPrimitive will create one.
            _bo = BusinessObject;
            if (_bo == null)
            {
                return;
            }
            _bo.LoadGeneric(GroupAttributes.Member, new [] { "DomainID" });
        }

        /// <summary>
        /// These attributes are passed to GetCreatePrimitiveBatch to keep ParentID and Access out
        /// of the creation operation.
        /// </summary>
        private static readonly List<string> _stopAttributes = new()
            { "ParentID", "Access" };

        private IBusinessObject _bo;

        public override long RegisterPrimitive(List<string> excludedAttrs = null)
        {
            if (_bo != null)
            {
                return _bo.ID();
            }

            var batchId = 0;
            var batches = new List<BatchOperation>();
            batches.AddAll(GetCreatePrimitiveBatch(batchId, Uid, _stopAttributes));

            using var batchRequest = new BatchRequest();
            batchRequest.Operations
                .AddAll(batches);

            if (!batchRequest.Operations.Any())
            {
                return 0;
            }

            batchRequest.EmptyStream = true;

            // Single() expects exactly one result, matching the single create operation, and its
            // Result is returned as the new object's ID.
            var id = InteropService.ExecuteBatch(batchRequest)
                .Results
                .Single().Result;

            if (_bo == null)
            {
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

            // An object that already existed is left untouched when updates are skipped, but one
            // created in this run still gets its references written.
            if (IsSkipUpdate
                && !HasJustCreated)
            {
                return;
            }

            var batchId = 0;
            var batches = new List<BatchOperation>();
            BatchOperation updateBatch = GetUpdateReferencesBatch(batchId, id, excludedAttrs);
            if (updateBatch == null)
            {
                return;
            }

            batches.AddAll(updateBatch);

            using var batchRequest = new BatchRequest();
            batchRequest.Operations
                .AddAll(batches);

            if (!batchRequest.Operations.Any())
            {
                return;
            }

            batchRequest.EmptyStream = true;
            InteropService.ExecuteBatch(batchRequest);

            // The Uid is recorded only after the batch has executed, so an early return leaves it
            // unrecorded.
            ImportHelper.ProceedObjects.TryAdd(Uid, id);
        }
    }
}
