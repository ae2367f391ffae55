/*
 * Builds the export description for a file version or a document file in a shared description
 * helper. The underlying business object is either passed in or resolved lazily from an id through
 * the repository. The "actual file" is the object itself when its entity is DOCUMENTFILE and its
 * FILE reference otherwise, and it is loaded once through a Lazy. The parameterless
 * AddToDescription registers the actual file and links it to this version.
 * AddToDescription(options) registers this object, its DOCUMENTFILEUID record and, depending on
 * the options, signatures, stamps and rights. Versions, Stamps and Document are cached after their
 * first read.
 */
using VALRETRA.Common.Helpers.DORRENOR;
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.Common.Client.ApiInterfaces;
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Exchange.Script.Common.Filters;
using LanDocs.Common.Exchange.Script.Executor.Interfaces;
using LanDocs.Common.Interfaces.CommonTypes;
using LanDocs.Common.Objects;
using LanDocs.CommonTypes;
using LanDocs.CommonTypes.ServerTypes;
using LanDocs.Repository;
using LanDocs.Repository.Interfaces;

namespace VALRETRA.Common.Helpers.Export;

/// <summary>
/// Класс для экпорта версии
/// </summary>
public class MailVersion : AbstractExportObject
{
    #region Fields

    readonly IDescriptionHelper             _helper;
    /// <summary>
    /// Set by the first constructor; when the object is built from an id, it stays null until
    /// InitializeLazyObject resolves and stores it.
    /// </summary>
    private IBusinessObject                 _fileObject;
    readonly Mail                           _mail;
    private IReadOnlyCollection<IBusinessObject> _versions;
    private IIdentifiableBusinessObject     _document;
    /// <summary>
    /// With PublicationOnly, concurrent first reads may each run InitializeActualFile, but only one
    /// result is kept and returned to all callers.
    /// </summary>
    readonly Lazy<IIdentifiableBusinessObject> _lazyActualFile;

    private IReadOnlyCollection<IBusinessObject> _stamps;
    /// <summary>
    /// Read only by InitializeLazyObject, and only when no file object was supplied.
    /// </summary>
    private readonly long _id;
    private readonly IRepository _repository;

    #endregion
    #region Properties

    /// <summary>
    /// Версии файла
    /// </summary>
    public IReadOnlyCollection<IBusinessObject> Versions =>
        Entity.Name != "DOCUMENTFILE"
            ? _versions ?? (_versions = new List<IBusinessObject>().AsReadOnly())
            : _versions ?? (_versions = GetAllChildrenObjects("VERSIONS"));


    /// <summary>
    /// Создать экземпляр класса
    /// </summary>
    /// <param name="fileObject">Версия</param>
    /// <param name="repository">Репозиторий</param>
    /// <param name="interopService">Сервере приложения</param>
    /// <param name="helper">Хелпер формирует описание выгружаемого объекта</param>
    /// <param name="getObject">Функция получения базового объекта</param>
    /// <param name="log">Логирование</param>
    public MailVersion(IBusinessObject fileObject, IRepository repository, IApplicationInteropService interopService,
        IDescriptionHelper helper, Func<string, long, IIdentifiableBusinessObject> getObject, ILog log) : base(
        interopService, getObject, log)
    {
        _fileObject = fileObject ?? throw new ArgumentNullException(nameof(fileObject));
        _repository = repository;
        _helper = helper ?? throw new ArgumentNullException(nameof(helper));
        _lazyActualFile = new Lazy<IIdentifiableBusinessObject>(InitializeActualFile, LazyThreadSafetyMode.PublicationOnly);
    }

    /// <summary>
    /// Builds the export object from an id alone; the entity type is resolved later from that id in
    /// InitializeLazyObject.
    /// </summary>
    public MailVersion(long id, IRepository repository, IApplicationInteropService interopService,
        IDescriptionHelper helper, Func<string, long, IIdentifiableBusinessObject> getObject, ILog log) : base(
        interopService, getObject, log)
    {
        _id = id;
        _repository = repository;
        _helper = helper ?? throw new ArgumentNullException(nameof(helper));
        _lazyActualFile = new Lazy<IIdentifiableBusinessObject>(InitializeActualFile, LazyThreadSafetyMode.PublicationOnly);
    }
    #endregion

    #region Public methods

    /// <summary>
    /// Добавить в описание выгружаемого объекта
    /// </summary>
    public override void AddToDescription()
    {
        // Content and signatures are taken from the actual file's Id, which differs from this
        // object's Id when the entity is not DOCUMENTFILE.
        _helper.AddContent(GetActualFileId(), null, null);
        // Links the export record of the actual file to its version under the "VERSION" child
        // field, matched by this object's Uid.
        _helper.UpdateObjectChildField("VERSION", Uid, GetActualFileUid(), ObjectFilter.ByUid(Uid));
        _helper.AddObjectSign(GetActualFileId(), null, null, null, null, directoryDependent:true);
    }

