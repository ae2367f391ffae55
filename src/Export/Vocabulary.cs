/*
 * Exports a dictionary object by adding it to the description by Id and, when a mapping master
 * exists, attaching an OriginalObjUid field. The object is either supplied by the caller or
 * resolved lazily from an id: the id's type name is looked up, mapped to a repository entity and
 * fetched read-only. Create chooses the User subclass for user entities. GetRootParent follows
 * ParentID references recursively to the topmost object.
 */
using LanDocs.Repository;
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.BusinessObjects;
using LanDocs.CommonTypes.ServerTypes;
using LanDocs.Common.Exchange.Script;
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Exchange.Script.Common.Filters;
using LanDocs.CommonTypes;
using LanDocs.Common.Exchange.Script.Executor.Interfaces;
using LanDocs.Common.Client.ApiInterfaces;
using LanDocs.Common.Interfaces.CommonTypes;
using LanDocs.Common.Objects;
using LanDocs.Repository.Interfaces;


namespace VALRETRA.Common.Helpers.Export;

/// <summary>
/// Класс для экпорта словарей
/// </summary>
public class Vocabulary : AbstractExportObject
{
    #region Private fields

    #region Vocabulary

    IIdentifiableBusinessObject _object;

    #endregion

    #region Other

    /// <summary>
    /// Used only when no object was supplied, to resolve the object in InitializeLazyObject.
    /// </summary>
    private long _id;

    private IRepository _repository;

    #endregion
    #endregion

    #region Constructors

    /// <summary>
    /// Protected, so outside code obtains an instance from a ready object only through Create,
    /// which picks the right subclass.
    /// </summary>
    protected Vocabulary(IIdentifiableBusinessObject vocObject, IApplicationInteropService interopService,
        IDescriptionHelper helper, Func<string, long, IIdentifiableBusinessObject> getObject, ILog log) : base(interopService, getObject, log)
    {
        _object = vocObject ?? throw new ArgumentNullException(nameof(vocObject));
        Helper = helper ?? throw new ArgumentNullException(nameof(helper));
    }

    public Vocabulary(long id, IApplicationInteropService interopService, IRepository repository,
        IDescriptionHelper helper, Func<string, long, IIdentifiableBusinessObject> getObject, ILog log) : base(interopService, getObject, log)
    {
        _id = id;
        _repository = repository;
        Helper = helper ?? throw new ArgumentNullException(nameof(helper));
    }

    #endregion

    #region Other properties

    protected IDescriptionHelper Helper { get; }

    #endregion

    #region Public methods

    public static Vocabulary Create(IIdentifiableBusinessObject vocObject, IApplicationInteropService interopService,
        IDescriptionHelper helper, Func<string, long, IIdentifiableBusinessObject> getObject, ILog log)
    {
        // Users need field stripping after export, so they get the User subclass; every other
        // object gets the plain vocabulary exporter.
        if (IsUser(vocObject))
            return new User(vocObject, interopService, helper, getObject, log);
        return new Vocabulary(vocObject, interopService, helper, getObject, log);
    }

    protected static bool IsUser(IIdentifiableBusinessObject vocObject)
    {
        var userEntity = vocObject.Entity.Repository.GetEntity("USER");
        // The name check also accepts the USER entity itself, alongside entities that succeed it.
        return vocObject.Entity.IsSuccessorOf(userEntity) || vocObject.Entity.Name.Equals(userEntity.Name);
    }

    /// <summary>
    /// Добавить в описание выгружаемого объекта
    /// </summary>
    public override void AddToDescription()
    {
        // The object is added by Id first, so the OriginalObjUid field below has a record with
        // this Uid to attach to.
        Helper.AddObject(Id);
        var original = GetMappingMaster();
        if (original != null)
            Helper.AddObjectField(new List<ExchangeObjectField>
            {
                new ExchangeObjectField
                {
                    Name = "OriginalObjUid",
                    Value = original,
                    OwnerEntityName = Entity.Name
                }
            }, ObjectFilter.ByUid(Uid));
    }

    protected override IIdentifiableBusinessObject InitializeLazyObject()
    {
        if (_object == null)
        {
            string name = InteropService.GetObjectTypeName(_id);
            var ent = _repository.FindEntityByType(name);
            _object = GetReadOnlyObject(ent.Name, _id);
        }

        // Attributes are loaded by id on every call, for a supplied object as well as a resolved
        // one.
        _object.LoadGeneric(GroupAttributes.ById);
        return _object;
    }

    protected IIdentifiableBusinessObject GetRootParent(IIdentifiableBusinessObject item)
    {
        // Recursion continues until an object has no ParentID reference; for a chain A to B to C,
        // starting at A returns C, and an object without a parent is returned itself.
        var parent = item.GetReference("ParentID");
        if (parent == null)
            return item;
        return GetRootParent(parent);
    }

    #endregion
}
