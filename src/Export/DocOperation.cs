/*
 * Exports an operation record. The wrapped business object is loaded with card attributes on first
 * access. AddToDescription then registers the record itself, the object referenced by
 * "OperationID" with a filtered attribute list, and the "Visor" reference.
 * GetGroupMembersAttributes builds that attribute list.
 */
using System;
using System.Linq;
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Exchange.Script.Common.Filters;
using LanDocs.Common.Exchange.Script.Executor.Interfaces;
using LanDocs.Common.Objects;
using LanDocs.CommonTypes.ServerTypes;
using LanDocs.Repository;
using LanDocs.Common.Client.ApiInterfaces;

namespace VALRETRA.Common.Helpers.Export
{
	public class DocOperation : AbstractExportObject
	{
		private readonly IBusinessObject _operationObject;
		private readonly IDescriptionHelper _helper;

		public DocOperation(IBusinessObject operationObject, IApplicationInteropService interopService, IDescriptionHelper helper, Func<string, long, IIdentifiableBusinessObject> getObject, ILog log) : base(interopService, getObject, log)
		{
			this._operationObject = operationObject ?? throw new ArgumentNullException(nameof(operationObject));
			this._helper = helper ?? throw new ArgumentNullException(nameof(helper));
		}

		public override void AddToDescription()
		{
			// The record itself is added without an attribute list.
			_helper.AddObject(this.Id, this.Entity.Name);

			var operation = this.GetReferenceObject("OperationID");
			// The group is passed by its enum name, as a string.
			_helper.AddObject(operation.ID, operation.Entity.Name, GetGroupMembersAttributes(operation.Entity, GroupAttributes.FrmListFullBallons.ToString()));

			var visor = this.GetReferenceObject("Visor");
			_helper.AddObject(visor.ID, visor.Entity.Name);
		}

		protected override IIdentifiableBusinessObject InitializeLazyObject()
		{
			// Runs only once, because the base Lazy caches the result. The "as" cast yields null
			// if the object is not identifiable.
			this._operationObject.LoadGeneric(GroupAttributes.ObjCard);

			return this._operationObject as IIdentifiableBusinessObject;
		}
		
		/// <summary>
		/// Returns null for a null entity. Required reference attributes are always included, even
		/// outside the group. Other attributes must belong to the group and be neither calculated
		/// nor linked. For example, a calculated attribute in the group is excluded.
		/// </summary>
		public static string[] GetGroupMembersAttributes(IEntity entity, string groupName)
		{
			if (entity == null) return null;

			return entity.AllAttributes
				.Where(attr =>
				{
					if (attr is IReferenceAttribute refAttr && refAttr.Required) return true;
					if (!attr.IsMemberOfGroup(groupName)) return false;
					if (attr.Calculated) return false;
					if (attr is ILinkedAttribute) return false;

					return true;
				})
				.Select(e => e.Name).ToArray();
		}
	}
}
