/*
 * Extension helpers for an export exchange: they read typed values from an ExchangeObject's
 * fields, references and children by case-insensitive name, gather batch operations, and parse
 * dates in several fixed formats. The export steps work on the description helper's object set.
 * MapAllObjects stores one object-map row per exported UID. AddMappingsForAllObjects reads those
 * rows back into an "OriginalObjUid" field. AddAllReferences pulls referenced vocabulary objects
 * into the set through the recursive AddAllVocs. IsExchangeable, which AddAllVocs relies on, reads
 * helper.Options.VocOptions, the kind of list LoadVocOptions builds from stored vocabulary types.
 */
using VALRETRA.Common.Helpers.Export;
using VALRETRA.Common.Helpers.DORRENOR;
using VALRETRA.Common.Helpers.Import.VocabularyStrategy.Interfaces;
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.Common.Client.ApiInterfaces;
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Exchange.Script.Common.Filters;
using LanDocs.Common.Exchange.Script.Executor.Export;
using LanDocs.Common.Exchange.Script.Executor.Interfaces;
using LanDocs.Common.Interfaces.CommonTypes.Batches;
using LanDocs.Common.Interfaces.CommonTypes.Utils;
using LanDocs.CommonTypes.ServerTypes;
using LanDocs.Repository;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace VALRETRA.Common.Helpers
{
    public static class Extenders
    {
        public static long ID(this IBusinessObject bo)
        {
            return bo.Attr<long>("ID", true);
        }

        /// <summary>
        /// Adds the operation and hands back its LocalID so the caller can point later operations
        /// in the same batch at it; unlike TryAdd, a null operation is not filtered out.
        /// </summary>
        public static long AddEx(
            this List<BatchOperation> lst,
            BatchOperation oper)
        {
            lst.Add(oper);
            return oper.LocalID;
        }

        /// <summary>
        /// Null operations are skipped and reported by returning false, so callers can add optional
        /// operations without checking them first.
        /// </summary>
        public static bool TryAdd(
            this List<BatchOperation> lst,
            BatchOperation oper)
        {
            if (oper == null)
                return false;
            lst.Add(oper);
            return true;
        }

        /// <summary>
        /// Logs each lookup at info level, then searches fields, references and children together;
        /// a missing attribute or a null value gives default(T), for example 0 for long, and any
        /// failure is logged with its exception and rethrown with its stack kept.
        /// </summary>
        public static T Attr<T>(
          this ExchangeObject obj,
          string name,
          ILog log)
        {
            log.InfoFormat("Пытаемся получить значение типа [{0}] атрибута [{1}] объекта [{2}]", typeof(T), name, obj.EntityName);
            try
            {
                var attributeValue = obj.GetAttributeValue(name, typeof(T));
                // The cast is a plain cast of the converted object, so it only succeeds when the
                // conversion already produced a T (or a boxed T for value types).
                return attributeValue != null ? (T)attributeValue : default(T);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Ошибка получения значения типа [{0}] атрибута [{1}] объекта [{2}]", typeof(T), name, obj.EntityName);
                log.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Same lookup as the logging overload, with no logging and no catch, so exceptions reach
        /// the caller unchanged.
        /// </summary>
        public static T Attr<T>(this ExchangeObject obj, string name)
        {
            object attributeValue = obj.GetAttributeValue(name, typeof(T));
            if (attributeValue != null)
                return (T)attributeValue;
            return default(T);
        }

        /// <summary>
        /// Searches only the References collection; a missing reference or a null value gives
        /// default(T), and failures are logged and rethrown.
        /// </summary>
        public static T Ref<T>(
          this ExchangeObject obj,
          string name,
          ILog log)
        {
            log.InfoFormat("Пытаемся получить значение типа [{0}] ссылочного атрибута [{1}] объекта [{2}]", typeof(T), name, obj.EntityName);
            try
            {
                var refAttributeValue = obj.GetRefAttributeValue(name, typeof(T));
                return refAttributeValue != null ? (T)refAttributeValue : default(T);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Ошибка получения значения типа [{0}] ссылочного атрибута [{1}] объекта [{2}]", typeof(T), name, obj.EntityName);
                log.Error(ex);
                throw;
            }
        }

        public static T Ref<T>(this ExchangeObject obj, string name)
        {
            object refAttributeValue = obj.GetRefAttributeValue(name, typeof(T));
            if (refAttributeValue != null)
                return (T)refAttributeValue;
            return default(T);
        }

        /// <summary>
        /// Searches only the Fields collection, so a reference or child with the same name is not
        /// found here.
        /// </summary>
        public static T Plain<T>(
          this ExchangeObject obj,
          string name,
          ILog log)
        {
            log.InfoFormat("Пытаемся получить значение типа [{0}] простого атрибута [{1}] объекта [{2}]", typeof(T), name, obj.EntityName);
            try
            {
                var plainAttributeValue = obj.GetPlainAttributeValue(name, typeof(T));
                return plainAttributeValue != null ? (T)plainAttributeValue : default(T);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Ошибка получения значения типа [{0}] простого атрибута [{1}] объекта [{2}]", typeof(T), name, obj.EntityName);
                log.Error(ex);
                throw;
            }
        }

        public static T Plain<T>(this ExchangeObject obj, string name)
        {
            object plainAttributeValue = obj.GetPlainAttributeValue(name, typeof(T));
            if (plainAttributeValue != null)
                return (T)plainAttributeValue;
            return default(T);
        }

        /// <summary>
        /// SingleOrDefault throws InvalidOperationException when two attributes across fields,
        /// references and children match the name ignoring case.
        /// </summary>
        private static object GetAttributeValue(
          this ExchangeObject obj,
          string name,
          Type type)
        {
            ExchangeObjectSimpleField exchangeObjectSimpleField = obj.AllAttributes().SingleOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (exchangeObjectSimpleField == null)
                return null;
            // DateTime values are parsed from the value's text by HeuristicDateTimeParse, a null
            // value gives null; every other type goes through CommonTools.ConvertTo.
            return type == typeof(DateTime) ? (exchangeObjectSimpleField.Value == null ? null : (object)HeuristicDateTimeParse(exchangeObjectSimpleField.Value.ToString())) : CommonTools.ConvertTo(exchangeObjectSimpleField.Value, type);
        }

        /// <summary>
        /// Only References are searched, so two references whose names differ only by case make
        /// SingleOrDefault throw.
        /// </summary>
        private static object GetRefAttributeValue(
          this ExchangeObject obj,
          string name,
          Type type)
        {
            ExchangeObjectReferenceField exchangeObjectReferenceField = obj.References.SingleOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (exchangeObjectReferenceField == null)
                return null;
            return CommonTools.ConvertTo(exchangeObjectReferenceField.Value, type);
        }

        private static object GetPlainAttributeValue(
          this ExchangeObject obj,
          string name,
          Type type)
        {
            ExchangeObjectField exchangeObjectField = obj.Fields.SingleOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (exchangeObjectField == null)
                return null;
            return CommonTools.ConvertTo(exchangeObjectField.Value, type);
        }

        /// <summary>
        /// Union drops elements that compare equal under the element type's default equality, so an
        /// attribute present in two lists is returned once.
        /// </summary>
        private static IEnumerable<ExchangeObjectSimpleField> AllAttributes(
          this ExchangeObject obj)
        {
            return obj.Fields.Union<ExchangeObjectSimpleField>(obj.References).Union(obj.Childs);
        }

        /// <summary>
        /// Tries eight exact formats with the invariant culture, so "05.03.2021" yields 5 March
        /// 2021 at midnight and "3/5/2021 2:07:09 PM" yields 5 March at 14:07:09.
        /// </summary>
        public static DateTime HeuristicDateTimeParse(string date)
        {
            DateTime result;
            // Formats are tried as exact patterns with the invariant culture, so "/" and "tt" keep
            // their US meaning; "dd.MM.yyyy" gives midnight of that day.
            if (DateTime.TryParseExact(date, new string[8]
            {
                "dd.MM.yyyy H:mm:ss",
                "dd.MM.yyyy HH:mm:ss",
                "dd.MM.yyyy",
                "yyyy-MM-dd",
                "yyyy-MM-ddTHH:mm:ss",
                "yyyy-MM-ddTH:mm:ss",
                "yyyy-MM-ddTHH:mm:ss.fffffffZ",
                "M/d/yyyy h:mm:ss tt"
            }, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                return result;
            // Text matching none of the exact formats falls back to culture-dependent
            // DateTime.Parse, which throws FormatException when it cannot read the text.
            return DateTime.Parse(date);
        }

        /// <summary>
        /// Loads the child log list with the base attribute group, filtered to entries whose OBJECT
        /// equals objectId, and returns a materialised list rather than the live object list.
        /// </summary>
        public static IEnumerable<IBusinessObject> GetOperations(
          this IObjectListContainer source,
          long objectId)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source), "Невозможно получить список операций по объекту");
            IObjectList objectList = source[Consts.Attributes.Child.Logs];
            objectList.Load(GroupAttributes.Base.ToString(), AttributeConstraint.Equal("OBJECT", objectId));
            return objectList.ToList();
        }

        /// <summary>
        /// For each described object whose entity has a UID attribute and whose object has a Uid,
        /// checks for an existing map row, and if there is none, creates one with NewObjectUid and
        /// OriginalObjUid both set to the object's own Uid.
        /// </summary>
        public static void MapAllObjects(
          this ExportPacketExecutor executor,
          ExportHelper exportHelper)
        {
            foreach (ExchangeObject exchangeObject in exportHelper.DescrHelper.GetObjects())
            {
                // The lookup fetches at most one row, because only existence matters; if the
                // result has no map table, the null count compares as false and no row is created.
                if (executor.Repository.GetEntity(exchangeObject.EntityName) is IEntity entity && entity.GetAttribute("UID") != null && exchangeObject.Uid.HasValue && executor.InteropService.LoadObjectsList("DORRENOR_LDEXCHANGE_OBJECTMAP", 0, 1, GroupAttributes.Full, null, new AttributeConstraint(ConstraintOperations.Eq, "NewObjectUid", exchangeObject.Uid), null, GetListOptions.None).Tables["DORRENOR_LDEXCHANGE_OBJECTMAP"]?.Rows.Count <= 0)
                {
                    CreateOperation createOperation = new CreateOperation();
                    createOperation.EntityName = "DORRENOR_LDEXCHANGE_OBJECTMAP";
                    createOperation.LocalID = 0L;
                    // DomainID comes from the export options, so every row created in one call
                    // carries the same domain.
                    createOperation.Members = new Dictionary<string, object>()
                    {
                        {
                            "NewObjectUid",
                            exchangeObject.Uid
                        },
                        {
                            "DomainID",
                            exportHelper.Options.DomainId
                        },
                        {
                            "OriginalObjUid",
                            exchangeObject.Uid
                        }
                    };
                    // Each mapping is sent in its own batch, and a failure is only logged as a
                    // warning, so one bad object does not stop mapping of the rest.
                    try
                    {
                        using (BatchRequest req = new BatchRequest())
                        {
                            req.Operations.AddAll<BatchOperation>(createOperation);
                            if (!req.Operations.Any())
                                return;
                            req.EmptyStream = true;
                            executor.InteropService.ExecuteBatch(req);
                        }
                    }
                    catch (Exception ex)
                    {
                        executor.Logger.Warn("Маппинг при экспорте: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Objects that already carry an "OriginalObjUid" field are skipped, so repeated calls do
        /// not add the field twice.
        /// </summary>
        public static void AddMappingsForAllObjects(
          this ExportPacketExecutor executor,
          IDescriptionHelper helper)
        {
            foreach (ExchangeObject exchangeObject in helper.GetObjects())
            {
                if (exchangeObject.Uid.HasValue && !exchangeObject.Fields.Any(f => StringHelper.EqualsOrdIgnore(f.Name, "OriginalObjUid")))
                {
                    // For an object with Uid A and a map row NewObjectUid = A, OriginalObjUid = B,
                    // this query returns B, and the object then gets a field OriginalObjUid = B.
                    DataTable table = executor.InteropService.LoadObjectsList("DORRENOR_LDEXCHANGE_OBJECTMAP", 0, 1, GroupAttributes.Full, new string[1]
                    {
                        "OriginalObjUid"
                    }, new AttributeConstraint(ConstraintOperations.Eq, "NewObjectUid", exchangeObject.Uid), null, GetListOptions.None).Tables["DORRENOR_LDEXCHANGE_OBJECTMAP"];
                    Guid? originalUid = null;
                    if (table.Rows.Count >= 1)
                    {
                        string str = table?.Rows[0]["OriginalObjUid"]?.ToString();
                        // Guid.Parse throws on an empty or malformed stored value, which ends the
                        // whole loop.
                        originalUid = Guid.Parse(str);
                    }
                    if (originalUid.HasValue)
                    {
                        List<ExchangeObjectField> list = new List<ExchangeObjectField>();
                        list.Add(new ExchangeObjectField()
                        {
                            Name = "OriginalObjUid",
                            Value = originalUid,
                            OwnerEntityName = exchangeObject.EntityName
                        });
                        // The field is added through the description helper, filtered to the
                        // object's Uid, rather than to the local exchangeObject instance.
                        helper.AddObjectField(list, ObjectFilter.ByUid(exchangeObject.Uid.Value));
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first walk over vocabulary references: result doubles as the visited set, so a UID
        /// already present or an entity that is not exchangeable ends that branch, which also stops
        /// cycles.
        /// </summary>
        private static void AddAllVocs(
          (Guid, string) voc,
          Dictionary<Guid, string> result,
          ExportHelper helper)
        {
            if (result.ContainsKey(voc.Item1) || !helper.IsExchangeable(voc.Item2))
                return;
            try
            {
                // Looks up the single row with this UID and adds it to the description by its
                // numeric ID.
                DataSet dataSet = helper.Executor.InteropService.LoadObjectsList(voc.Item2, 0, 1, GroupAttributes.Full, null, new AttributeConstraint(ConstraintOperations.Eq, "UID", voc.Item1), null, GetListOptions.None);
                if (dataSet?.Tables[voc.Item2]?.Rows.Count < 1)
                    return;
                helper.DescrHelper.AddObject((long)dataSet.Tables[voc.Item2].Rows[0]["ID"], voc.Item2, null, null, ObjectFlags.None);
            }
            catch (Exception ex)
            {
                // Exceptions are matched by type name, so only LoggedDataProcessingException is
                // swallowed; that UID is then not recorded in result, and a later reference to it
                // will try again.
                helper.Executor.Logger.Info("Exception " + ex.GetType().Name);
                if (ex.GetType().Name != "LoggedDataProcessingException")
                    throw;
                else
                    return;
            }
            // The UID is recorded before recursion, so references pointing back to it are already
            // excluded by the filter below.
            result.Add(voc.Item1, voc.Item2);
            // Takes the newly added object's references that are exchangeable, parse as a Guid,
            // are not the object itself and are not yet visited, then recurses on each.
            List<(Guid, string)> list = helper.DescrHelper.GetObjects(ObjectFilter.ByUid(voc.Item1)).FirstOrDefault().References.Where(r => helper.IsExchangeable(r.EntityName) && Guid.TryParse(r.Value.ToString(), out var uid) && uid != voc.Item1 && !result.ContainsKey(uid)).Select(r => (Guid.Parse(r.Value.ToString()), r.EntityName)).ToList();
            foreach ((Guid, string) valueTuple in list)
                AddAllVocs(valueTuple, result, helper);
        }

        /// <summary>
        /// True when some configured vocabulary option names this entity's type, compared ordinally
        /// ignoring case, with class Distributed, Domained or MasterCentralized; an empty option
        /// list gives false.
        /// </summary>
        public static bool IsExchangeable(
          this ExportHelper helper,
          string entity)
        {
            return helper.Options.VocOptions.Any(vc => StringHelper.EqualsOrdIgnore(vc.ObjectTypeName, helper.Executor.Repository.GetEntity(entity).Type) && (vc.Class == VocClass.Distributed || vc.Class == VocClass.Domained || vc.Class == VocClass.MasterCentralized));
        }

        public static List<VocOptions> LoadVocOptions(
          this ExportPacketExecutor executor)
        {
            // Page size -1 loads every vocabulary type row; Class is read as an integer and cast
            // to VocClass, and IsSkipUpdate is true only for the exact text "+".
            return executor.InteropService.LoadObjectsList("DORRENOR_LDEXCHANGE_LDVOCTYPE", 0, -1, GroupAttributes.MinimumWithReferences, new string[4]
            {
                "ID",
                "ObjectTypeName",
                "Class",
                "IsSkipUpdate"
            }, null, null, GetListOptions.None).Tables["DORRENOR_LDEXCHANGE_LDVOCTYPE"].Rows.OfType<DataRow>().Select(c => new VocOptions(c["ObjectTypeName"].ToString(), (VocClass)Convert.ToInt32(c["Class"]), c["IsSkipUpdate"].ToString() == "+")).ToList();
        }

        /// <summary>
        /// First pass collects the UIDs of references whose target is not yet in the description,
        /// keeping the first entity name seen for each UID; values that are not Guids are ignored.
        /// </summary>
        public static void AddAllReferences(
          this ExportPacketExecutor executor,
          ExportHelper helper)
        {
            Dictionary<Guid, string> references = new Dictionary<Guid, string>();
            foreach (ExchangeObject exchangeObject in helper.DescrHelper.GetObjects())
            {
                foreach (ExchangeObjectReferenceField reference in exchangeObject.References)
                {
                    if (Guid.TryParse(reference.Value.ToString(), out var uid) && !references.ContainsKey(uid) && !helper.DescrHelper.GetObjects(ObjectFilter.ByUid(uid)).Any())
                        references.Add(uid, reference.EntityName);
                }
            }
            // Second pass: each collected reference is followed recursively through AddAllVocs,
            // which shares one visited set.
            Dictionary<Guid, string> visited = new Dictionary<Guid, string>();
            foreach (KeyValuePair<Guid, string> keyValuePair in references)
            {
                // References to VERSIONGUID, and to entities that are unknown or have no UID
                // attribute, are not followed.
                if (!(keyValuePair.Value == "VERSIONGUID") && executor.Repository.GetEntity(keyValuePair.Value)?.GetAttribute("UID") != null)
                {
                    (Guid, string) voc = (keyValuePair.Key, keyValuePair.Value);
                    // Rechecked here because an earlier AddAllVocs call may already have visited
                    // or added this UID while following another chain.
                    if (!visited.ContainsKey(voc.Item1) && !helper.DescrHelper.GetObjects(ObjectFilter.ByUid(voc.Item1))
                        .Any())
                        AddAllVocs(voc, visited, helper);
                }
            }
        }

        /// <summary>
        /// Resolves the receiver ID to its entity through its type name, then maps a user or a
        /// department to the root department returned by FindRootDepartment; any other entity type
        /// throws ArgumentException.
        /// </summary>
        public static IIdentifiableBusinessObject GetReceiver(
          this ExportPacketExecutor executor,
          long receiver)
        {
            IIdentifiableBusinessObject readOnlyObject = executor.GetReadOnlyObject(executor.Repository.FindEntityByType(executor.InteropService.GetObjectTypeName(receiver)).Name, receiver);
            string name = readOnlyObject.Entity.Name;

            switch (name)
            {
                case "USER":
                    // DepartmentID has to be loaded explicitly before the user's department can be
                    // read.
                    readOnlyObject.LoadGeneric(GroupAttributes.Full, new string[1]
                    {
                        "DepartmentID"
                    });

                    executor.Logger.Info($"Ищём департамент для пользователя {readOnlyObject.ID}/{readOnlyObject.Attr<long>("DepartmentID", true)}");

                    var rootDepartment = DepartmentUtils.FindRootDepartment(executor.InteropService, readOnlyObject.Attr<long>("DepartmentID", true), executor.Logger);

                    return executor.GetReadOnlyObject("DEPARTMENT", rootDepartment);
                case "DEPARTMENT":
                    // For a department receiver, the root is searched from the department's own
                    // ID.
                    var rootDepartmentForDepartment = DepartmentUtils.FindRootDepartment(executor.InteropService, readOnlyObject.ID, executor.Logger);
                    executor.Logger.Info($"Ищём департамент для департамента {readOnlyObject.ID}");

                    return executor.GetReadOnlyObject("DEPARTMENT", rootDepartmentForDepartment);
                default:
                    throw new ArgumentException("Получатель пакета имеет неождаемый тип");
            }
        }

        /// <summary>
        /// Returns the value of the first OPTIONS vocabulary entry whose Name matches exactly with
        /// case-sensitive ==; a missing entry and an empty value both throw ArgumentException.
        /// </summary>
        public static string GetOptionValue(
          this IObjectManager objectManager,
          string name)
        {
            string str = objectManager.Vocabularies["OPTIONS"].FirstOrDefault(o => o.Attr<string>("Name", true) == name)?.Attr<string>("Value", true);
            if (string.IsNullOrEmpty(str))
                throw new ArgumentException("Параметр " + name + " не существует или не заполнен");
            return str;
        }

        /// <summary>
        /// Writes into the given StringBuilder but reports UTF-8 as its encoding, so writers that
        /// read TextWriter.Encoding, such as the XML declaration from XmlSerializer, state UTF-8
        /// instead of StringWriter's default UTF-16.
        /// </summary>
        public sealed class Utf8StringWriter : StringWriter
        {
            public Utf8StringWriter(StringBuilder sb) : base(sb)
            {
            }

            public override Encoding Encoding => Encoding.UTF8;
        }
    }
}
