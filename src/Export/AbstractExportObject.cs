/*
 * Wraps one business object for export, loading it through the subclass's InitializeLazyObject on
 * first use and then caching it, its ID and its UID. Subclasses implement AddToDescription to
 * register the object with a description helper. The protected helpers here read references, child
 * objects and child IDs from the current object. When looking for children, they try the object's
 * attributes first and then its child lists. GetOriginalObjectUid looks up a row in an object map
 * table by the new UID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.Common.Client.ApiInterfaces;
using LanDocs.Common.Objects;
using LanDocs.CommonTypes.ServerTypes;
using LanDocs.Repository;

namespace VALRETRA.Common.Helpers.Export
{
	public abstract class AbstractExportObject
	{
		/// <summary>
		/// All three Lazy fields use PublicationOnly. Concurrent first calls may each run the
		/// initializer, but only one result is kept. A thrown exception is not cached, so the next
		/// access tries again.
		/// </summary>
		private readonly Lazy<IIdentifiableBusinessObject> _lazyObject;
		private readonly Lazy<long> _lazyId;
		private readonly Lazy<Guid> _lazyUid;

		/// <summary>
		/// Takes an entity name and an ID. GetReadOnlyObject forwards to it once for each child
		/// object.
		/// </summary>
		protected readonly Func<string, long, IIdentifiableBusinessObject> GetObject;
		protected readonly IApplicationInteropService InteropService;

		protected ILog Log { get; }

		protected AbstractExportObject(IApplicationInteropService interopService, Func<string, long, IIdentifiableBusinessObject> getObject, ILog log)
		{
			this.InteropService = interopService ?? throw new ArgumentNullException(nameof(interopService));
			this.Log = log ?? throw new ArgumentNullException(nameof(log));
			this.GetObject = getObject ?? throw new ArgumentNullException(nameof(getObject)); 

			// The initializers run on first access, not during construction. A field that a
			// derived constructor assigns after this base constructor, such as the wrapped
			// business object, is therefore already set when they run. _lazyId and _lazyUid also
			// go through CurrentObject.
			this._lazyObject = new Lazy<IIdentifiableBusinessObject>(this.InitializeLazyObject, LazyThreadSafetyMode.PublicationOnly);
			this._lazyId = new Lazy<long>(this.InitializeLazyId, LazyThreadSafetyMode.PublicationOnly);
			this._lazyUid = new Lazy<Guid>(this.InitializeLazyUid, LazyThreadSafetyMode.PublicationOnly);
		}

		public abstract void AddToDescription();

		protected abstract IIdentifiableBusinessObject InitializeLazyObject();

		/// <summary>
		/// Reads each reference attribute of the entity by name and drops unset (null) references.
		/// The result can therefore be shorter than the entity's reference list.
		/// </summary>
		public IReadOnlyCollection<IIdentifiableBusinessObject> GetAllVocabularyReferenceObjects()
		{
			return this.CurrentObject.Entity.AllReferencies.Select(refAttr => this.CurrentObject.GetReference(refAttr.Name)).Where(reference => reference != null).ToList();
		}

		protected IIdentifiableBusinessObject GetReadOnlyObject(string entityName, long id)
		{
			return this.GetObject(entityName, id);
		}

		protected IReadOnlyCollection<IIdentifiableBusinessObject> GetAllChildrenObjects(string childName)
		{
			// A null from the attribute path falls through to the list-container path. If both
			// return null, the caller gets null.
			return this.GetAttributeChildrenObjects(childName) ?? this.GetListChildrenObjects(childName);
		}

		protected IEnumerable<long> GetAllChildrenIds(string childName)
		{
			return this.GetAttributeChildrenIds(childName) ?? this.GetListChildrenIds(childName);
		}

		public Guid? GetMappingMaster()
		{
			return this.GetOriginalObjectUid(this.Uid);
		}

		/// <summary>
		/// Returns null when no row matches. If several rows match, only the first is used.
		/// Guid.Parse throws if OriginalObjUid does not hold GUID text.
		/// </summary>
		public Guid? GetOriginalObjectUid(Guid uid)
		{
			var tbl = this.InteropService.LoadObjectsList("DORRENOR_LDEXCHANGE_OBJECTMAP", 0, 1, GroupAttributes.GrpListBasic, new[] { "OriginalObjUid" }, new AttributeConstraint(LanDocs.Repository.ConstraintOperations.Equal, "NewObjectUid", uid)).Tables["DORRENOR_LDEXCHANGE_OBJECTMAP"];

			if (tbl.Rows.Count >= 1) return Guid.Parse(tbl.Rows[0]["OriginalObjUid"].ToString());

			return null;
		}

		private IReadOnlyCollection<IIdentifiableBusinessObject> GetAttributeChildrenObjects(string childName)
		{
			if (!this.CurrentObject.Attributes.Contains(childName)) return null;

			var attribute = this.CurrentObject.Entity.GetChild(childName);
			// The name exists as an attribute, but the entity defines no child with that name.
			// Throwing here also stops the list fallback from being tried.
			if (attribute == null) throw new ArgumentException($"Сущность [{childName}] не является ссылочной или дочерней по отношению к текущей сущности [{this.Entity.Name}]. Получить объекты как дочерний список невозможно");

			var ids = this.CurrentObject.Attributes.GetManyChild(childName);
			if (ids == null) return null;

			// The list is built eagerly, with one GetObject call per ID under the child entity's
			// name.
			return ids
				.Select(child => this.GetReadOnlyObject(attribute.Entity.Name, child))
				.ToList();
		}

		private IReadOnlyCollection<IIdentifiableBusinessObject> GetListChildrenObjects(string childName)
		{
			// Only IObjectListContainer objects hold child lists. Null tells the caller that
			// nothing was found here.
			if (!(this.CurrentObject is IObjectListContainer container)) return null;

			var attribute = this.CurrentObject.Entity.GetChild(childName);
			if (attribute == null) throw new ArgumentException($"Сущность [{childName}] не является ссылочной или дочерней по отношению к текущей сущности [{this.Entity.Name}]. Получить объекты как дочерний список невозможно");

			var list = container[childName];
			if (list == null) return null;

			return list
				.Select(child => this.GetReadOnlyObject(attribute.Entity.Name, child.Attr<long>("ID")))
				.ToList();
		}

		private IEnumerable<long> GetAttributeChildrenIds(string childName)
		{
			if (!this.CurrentObject.Attributes.Contains(childName)) return null;

			var attribute = this.CurrentObject.Entity.GetChild(childName);
			if (attribute == null) throw new ArgumentException($"Сущность [{childName}] не является ссылочной или дочерней по отношению к текущей сущности [{this.Entity.Name}]. Получить объекты как дочерний список невозможно");

			return this.CurrentObject.Attributes.GetManyChild(childName);
		}

		private IEnumerable<long> GetListChildrenIds(string childName)
		{
			if (!(this.CurrentObject is IObjectListContainer container)) return null;

			var attribute = this.CurrentObject.Entity.GetChild(childName);
			if (attribute == null) throw new ArgumentException($"Сущность [{childName}] не является ссылочной или дочерней по отношению к текущей сущности [{this.Entity.Name}]. Получить объекты как дочерний список невозможно");

			var list = container[childName];
			if (list == null) return null;

			// The Select is lazy, so IDs are read from the list only when the result is
			// enumerated.
			return list.Select(child => child.Attr<long>("ID"));
		}

		/// <summary>
		/// Unlike GetAllChildrenIds, it does not check the entity's children and has no list
		/// fallback.
		/// </summary>
		protected IList<long> GetMany2ManyChilds(string childName)
		{
			if (!this.CurrentObject.Attributes.Contains(childName)) return null;

			return this.CurrentObject.Attributes.GetManyChild(childName);
		}

		protected IIdentifiableBusinessObject GetReferenceObject(string name)
		{
			return this.CurrentObject.GetReference(name);
		}

		protected void AddReferenceObject(List<IIdentifiableBusinessObject> result, string name)
		{
			var reference = this.GetReferenceObject(name);
			// Skips unset references, so the result holds only objects that exist.
			if (reference != null) result.Add(reference);
		}

		public IIdentifiableBusinessObject CurrentObject => this._lazyObject.Value;

		public IEntity Entity => CurrentObject.Entity;

		public long Id => this._lazyId.Value;

		public Guid Uid => this._lazyUid.Value;

		/// <summary>
		/// Not cached, so it is read from the object on each access.
		/// </summary>
		public long State => this.CurrentObject.Attr<long>("State");

		private Guid InitializeLazyUid()
		{
			return this.CurrentObject.Attr<Guid>("UID");
		}

		private long InitializeLazyId()
		{
			return this.CurrentObject.Attr<long>("ID");
		}
	}
}
