// Stand-in for the LanDocs server: entity metadata loaded from an XML file (Metadata.xml beside this file).
using System.Xml.Linq;
using LanDocs.Repository;
using LanDocs.Repository.Interfaces;

namespace LanDocs.StandIn
{
    public class AttributeInfo : IAttribute
    {
        public string Name { get; init; }
        public bool Calculated { get; init; }
        public DataTypes Type { get; init; }
        public IEntity Owner { get; init; }
        public string[] Groups { get; init; } = Array.Empty<string>();

        /// <summary>An attribute that names no groups belongs to every group.</summary>
        public bool IsMemberOfGroup(string groupName) => Groups.Length == 0 || Groups.Contains(groupName, StringComparer.OrdinalIgnoreCase);

        public override string ToString() => $"{Owner?.Name}.{Name}";
    }

    public sealed class ReferenceAttributeInfo : AttributeInfo, IReferenceAttribute
    {
        internal string TargetName { get; init; }
        public bool Required { get; init; }
        public IEntity Entity => ((EntityInfo)Owner).Metadata.GetEntity(TargetName);
    }

    public sealed class One2ManyChildInfo : IOne2ManyChild
    {
        public string Name { get; init; }
        public IEntity Entity { get; init; }
        public string OwnerRef { get; init; }
    }

    public sealed class EntityInfo : IEntity
    {
        private readonly Dictionary<string, AttributeInfo> _attributes = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, IChildAttribute> _children = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _keys = new();

        internal EntityInfo(Metadata metadata, XElement e)
        {
            Metadata = metadata;
            Name = (string)e.Attribute("name");
            Type = (string)e.Attribute("type") ?? Name;
            ParentName = (string)e.Attribute("parent");
            foreach (var a in e.Elements())
            {
                var name = (string)a.Attribute("name");
                var groups = ((string)a.Attribute("groups"))?.Split(',') ?? Array.Empty<string>();
                switch (a.Name.LocalName)
                {
                    case "ATTR":
                        _attributes[name] = new AttributeInfo
                        {
                            Name = name, Owner = this, Groups = groups, Calculated = (bool?)a.Attribute("calculated") ?? false,
                            Type = Enum.Parse<DataTypes>((string)a.Attribute("type") ?? "String", true),
                        };
                        break;
                    case "REF":
                        _attributes[name] = new ReferenceAttributeInfo
                        {
                            Name = name, Owner = this, Groups = groups, Type = DataTypes.Reference,
                            TargetName = (string)a.Attribute("entity"), Required = (bool?)a.Attribute("required") ?? false,
                        };
                        break;
                }
                if ((bool?)a.Attribute("key") == true)
                    _keys.Add(name);
            }
            ChildElements = e.Elements("CHILD").ToList();
        }

        internal Metadata Metadata { get; }
        internal string ParentName { get; }
        internal List<XElement> ChildElements { get; }

        public string Name { get; }
        public string Type { get; }
        public IRepository Repository => Metadata;

        public EntityInfo Parent => ParentName == null ? null : Metadata.GetEntity(ParentName) as EntityInfo;

        internal void ResolveChildren()
        {
            foreach (var c in ChildElements)
            {
                var name = (string)c.Attribute("name");
                if (c.Attribute("link") != null)
                {
                    var link = Metadata.GetEntity((string)c.Attribute("link"));
                    _children[name] = new Many2ManyChild
                    {
                        Name = name, LinkEntity = link,
                        ParentRef = link.GetReference((string)c.Attribute("parentRef")),
                        ToRef = link.GetReference((string)c.Attribute("toRef")),
                    };
                }
                else
                {
                    _children[name] = new One2ManyChildInfo
                    {
                        Name = name, Entity = Metadata.GetEntity((string)c.Attribute("entity")), OwnerRef = (string)c.Attribute("ref"),
                    };
                }
            }
        }

        public IAttribute GetAttribute(string name) => _attributes.TryGetValue(name ?? "", out var a) ? a : Parent?.GetAttribute(name);

        public IReferenceAttribute GetReference(string name) => GetAttribute(name) as IReferenceAttribute;

        public IChildAttribute GetChild(string name) => _children.TryGetValue(name ?? "", out var c) ? c : Parent?.GetChild(name);

        public IEnumerable<IAttribute> AllAttributes =>
            (Parent?.AllAttributes ?? Enumerable.Empty<IAttribute>()).Where(a => !_attributes.ContainsKey(a.Name)).Concat(_attributes.Values);

        public IEnumerable<IReferenceAttribute> AllReferencies => AllAttributes.OfType<IReferenceAttribute>();

        public IList<IAttribute> Keys => _keys.Count > 0 || Parent == null ? _keys.Select(GetAttribute).ToList() : Parent.Keys;

        public IEnumerable<string> ParentNames
        {
            get
            {
                for (var p = Parent; p != null; p = p.Parent)
                    yield return p.Name;
            }
        }

        public bool IsSuccessorOf(string entityName) => ParentNames.Contains(entityName, StringComparer.OrdinalIgnoreCase);

        public bool IsSuccessorOf(IEntity entity) => entity != null && IsSuccessorOf(entity.Name);

        /// <summary>The entity itself or one of its successors.</summary>
        public bool Covers(EntityInfo other) => other == this || other.IsSuccessorOf(Name);

        public override string ToString() => Name;
    }

    /// <summary>The repository: entities and the vocabularies (reference books) built on them.</summary>
    public sealed class Metadata : IRepository
    {
        private readonly Dictionary<string, EntityInfo> _entities = new(StringComparer.OrdinalIgnoreCase);

        public Metadata(XDocument doc)
        {
            foreach (var e in doc.Root.Elements("ENTITY"))
            {
                var entity = new EntityInfo(this, e);
                _entities[entity.Name] = entity;
            }
            foreach (var e in _entities.Values)
                e.ResolveChildren();
            Vocabularies = doc.Root.Elements("VOCABULARY")
                .ToDictionary(v => (string)v.Attribute("name"), v => (string)v.Attribute("entity"), StringComparer.OrdinalIgnoreCase);
        }

        public static Metadata Load(string path = null) =>
            new(XDocument.Load(path ?? Path.Combine(AppContext.BaseDirectory, "Metadata.xml")));

        /// <summary>Vocabulary name to entity name.</summary>
        public Dictionary<string, string> Vocabularies { get; }

        public IEntity GetEntity(string name) => name != null && _entities.TryGetValue(name, out var e) ? e : null;

        public IEntity FindEntityByType(string typeName) =>
            _entities.Values.FirstOrDefault(e => string.Equals(e.Type, typeName, StringComparison.OrdinalIgnoreCase));

        public IEnumerable<IEntity> Entities => _entities.Values;
    }
}
