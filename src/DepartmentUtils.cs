namespace VALRETRA.Common.Helpers
{
    using System;
    using System.Data;
    using System.Linq;

    using LanDocs.Common.Client.ApiInterfaces;
    using LanDocs.CommonTypes.ServerTypes;
    using LanDocs.Repository;

    /// <summary>
    /// Работа с подразделениями: корневое подразделение и имя подразделения по UID
    /// </summary>
    public static class DepartmentUtils
    {
        /// <summary>
        /// Поднимается по ParentID до подразделения без родителя и возвращает его ID
        /// </summary>
        public static long FindRootDepartment(IApplicationInteropService interop, long departmentId, ILog log)
        {
            var id = departmentId;
            while (true)
            {
                var row = interop.LoadObjectsList("DEPARTMENT", 0, 1, GroupAttributes.Minimal, new[] { "ParentID" },
                        new AttributeConstraint(ConstraintOperations.Equal, "ID", id))
                    .Tables["DEPARTMENT"]?.Rows.OfType<DataRow>().FirstOrDefault()
                    ?? throw new ArgumentException(string.Format(Messages.RootDepartmentNotFound, departmentId));
                if (row["ParentID"] is DBNull)
                {
                    log.Info($"Корневое подразделение для подразделения {departmentId} - {id}");
                    return id;
                }
                id = Convert.ToInt64(row["ParentID"]);
            }
        }

        /// <summary>
        /// Имя подразделения по UID; null, если подразделение не найдено
        /// </summary>
        public static string GetDepartmentNameByUid(IApplicationInteropService interop, Guid uid)
        {
            return interop.LoadObjectsList("DEPARTMENT", 0, 1, GroupAttributes.Minimal, new[] { "Name" },
                    new AttributeConstraint(ConstraintOperations.Equal, "UID", uid))
                .Tables["DEPARTMENT"]?.Rows.OfType<DataRow>().FirstOrDefault()?["Name"]?.ToString();
        }
    }
}
