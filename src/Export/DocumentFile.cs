/*
 * Exports a document file record. AddToDescription registers the file's content by ID, then
 * removes four numbering fields under a DOCUMENTFILE entity-name filter. RemoveFromDescription
 * takes the content out again. The business object is loaded with card attributes on first access.
 */
using System;
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Exchange.Script.Common.Filters;
using LanDocs.Common.Exchange.Script.Executor.Interfaces;
using LanDocs.Common.Objects;
using LanDocs.CommonTypes.ServerTypes;
using LanDocs.Common.Client.ApiInterfaces;

namespace VALRETRA.Common.Helpers.Export
{
	public class DocumentFile : AbstractExportObject
	{	
		private readonly IBusinessObject _fileObject;
		private readonly IDescriptionHelper _helper;

		public DocumentFile(IBusinessObject fileObject, IApplicationInteropService interopService, IDescriptionHelper helper, Func<string, long, IIdentifiableBusinessObject> getObject, ILog log) 
			: base(interopService, getObject, log)
		{
			this._fileObject = fileObject ?? throw new ArgumentNullException(nameof(fileObject));
			this._helper = helper ?? throw new ArgumentNullException(nameof(helper));
		}

		public override void AddToDescription()
		{
			this._helper.AddContent(this.Id);

			//удаляю поля:
			this._helper.RemoveObjectField("VersionN", new[] { ObjectFilter.ByEntityName("DOCUMENTFILE") });
			// Each filter matches by entity name, not by this file's ID.
			this._helper.RemoveObjectField("VerN", new[] { ObjectFilter.ByEntityName("DOCUMENTFILE") });
			this._helper.RemoveObjectField("FileNumber", new[] { ObjectFilter.ByEntityName("DOCUMENTFILE") });
			this._helper.RemoveObjectField("OrdNum", new[] { ObjectFilter.ByEntityName("DOCUMENTFILE") });
		}

		public void RemoveFromDescription()
		{
			// Uses the same Id that AddToDescription added, and leaves the field removals
			// untouched.
			this._helper.RemoveContent(this.Id, true);
		}

		protected override IIdentifiableBusinessObject InitializeLazyObject()
		{
			// Called only once through the base Lazy. A non-identifiable object yields null.
			this._fileObject.LoadGeneric(GroupAttributes.ObjCard);

			return this._fileObject as IIdentifiableBusinessObject;
		}
	}
}