    private void AddExternalSign()
    {
        // Asks for EXTERNALSIGNATURE rows whose VersionID equals this Id; only the first returned
        // row is used.
        var dsExternalSign = InteropService.LoadObjectsList("EXTERNALSIGNATURE", 0, 1,
            GroupAttributes.All,
            new[] { "ID" }, new AttributeConstraint(ConstraintOperations.Equal, "VersionID", Id));

        // No external signature is not an error; the method simply adds nothing.
        if(!dsExternalSign.Tables.Contains("EXTERNALSIGNATURE") || dsExternalSign.Tables["EXTERNALSIGNATURE"].Rows.Count < 1)
            return;
        
        // An ID that does not parse as a long is skipped without logging.
        if(long.TryParse(dsExternalSign.Tables["EXTERNALSIGNATURE"].Rows[0]["ID"].ToString(), out var id))
            _helper.AddObject(id, "EXTERNALSIGNATURE");
    }
    
    /// <summary>
    /// Добавить в описание выгружаемого объекта
    /// </summary>
    /// <param name="options">Настройки выгрузки почтовых сообщений</param>
    public void AddToDescription(ImportExportOptions options)
    {
        try
        {
            // Content is added only when no record with this Uid is already in the description, so
            // repeated calls do not duplicate it.
            var isInDescription = _helper.GetObjects(ObjectFilter.ByUid(Uid)).Any();
            if(!isInDescription)
            {
                Log.Info($"Adding object {Id}");
                _helper.AddContent(Id);
            }
        }
        catch (Exception e)
        {
            Log.Info("Exception " + e.GetType().Name);
            // Exceptions are matched by type name, so only LoggedDataProcessingException is
            // swallowed after logging its name; every other type is rethrown.
            if (e.GetType().Name != "LoggedDataProcessingException")
                throw;
        }
        
        // When a mapping master exists, its value is stored on this record as OriginalObjUid
        // together with the owning entity name.
        var original = GetMappingMaster();
        if (original != null)
            _helper.AddObjectField(new List<ExchangeObjectField>
            {
                new ExchangeObjectField
                {
                    Name = "OriginalObjUid",
                    Value = original,
                    OwnerEntityName = Entity.Name
                }
            }, ObjectFilter.ByUid(Uid));


        // Looks for an existing DOCUMENTFILEUID record whose FileGlobalID equals this file's,
        // comparing strings case-insensitively, so each file global id gets one such record.
        var documentFileUid = _helper.GetObjects(ObjectFilter.ByEntityName("DOCUMENTFILEUID")).FirstOrDefault(g =>
                g.Fields.Any(
                f => f.Name.EqualsOrdIgnore("FileGlobalID") 
                    && f.Value.ToString().EqualsOrdIgnore(_fileObject.Attr<string>("FileGlobalID", true))));
        
        if (documentFileUid == null)
        {
            // The record is keyed by DocumentID plus FileNumber and exports the DocID,
            // FileGlobalID and FileNumber fields.
            _helper.AddObject(
            new CompoundKey(_fileObject.Attr<long>("DocumentID", true), _fileObject.Attr<long>("FileNumber", true)), 
                "DOCUMENTFILEUID", 
                new []{"DocID", "FileGlobalID", "FileNumber"});
            
            // OriginalFileGlobalID is attached only to a record created here; a record that was
            // already present is left unchanged.
            var originalFileGlobalId = GetOriginalObjectUid(_fileObject.Attr<Guid>("FileGlobalID", true));
            if (originalFileGlobalId != null)
            {
                // Single re-finds the record just added and throws if the filter matches none or
                // more than one.
                documentFileUid = _helper.GetObjects(ObjectFilter.ByEntityName("DOCUMENTFILEUID")).Single(g =>
                    g.Fields.Any(
                        f => f.Name.EqualsOrdIgnore("FileGlobalID") 
                            && f.Value.ToString().EqualsOrdIgnore(_fileObject.Attr<string>("FileGlobalID", true))));
                
                _helper.AddObjectField(new List<ExchangeObjectField>
                {
                    new ExchangeObjectField
                    {
                        Name = "OriginalFileGlobalID",
                        Value = originalFileGlobalId
                    }
                }, ObjectFilter.ByUid(documentFileUid.Uid.Value));
            }
        }

        if (options.IsExportSign)
           AddSigns();

        if (options.IsExportRegStamps)
        {
            var stampIds = new List<long>();

            // A VERSION object reads its stamps directly. Any other entity reloads the VERSION
            // with the same Id and reads its STAMPS child list, which is empty when the list is
            // null.
            if (Entity.Name == "VERSION")
            {
                stampIds.AddRange(Stamps.Select(s => s.Attr<long>("ID", true)));
            }
            else
            {
                var version = GetReadOnlyObject("VERSION", Id);
                version.LoadGeneric(GroupAttributes.ImportantAttributes, "STAMPS");
                // Throws when the VERSION entity does not define a STAMPS child list, instead of
                // silently exporting no stamps.
                if (version.Entity.GetChild("STAMPS") == null)
                    throw new ArgumentException(string.Format(
                        "Сущность [{0}] не является ссылочной или дочерней по отношению к текущей сущности [{1}]. Получить объекты как дочерний список невозможно",
                        "STAMPS", version.Entity.Name));
                stampIds.AddRange(version.Attributes.GetManyChild("STAMPS") ?? new List<long>());
            }
            
            foreach (var id in stampIds)
            {
                _helper.AddObject(id, "STAMP");
            }
        }

        // Rights are exported under this object's Id as a RIGHTOBJECT.
        if (options.IsExportFileRights)
            _helper.AddObject(Id, "RIGHTOBJECT");
    }

