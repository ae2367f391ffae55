/*
 * Exports a user the same way as any vocabulary entry and then strips the Login and LicTypeID
 * fields from the exported record. Vocabulary.Create returns this type for the USER entity and its
 * successors. It also walks from the user's DepartmentID reference up the ParentID chain to reach
 * the root department and that department's UID.
 */
using LanDocs.Repository;
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.BusinessObjects;
using LanDocs.CommonTypes.ServerTypes;
using LanDocs.Common.Exchange.Script;
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Exchange.Script.Common.Filters;
using LanDocs.Common.Exchange.Script.Executor.Interfaces;
using LanDocs.CommonTypes;
using LanDocs.Common.Client.ApiInterfaces;
using LanDocs.Common.Interfaces.CommonTypes;
using LanDocs.Common.Objects;
using LanDocs.Repository.Interfaces;


namespace VALRETRA.Common.Helpers.Export;

/// <summary>
/// Класс для экпорта пользователя
/// </summary>
public class User : Vocabulary
{
    #region Stopped attributes

    /// <summary>
    /// These fields are removed from the record that matches this user's Uid once the base export
    /// has run.
    /// </summary>
    private static readonly IReadOnlyCollection<string> stopAttributes = new List<string>()
    {
        "Login",
        "LicTypeID"
    };

    #endregion
    #region Constructors

    public User(IIdentifiableBusinessObject vocObject, IApplicationInteropService interopService,
        IDescriptionHelper helper, Func<string, long, IIdentifiableBusinessObject> getObject, ILog log) : 
        base(vocObject, interopService, helper, getObject, log)
    { }
    
    #endregion

    #region Public methods

    /// <summary>
    /// Добавить в описание выгружаемого объекта
    /// </summary>
    public override void AddToDescription()
    {
        // The base export must run first so that the fields exist in the record before they are
        // removed.
        base.AddToDescription();

        foreach (var stopAttribute in stopAttributes)
        {
            Helper.RemoveObjectField(stopAttribute, ObjectFilter.ByUid(Uid));
        }
    }
    #endregion

    #region Specific methods
    
    /// <summary>
    /// Получить отдел пользователя
    /// </summary>
    /// <returns>Отдел</returns>
    public IIdentifiableBusinessObject GetDepartment()
    {
        return GetReferenceObject("DepartmentID");
    }

    /// <summary>
    /// Получить корневой отдел пользователя
    /// </summary>
    /// <returns>Корневой отдел</returns>
    public IIdentifiableBusinessObject? GetRootDepartment()
    {
        var department = GetDepartment();
        // A user without a DepartmentID reference has no root department, so null is returned
        // instead of walking the chain.
        if (department == null)
            return null;

        return GetRootParent(department);
    }

    /// <summary>
    /// Получить Uid корневого отдела пользователя
    /// </summary>
    /// <returns>Uid корневого отдела</returns>
    public Guid? GetRootDepartmentUid()
    {
        var rootDepartment = GetRootDepartment();
        if (rootDepartment == null)
            return null;
        // Null is returned both when there is no root department and when that root lacks a UID
        // attribute.
        return rootDepartment.Attributes.Contains("UID") ? rootDepartment.Attributes.GetGuid("UID") : null;
    }

    #endregion
}
