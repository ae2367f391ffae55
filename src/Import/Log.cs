/*
 * Imports one exchange object as a log record of the OPERATION entity, sent to the server in a
 * single batch. RegisterObject returns early when ID is already nonzero. Otherwise it maps
 * references and takes one create operation from GetOperationBatch. GetOperationBatch first asks
 * the server for a virtual session built from the object's MEMBER and PhysicalUserID refs, then
 * hands that session id to CreateLog. CreateLog fills the operation through FillLogFields and
 * attaches the session.
 */
using LanDocs.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Exchange.Script.Executor.Interfaces;
using LanDocs.Common.Exchange.Script.Common.Filters;
using LanDocs.Common.Interfaces.CommonTypes;
using LanDocs.Common.Interfaces.CommonTypes.Batches;
using LanDocs.Common.Interfaces.CommonTypes.Utils;
using LanDocs.BusinessObjects.Interfaces;

namespace VALRETRA.Common.Helpers.Import
{
    public class Log : AbstractMapableImportObject
    {
        public Log(ExchangeObject currentObject, ImportHelper importHelper)
            : base(currentObject, importHelper)
        {

        }

        protected override void RegisterObject()
        {
            // A nonzero ID means the object already resolved to an existing record, so nothing is
            // created a second time.
            if (ID != 0)
                return;

            
            Log.Info($"Добавим объект {CurrentObject}");

            UpdateAllReferencesWithMappingFlat();

            // batchId is passed by ref, but GetOperationBatch never changes it, so the single
            // create operation goes out with LocalID 0.
            int batchId = 0;

            using (var batch = new BatchRequest())
            {
                batch.Operations.AddAll(GetOperationBatch(ref batchId));

                // An empty batch is never sent to the service.
                if (!batch.Operations.Any())
                    return;

                batch.EmptyStream = true;

                var result = InteropService.ExecuteBatch(batch);

                foreach (var operation in result.Results)
                    Log.DebugFormat("Выполнена операция [{0}] с результатом [{1}]. Tag = [{2}]", operation.LocalID, operation.ResultEx, operation.Tag);
            }
        }



        public LanDocs.Common.Interfaces.CommonTypes.Batches.BatchOperation GetOperationBatch(ref int batchId)
        {
            // Mapping runs here as well, because GetOperationBatch is public and can be reached
            // without going through RegisterObject.
            UpdateAllReferencesWithMappingFlat();

            // These two ids become the UserID and PhysicalUserID of the virtual session, which
            // ties the log record to the users recorded in the source object.
            int userId = CurrentObject.Ref<int>("MEMBER", Log);
            int physical = CurrentObject.Ref<int>("PhysicalUserID", Log);

            //Создаём виртуальную сессию
            int virtualSessionId = CommonTools.ConvertTo<int>(InteropService.CallMethod("SESSION", "CreateVirtualSession",
                new Dictionary<string, object>() { { "UserID", userId }, { "PhysicalUserID", physical } }).ReturnValue);

            // The session id returned by the server call is converted to int and stored by
            // CreateLog as the SessionID system member.
            return CreateLog(batchId, virtualSessionId, CurrentObject);
        }

        private CreateOperation CreateLog(int batchId, int virtualSessionId, ExchangeObject signOper)
        {
            // The target entity is always OPERATION, whatever entity name the source object
            // carries.
            var operation = new CreateOperation { EntityName = "OPERATION", LocalID = batchId };

            FillLogFields(operation, signOper);

            // SessionID is added after the fields are copied. FillLogFields drops any source field
            // of that name, so the key cannot arrive twice.
            operation.SystemMembers.Add("SessionID", virtualSessionId);

            Log.Info(operation);
            return operation;
        }
        private void FillLogFields(CreateOperation oper, ExchangeObject signOperObject)
        {
            // The skip test ignores case, so a source field named "id" or "Esign" is dropped as
            // well.
            var skippedFields = new[] { "ID", "ESIGN", "SessionID" };
            // The membership test against this list is case-sensitive, unlike the skip test, so a
            // field named "uid" or "member" lands in Members instead of SystemMembers.
            var specialLogFields = new[] { "ExecDateTime", "StartDateTime", "UID", "MEMBER", "USER" };

            // Fields and References are merged with Union, so identical entries appear once. Every
            // field that is not skipped goes either to SystemMembers or to Members.
            foreach (var field in signOperObject.Fields.Union(signOperObject.References))
                if (skippedFields.All(s => !s.Equals(field.Name, StringComparison.OrdinalIgnoreCase)))
                    if(specialLogFields.Contains(field.Name))
                        if (field.Name.Equals("UID"))
                        {
                            // The source UID value is not copied. UIDEdit and UID both get
                            // NewObjectUid, so the log record is written under the importer's new
                            // uid.
                            oper.SystemMembers.Add("UIDEdit", NewObjectUid);
                            oper.SystemMembers.Add("UID", NewObjectUid);
                        }
                        else
                            oper.SystemMembers.Add(field.Name, field.Value);
                    else
                        oper.Members.Add(field.Name, field.Value);
        }
    }
}