    /// <summary>
    /// Добавить подписи
    /// </summary>
    public void AddSigns()
    {
        // Adds the ESIGNS signatures of this Id first and then at most one external signature.
        _helper.AddObjectSign(Id, "ESIGNS", null, null, null, directoryDependent:true);
        AddExternalSign();
    }

    /// <summary>
    /// Возвращает версии по дереву
    /// </summary>
    public List<long> GetVersionNode()
    {
        // Loads the parent document and keeps its versions whose FileNumber equals this object's;
        // for example, versions with file numbers 1, 2 and 1 and a current number of 1 yield the
        // two matching IDs.
        var document = new MailDocument(Document.ID, InteropService, _repository, _helper, GetObject, Log);
        var versionsNode = document.Versions.Where(v => v.Attr<long>("FileNumber", true) == CurrentObject.Attr<long>("FileNumber", true))
            .Select(v => v.Attr<long>("ID", true)).ToList();
        
        return versionsNode;
    }

    #endregion
    #region Another properties

    public IIdentifiableBusinessObject Document
    {
        // The DocumentID reference is read once and cached.
        get { return _document ?? (_document = CurrentObject.GetReference("DocumentID")); }
    }

    public IReadOnlyCollection<IBusinessObject> Stamps => _stamps ?? (_stamps = GetAllChildrenObjects("STAMPS"));

    /// <summary>
    /// Возвращает идентификатор актуального файла
    /// </summary>
    /// <returns>Идентификатор</returns>
    public long GetActualFileId() => GetActualFileFieldValue<long>("ID");

    /// <summary>
    /// Возвращает Uid актуального файла
    /// </summary>
    /// <returns>Uid файла</returns>
    public Guid GetActualFileUid() => GetActualFileFieldValue<Guid>("UID");

    /// <summary>
    /// Актуальный файл объекта
    /// </summary>
    IIdentifiableBusinessObject ActualFile => _lazyActualFile.Value;

    /// <summary>
    /// The first call triggers InitializeActualFile through the Lazy, so that call can load data
    /// from the server.
    /// </summary>
    private T GetActualFileFieldValue<T>(string name)
    {
        return ActualFile.Attr<T>(name, true);
    }

    /// <summary>
    /// Инициализировать актуальный файл
    /// </summary>
    /// <returns>Актуальный файл</returns>
    IIdentifiableBusinessObject InitializeActualFile()
    {
        // A DOCUMENTFILE is its own actual file; any other entity follows its FILE reference and
        // loads that reference's important attributes.
        if (Entity.Name == "DOCUMENTFILE")
            return CurrentObject;
        var actualFile = CurrentObject.GetReference("FILE");
        actualFile.LoadGeneric(GroupAttributes.ImportantAttributes);
        return actualFile;
    }

    /// <summary>
    /// Besides the important attributes, DocumentId and FileGlobalID are loaded, because
    /// AddToDescription(options) reads them from the file object.
    /// </summary>
    protected override IIdentifiableBusinessObject InitializeLazyObject()
    {
        if (_fileObject is null)
        {
            // The type name is looked up from the id and mapped to a repository entity before the
            // read-only object can be fetched.
            var entity = _repository.FindEntityByType(InteropService.GetObjectTypeName(_id));
            IIdentifiableBusinessObject fileObject = GetReadOnlyObject(entity.Name, _id);
            fileObject.LoadGeneric(GroupAttributes.ImportantAttributes, "DocumentId", "FileGlobalID");
            _fileObject = fileObject;
        }
        else
        {
            _fileObject.LoadGeneric(GroupAttributes.ImportantAttributes, "DocumentId", "FileGlobalID");
        }
        return _fileObject as IIdentifiableBusinessObject;
    }

    #endregion
}
