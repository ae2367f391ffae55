// Stand-in for the LanDocs API: repository metadata (entities, attributes, children) and query constraints.
// The in-memory server behind it lives in the LanDocs.StandIn namespace.
namespace LanDocs.Repository
{
    public enum DataTypes
    {
        String,
        Integer,
        Date,
        DateTime,
        Guid,
        Binary,
        Reference,
        DATE = Date,
        DATETIME = DateTime,
    }

    public enum ConstraintOperations
    {
        Eq,
        NotEqual,
        IsNotNull,
        Equal = Eq,
        Equals = Eq,
    }

    public enum ConstraintGroups
    {
        And,
        Or,
        AndGroup = And,
        All = And,
    }

    public interface IConstraint
    {
    }

    public class AttributeConstraint : IConstraint
    {
        public AttributeConstraint(ConstraintOperations operation, string attributeName, object value)
        {
            Operation = operation;
            AttributeName = attributeName;
            Value = value;
        }

        public ConstraintOperations Operation { get; }
        public string AttributeName { get; }
        public object Value { get; }

        public static AttributeConstraint Equal(string attributeName, object value) => new(ConstraintOperations.Eq, attributeName, value);

        public static AttributeConstraint Equal(IAttribute attribute, object value) => new(ConstraintOperations.Eq, attribute.Name, value);
    }

    public class GroupConstraint : IConstraint
    {
        public GroupConstraint(ConstraintGroups group, params IConstraint[] constraints)
        {
            Group = group;
            Constraints = constraints ?? Array.Empty<IConstraint>();
        }

        public ConstraintGroups Group { get; }
        public IConstraint[] Constraints { get; }

        public static IConstraint Combine(ConstraintGroups group, params IConstraint[] constraints) => new GroupConstraint(group, constraints);
    }

    public interface IAttribute
    {
        string Name { get; }
        bool Calculated { get; }
        DataTypes Type { get; }
        IEntity Owner { get; }
        bool IsMemberOfGroup(string groupName);
    }

    public interface IReferenceAttribute : IAttribute
    {
        bool Required { get; }
        IEntity Entity { get; }
    }

    public interface ILinkedAttribute : IAttribute
    {
    }

    public interface IChildAttribute
    {
        string Name { get; }
        IEntity Entity { get; }
    }

    public interface IOne2ManyChild : IChildAttribute
    {
    }

    public class Many2ManyChild : IChildAttribute
    {
        public string Name { get; init; }
        public IEntity LinkEntity { get; init; }
        public IReferenceAttribute ParentRef { get; init; }
        public IReferenceAttribute ToRef { get; init; }
        public IEntity Entity => ToRef.Entity;
    }

    public interface IEntity
    {
        string Name { get; }
        string Type { get; }
        IAttribute GetAttribute(string name);
        IReferenceAttribute GetReference(string name);
        IChildAttribute GetChild(string name);
        IEnumerable<IAttribute> AllAttributes { get; }
        IEnumerable<IReferenceAttribute> AllReferencies { get; }
        IList<IAttribute> Keys { get; }
        IEnumerable<string> ParentNames { get; }
        Interfaces.IRepository Repository { get; }
        bool IsSuccessorOf(string entityName);
        bool IsSuccessorOf(IEntity entity);
    }
}

namespace LanDocs.Repository.Interfaces
{
    public interface IRepository
    {
        IEntity GetEntity(string name);
        IEntity FindEntityByType(string typeName);
        IEnumerable<IEntity> Entities { get; }
    }
}

namespace LanDocs.CommonTypes.ServerTypes
{
    [Flags]
    public enum GroupAttributes : long
    {
        Null = 0,
        All = 1L << 0,
        AllAttributes = 1L << 1,
        Base = 1L << 2,
        ById = 1L << 3,
        Child = 1L << 4,
        ChildList = 1L << 5,
        ExportImportSettings = 1L << 6,
        FrmListFullBallons = 1L << 7,
        Full = 1L << 8,
        GrpListBasic = 1L << 9,
        ID = 1L << 10,
        ImportantAttributes = 1L << 11,
        Last = 1L << 12,
        Light = 1L << 13,
        LongTexts = 1L << 14,
        Member = 1L << 15,
        Minimal = 1L << 16,
        MinimumWithReferences = 1L << 17,
        Normal = 1L << 18,
        ObjCard = 1L << 19,
        Parameters = 1L << 20,
        Plain = 1L << 21,
        PrimaryKey = 1L << 22,
        Primitive = 1L << 23,
        Reference = 1L << 24,
        Service = 1L << 25,
        ServiceAndPublic = 1L << 26,
        ServiceAttrs = 1L << 27,
        Short = 1L << 28,
        grpUnlocked = 1L << 29,
    }

    public enum ChildLoadMode
    {
    }

    public enum GetListOptions
    {
        None,
        Default,
    }
}

namespace LanDocs.CommonTypes
{
    /// <summary>Key of an object made of several attribute values (in the order of the entity's keys).</summary>
    public class CompoundKey
    {
        public CompoundKey(params long[] values)
        {
            Values = values;
        }

        public long[] Values { get; }

        public static explicit operator CompoundKey(long id) => new(id);
    }
}
