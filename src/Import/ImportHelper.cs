using VALRETRA.Common.Helpers.DORRENOR;
using VALRETRA.Common.Helpers.Import.VocabularyStrategy.Interfaces;
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.Common.Client.ApiInterfaces;
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Exchange.Script.Common.Filters;
using LanDocs.Common.Exchange.Script.Executor.Import;
using LanDocs.Common.Exchange.Script.Executor.Interfaces;
using LanDocs.Common.Interfaces.CommonTypes;
using LanDocs.Common.Interfaces.CommonTypes.Batches;
using LanDocs.Common.Interfaces.CommonTypes.Utils;
using LanDocs.Common.Objects;
using LanDocs.CommonTypes.ServerTypes;
using LanDocs.Repository;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace VALRETRA.Common.Helpers.Import
{
    /// <summary>
    /// Помощник при загрузке данных из пакетов Ландокс
    /// </summary>
    public class ImportHelper
    {


        /// <summary>
        /// Опции загрузки
        /// </summary>
        public ImportExportOptions Options;

        /// <summary>
        /// Помощник при загрузке данных из пакетов Ландокс
        /// </summary>
        /// <param name="executor">Исполнитель загрузки</param>
        /// <param name="descrHelper">Помощник по работе с описанием пакета</param>
        /// <param name="packetData">Данные пакета</param>
        public ImportHelper(ImportPacketExecutor executor, IDescriptionHelper descrHelper, ExchangePacketAbonentData packetData)
        {
            Executor = executor;
            DescrHelper = descrHelper;
            PacketData = packetData;
            // ProceedObjects starts empty for each helper, so processed dates are tracked per
            // packet, not across packets.
            ProceedObjects = new();
            // The environment is built from the executor's services, so Executor must already be
            // assigned at this point.
            Environment = new(Executor.InteropService, Executor.ObjectManager, Executor.Repository, descrHelper, Executor.Logger, packetData, Executor.ExchangeService);
            // This constructor has no document, so it takes the short path: domain and vocabulary
            // options only.
            LoadOptions(false);
        }

        /// <summary>
        /// Помощник при загрузке данных из пакетов Ландокс
        /// </summary>
        /// <param name="executor">Исполнитель загрузки</param>
        /// <param name="descrHelper">Помощник по работе с описанием пакета</param>
        /// <param name="packetData">Данные пакета</param>
        /// <param name="obj">Объект для которого загружаются настройки</param>
        public ImportHelper(ImportPacketExecutor executor, IDescriptionHelper descrHelper, ExchangePacketAbonentData packetData, ExchangeObject obj)
        {
            Executor = executor;
            DescrHelper = descrHelper;
            PacketData = packetData;
            ProceedObjects = new();
            Environment = new(Executor.InteropService, Executor.ObjectManager, Executor.Repository, descrHelper, Executor.Logger, packetData, Executor.ExchangeService);
            // Full option loading: this throws if no journal or no import/export record is found
            // for the document.
            LoadOptions(document: obj);
        }

        /// <summary>
        /// Исполнитель загрузки данных
        /// </summary>
        public ImportPacketExecutor Executor { get; }
        /// <summary>
        /// Помощник при работе с описанием пакета
        /// </summary>
        public IDescriptionHelper DescrHelper { get; }
        /// <summary>
        /// Данные пакета
        /// </summary>
        public ExchangePacketAbonentData PacketData { get; }
        /// <summary>
        /// Окружение пакета
        /// </summary>
        public Environment Environment { get; }
        /// <summary>
        /// Даты обработанных объектов из пакета
        /// </summary>
        public Dictionary<Guid, long> ProceedObjects { get; }

        /// <summary>
        /// Загрузка списка справочников для которых требуется спциальная обработка
        /// </summary>
        /// <returns>Список версий справочников с данными для обработки</returns>
        private List<VocOptions> LoadVocOptions()
        {
            // A row marked "+" in IsSkipUpdate turns on skip-update for that vocabulary type; any
            // other value means false.
            return Executor.InteropService.LoadObjectsList("DORRENOR_LDEXCHANGE_LDVOCTYPE", 0, -1, GroupAttributes.Parameters,
                new[] { "ID", "ObjectTypeName", "Class", "IsSkipUpdate" })
                .Tables["DORRENOR_LDEXCHANGE_LDVOCTYPE"].Rows.OfType<DataRow>()
                .Select(c => new VocOptions(c["ObjectTypeName"].ToString(), (VocClass)Convert.ToInt32(c["Class"]), c["IsSkipUpdate"].ToString() == "+")).ToList();
        }

        /// <summary>
        /// Загрузка настроек экспорта
        /// </summary>
        /// <param name="isFull">Полная загрузка настроек (по документу или по домену)</param>
        /// <param name="document">Объект для которого загружаются настройки</param>
        private void LoadOptions(bool isFull = true, ExchangeObject document = null)
        {
            if (!isFull)
            {
                // The short path resolves only the receiver domain and the vocabulary options; no
                // journal is looked up, so journal-bound settings stay unset and no document is
                // needed.
                Options = new(GetReceiverDomain(), LoadVocOptions())
                {
                    DefaultDomainId = Convert.ToInt64(Executor.ObjectManager.GetOptionValue("DefaultDomainID")),
                };
                return;
            }
            //Получение домена по подразделению для выгрузки
            var receiverDomainId = GetReceiverDomain();
            // Получение информации о журнале, в который зарегистрирован документ.
            // Если документ не зарегистрирован, то берем журнал отправленного пакета
            var docJournalId = GetDestJournal(document, receiverDomainId);
            // Options are bound to a journal, so a zero journal is treated as fatal rather than
            // falling back to options for JournalID 0.
            if (docJournalId == 0)
            {
                throw new ApplicationException($"Для документа с UID = {document.Uid} не найден журнал регистрации [{PacketData.PacketUid}]/[{PacketData.Tag}]");
            }
            //Получение параметров экспорта
            Options = GetImportExportOptions(docJournalId, receiverDomainId) ?? throw new ApplicationException($"Для документа с UID = {document.Uid} не найдена запись в Справочнике \"Параметры загрузки и выгрузки LanDocs: Взаимодействие\" [{PacketData.PacketUid}]/[{PacketData.Tag}]");
        }

        /// <summary>
        /// Получение информации о домене получателя пакета
        /// </summary>
        /// <returns>Id домена получателя, в случае если домен не найден выбрасывается исключение.</returns>
        private long GetReceiverDomain()
        {
            //Получаем подразделение получателя
            var uid = GetReceiverDepartmentUid();
            // The department is looked up by UID as a string; a missing department aborts the
            // import.
            var depart = Executor.Vocabularies.List("DEPARTMENTS", GroupAttributes.Parameters)
                .Eq("UID", uid.ToString()).FirstOrDefault() ??
                throw new ArgumentException($"Не найден получатель пакета в базе [{PacketData.PacketUid}]/[{PacketData.Tag}]");
            // DomainID is loaded explicitly because the list above was fetched with Parameters
            // attributes only.
            depart.LoadGeneric(GroupAttributes.Minimal, "DomainID");
            var domainId = depart.Attr<long>("DomainID");
            //Если домен подразделения соответствует удаленному домену
            if (domainId == -1L)
            {
                throw new ArgumentException($"Домен подразделения [{uid}] регистрации не может быть удалённым [{PacketData.PacketUid}]/[{PacketData.Tag}]");
            }

            return domainId;
        }

        /// <summary>
        /// Получает уникальный идентификатор подразделения-получателя пакета (экземпляра Ландокс).
        /// </summary>
        /// <returns>Уникальный идентификатор подразделения-получателя пакета</returns>
        /// <exception cref="ArgumentException">В случае отсутствия в пакете уникального идентификатора подразлеения-получателя пакета</exception>
        public Guid GetReceiverDepartmentUid()
        {
            // The throwing variant is used where a receiver is mandatory;
            // TryGetReceiverDepartmentUid is the non-throwing variant for callers that can
            // continue without one.
            if (!Guid.TryParse(DescrHelper.GetHeaderParameter("ReceiverDepartment"), out var uid))
            {
                throw new ArgumentException($"В пакете не указан получатель пакета или указан неверно [{PacketData.PacketUid}]/[{PacketData.Tag}]");
            }
            return uid;
        }

        /// <summary>
        /// Пытается получить уникальный идентификатор подразделения-получателя пакета.
        /// </summary>
        /// <param name="uid">
        /// Идентификатор подразделения-получателя; пустой, если значение заголовка пакета
        /// ReceiverDepartment не удалось преобразовать в Guid.
        /// </param>
        /// <returns>
        /// Логическое значение, указывающее, прошло ли преобразование успешно.
        /// </returns>
        public bool TryGetReceiverDepartmentUid(out Guid? uid)
        {
            // uid is reset first, so a failed parse always leaves null, not a stale value.
            uid = null;
            if (!Guid.TryParse(DescrHelper.GetHeaderParameter("ReceiverDepartment"), out var receiverUid))
            {
                return false;
            }
            uid = receiverUid;
            return true;
        }

        /// <summary>
        /// Попытка получить идентификатор записи в Ландокс по идентификатору зарегистрированного объекта из пакета
        /// </summary>
        /// <param name="entityName">Имя сущности в Ландокс</param>
        /// <param name="value">Идентификатор объекта externalId, переданный с отправителя</param>
        /// <param name="registeredObjectId">Выходящий параметр.Идентификатор объекта например ИД документа в Ландокс, полученнный от получателя </param>
        /// <remarks>Если объект не найден в Ландокс метод вернет false и в registeredObjectId будет 0</remarks>
        /// <returns>True - если запись найдена, иначе false</returns>
        protected bool TryGetObjectIdFromLd(string entityName, object value, out long registeredObjectId)
        {
            Executor.Logger.InfoFormat("Пытаемся найти идентификатор объекта [{0}/{1}] в Ландокс",
                entityName, value);
            registeredObjectId = 0;
            // At most one row is requested. The lookup is by UID, and the out value stays 0 on
            // every false path.
            var dataTable = Executor.InteropService.LoadObjectsList(entityName, 0, 1, GroupAttributes.Minimal,
                constraints: new AttributeConstraint(ConstraintOperations.Equals, "UID", value)).Tables[entityName];

            if (dataTable.Rows.Count == 0)
            {
                Executor.Logger.WarnFormat("Объект отсутствует: entity={0}, key={1}", entityName, value);
                return false;
            }

            foreach (DataColumn column in dataTable.Rows[0].Table.Columns)
            {
                string colName = column.ColumnName;
                // The ID column is found by name ignoring case, because its exact spelling in the
                // returned table is not fixed.
                if (!colName.Equals("ID", StringComparison.OrdinalIgnoreCase)) continue;
                registeredObjectId = dataTable.Rows[0][colName].ConvertToLong();
                Executor.Logger.InfoFormat("Идентификатор объекта [{0}/{1}] в Ландокс - [{2}]",
                    entityName, value, registeredObjectId);
                return true;
            }
            Executor.Logger.InfoFormat("Идентификатор объекта [{0}/{1}] в Ландокс не найден", entityName, value);
            return false;
        }

        /// <summary>
        /// Получение uid объекта в БД по оригинальному uid
        /// </summary>
        /// <param name="originalGuid">Оригинальный uid</param>
        /// <param name="domainId">Id домена</param>
        /// <returns>uid объекта в БД</returns>
        protected Guid? GetMappedObjectByOriginalUid(Guid originalGuid, long domainId)
        {
            var map = Executor.InteropService.LoadObjectsList(
                    "DORRENOR_LDEXCHANGE_OBJECTMAP", 0, 1, GroupAttributes.All, new[] { "NewObjectUid" },
                    new GroupConstraint(ConstraintGroups.And,
                    new AttributeConstraint(ConstraintOperations.Equals, "OriginalObjUid", originalGuid),
                    new AttributeConstraint(ConstraintOperations.Equals, "DomainID", domainId)))
                .Tables["DORRENOR_LDEXCHANGE_OBJECTMAP"];
            // A missing map row is read as "the object kept its original UID" only in the default
            // domain; in any other domain it means the object is unknown here and null is
            // returned.
            if (map.Rows.Count < 1 &&
                domainId == Convert.ToInt64(Executor.ObjectManager.GetOptionValue("DefaultDomainID")))
            {
                return originalGuid;
            }
            // Only the first row is loaded (limit 1), so if several map rows match, one of them is
            // used.
            return map.Rows.Count >= 1 ? Guid.Parse(map.Rows[0]["NewObjectUid"].ToString()) : null;
        }

        /// <summary>
        /// Получение информации о журнале, в который зарегистрирован документ.
        /// </summary>
        /// <param name="document">Документ для которого нужно найти журнал.</param>
        /// <param name="domainId">Id домена получателя</param>
        ///  <returns>ID регистрационного журнала, в который зарегистрирован документ, в случае если документ не зарегистрирован, то возвращается ID журнала авторегистрации</returns>
        public long GetDestJournal(ExchangeObject document, long domainId)
        {
            // Определяем наличие объекта в БД и если есть, то получаем журнал для настроек
            var findedObjectUid = Guid.TryParse(document.Fields.FirstOrDefault(f => StringHelper.EqualsOrdIgnore(f.Name, "OriginalObjUid"))?.Value?.ToString(), out var originalUid)
                ? originalUid
                : document.Uid.Value;
            // An OriginalObjUid field in the packet takes priority over the object's own UID, so a
            // document that has already travelled once keeps resolving to the same local record.
            var idObjectByOriginalUid = GetMappedObjectByOriginalUid(findedObjectUid, domainId);
            if (idObjectByOriginalUid != null)
            {
                var table = Executor.InteropService.LoadObjectsList("DOCUMENT", 0, 1, GroupAttributes.All, new[] { "ContainerID" }, new AttributeConstraint(ConstraintOperations.Equals, "UID", idObjectByOriginalUid)).Tables["DOCUMENT"];

                if (table.Rows.Count > 0)
                {
                    Executor.Logger.InfoFormat("Документ [{0}] уже зарегистрирован, берём актуальный журнал для настроек",
                        idObjectByOriginalUid);
                    // For an already registered document, its current journal wins over any
                    // routing rule below, so settings follow the document once it has been moved.
                    return Convert.ToInt64(table.Rows[0]["ContainerID"]);
                }
            }

            //Если документ не зарегистрирован ищем журнал авторегистрации

            //Поиск журнала по исходному журналу, для которого указан целевой
            var srcJournal = new Journal(document, DescrHelper, Executor.Logger);
            // The first fallback matches the sender's journal UID within the receiver domain; a
            // zero result moves on to the per-domain journal, then to the
            // AutoRegistrationJournalID option. If all three fail, 0 is returned and the caller
            // must handle it.
            var docJournal = Executor.Vocabularies.List("DORRENOR_VOC_JournalSheafS", GroupAttributes.Parameters)
                .FirstOrDefault(v => StringHelper.EqualsOrdIgnore(v.Attr<string>("SenderGUID"), srcJournal.Uid.ToString()) &&
             v.Attr<long>("RegisterDomainID") == domainId)?.Attr<long>("ReceiverJournalID") ?? 0L;

            //Если не найден, то поиск журнала по домену
            if (docJournal == 0)
            {
                docJournal = Executor.Vocabularies.List("DORRENOR_VOC_DomainJournalS", GroupAttributes.Parameters)
                    .FirstOrDefault(ds => ds.Attr<long>("OwnerDomainID") == domainId)?.Attr<long>("JournalID") ?? 0L;
            }

            //Если не найден, то поиск журнала в настройках вокабуляра OPTIONS
            if (docJournal == 0)
            {
                // The option name is compared case-sensitively here, unlike the case-insensitive
                // comparisons elsewhere in this method.
                docJournal = Executor.ObjectManager.Vocabularies["OPTIONS"].FirstOrDefault(x => x.Attributes.GetString("Name").Equals("AutoRegistrationJournalID"))?.Attr<long>("Value") ?? 0L;
            }

            return docJournal;
        }
        /// <summary>
        /// Получение параметров экспорта для журнала регистрации
        /// </summary>
        /// <param name="journalID">ID журнала регистрация в этой БД</param>
        /// <param name="domainId">ID Домена, был ли взят из информации о домена отправителя</param>
        /// <returns>Параметры выгрузки (в случае если не заданы конкретные то передаются параметры по умолчанию)</returns>
        private ImportExportOptions GetImportExportOptions(long journalID, long domainId)
        {
            //Сначала ищем по конкретному журналу регистрации
            var exportOption = Executor.Vocabularies.List("DORRENOR_VOC_ImportExportOptionsS", GroupAttributes.Parameters).FirstOrDefault(t => t.Attr<long>("JournalID") == journalID);
            //Если нет, то ищем параметры по умолчанию
            exportOption ??= Executor.Vocabularies.List("DORRENOR_VOC_ImportExportOptionsS", GroupAttributes.Parameters).FirstOrDefault(t => t.Attr<long>("JournalID") == 0);

            if (exportOption != null)
            {
                // DefaultDomainId is read from the OPTIONS setting on each call, the same way as
                // in the short path of LoadOptions.
                return new ImportExportOptions(exportOption, journalID, domainId, LoadVocOptions()) { DefaultDomainId = Convert.ToInt64(Executor.ObjectManager.GetOptionValue("DefaultDomainID")) };
            }

            return null;
        }

        /// <summary>
        /// Метод регистрации Мэйла из пакета. Метод рекурсивно регистрирует объект Мэйл и 
        /// вышестоящие объекты. Это требуется потому, что может нарушиться целостность данных
        /// при исключительных случаях, когда в пакете ссылающийся объект Мэйл не зарегитсрирован.
        /// Тогда в этом метода будет обработан верхнестоящий объект и объект не будет проигнорирован.
        /// </summary>
        /// <param name="mailObj">Объект Мэйл.</param>
        public void RegisterMail(ExchangeObject mailObj)
        {
            if (mailObj == null)
                return;

            var mail = new Mail(mailObj, this);

            // The parent is registered before the child, so the child can reference an already
            // registered parent. The recursion stops at an object with no ParentID, or when the
            // parent is not in the packet, because FirstOrDefault gives null and the null check
            // returns.
            if (mailObj.References.Any(r => r.Name.Equals("ParentID") && !string.IsNullOrEmpty(r.Value?.ToString())))
            {
                RegisterMail(DescrHelper.GetObjects(
                    new ObjectUidFilter(Extenders.Attr<Guid>(mailObj, "ParentID", Executor.Logger))).FirstOrDefault());
            }
            mail.Register();
        }

        /// <summary>
        /// Метод регистрации древовидной последовательности объектов Мэйл.
        /// Рекурсивно регистрируются все объекты Мэйл начиная с родительского объекта и до нижестоящих листов.
        /// </summary>
        /// <param name="parent">Родительский объект Мэйл.</param>
        public List<ExchangeObject> RegisterMailNode(ExchangeObject parent)
        {
            // A null object or one without a UID yields an empty list, which also ends the
            // recursion.
            if (parent?.Uid == null)
                return new List<ExchangeObject>();

            // Only INSTRUCTION objects are treated as children, and ParentID is compared to the
            // parent UID as text, ignoring case.
            var children = DescrHelper.GetObjects(
                new ObjectEntityNameFilter("INSTRUCTION"))
                .Where(i => i.References.Any(r => StringHelper.EqualsOrdIgnore(r.Name, "ParentID") &&
                StringHelper.EqualsOrdIgnore(r.Value.ToString(), parent.Uid.ToString())))
                .ToList();
            var objs = new List<ExchangeObject> { parent };

            // The parent is registered before its children are visited. The result is in
            // depth-first pre-order: for A with children B and C, and D under B, it is [A, B, D,
            // C].
            new Mail(parent, this).Register();

            foreach (var child in children)
            {
                objs.AddRange(RegisterMailNode(child));
            }

            return objs;
        }

        /// <summary>
        /// Возвращает корневой родительский объект
        /// </summary>
        /// <param name="obj">Объект нижестоящего уровня</param>
        public ExchangeObject GetRootParentObject(ExchangeObject obj)
        {
            if (obj == null)
                return null;

            // If ParentID points to an object missing from the packet, the lookup gives null and
            // the whole call returns null, not the last object found.
            if (obj.References.Any(r => StringHelper.EqualsOrdIgnore(r.Name, "ParentID") && !string.IsNullOrEmpty(r.Value?.ToString())))
            {
                return GetRootParentObject(DescrHelper.GetObjects(
                    new ObjectUidFilter(obj.Ref<Guid>("ParentID", Executor.Logger))).FirstOrDefault());
            }
            return obj;
        }

        /// <summary>
        /// Метод для добавления записи в Журнал событий обмена
        /// </summary>
        /// <param name="objUid">UID объекта, для которого добавляется запись</param>
        /// <param name="comment">Комментарий к процессу</param>
        /// <param name="oper">ID операции</param>
        public void AddPacketLog(Guid objUid, string comment, long oper)
        {
            var operation = new CreateOperation()
            {
                EntityName = "DORRENOR_LDEXCHANGE_PACKETLOGS",
                LocalID = 0,
                Members = new Dictionary<string, object>()
                            {
                                { "Comment", comment },
                                { "ObjectUID", objUid },
                                { "Operation", oper },
                                { "PacketUID", PacketData.PacketUid }
                            }
            };

            using (var batchRequest = new BatchRequest())
            {
                batchRequest.Operations.AddAll(operation);
                // The request is sent only if the log operation was actually queued.
                if (!batchRequest.Operations.Any())
                {
                    return;
                }

                // The log record carries no file content, so the request is marked as having an
                // empty stream.
                batchRequest.EmptyStream = true;
                // Results are only written to the debug log; a failed entry does not raise
                // anything here.
                foreach (var result in Executor.InteropService.ExecuteBatch(batchRequest).Results)
                {
                    Executor.Logger.DebugFormat("Выполнена операция [{0}] с результатом [{1}]. Tag = [{2}]",
                        result.LocalID, result.Result, result.Tag);
                }
            }
        }

        /// <summary>
        /// Метод для добавления записи в Журнал событий обмена
        /// </summary>
        /// <param name="objUid">UID объекта, для которого добавляется запись</param>
        /// <param name="comment">Комментарий к процессу</param>
        /// <param name="oper">ID операции</param>
        /// <param name="packetUid">UID пакета, для пакета</param>
        /// <param name="interop">Интерфейс базы</param>
        /// <param name="log">Интерфейс лога</param>
        public static void AddPacketLog(Guid objUid, string comment, long oper, Guid packetUid, IApplicationInteropService interop, ILog log)
        {
            // This is the same record as the instance overload, for callers with no helper; the
            // packet UID, interop service and log are passed in explicitly.
            var operation = new CreateOperation()
            {
                EntityName = "DORRENOR_LDEXCHANGE_PACKETLOGS",
                LocalID = 0,
                Members = new Dictionary<string, object>()
                            {
                                { "Comment", comment },
                                { "ObjectUID", objUid },
                                { "Operation", oper },
                                { "PacketUID", packetUid }
                            }
            };

            using (var batchRequest = new BatchRequest())
            {
                batchRequest.Operations.AddAll(operation);
                if (!batchRequest.Operations.Any())
                {
                    return;
                }

                batchRequest.EmptyStream = true;
                // Like the instance overload, results are only written to the debug log.
                foreach (var result in interop.ExecuteBatch(batchRequest).Results)
                {
                    log.DebugFormat("Выполнена операция [{0}] с результатом [{1}]. Tag = [{2}]",
                        result.LocalID, result.Result, result.Tag);
                }
            }
        }
    }
}
