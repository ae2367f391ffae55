/*
 * Resolves an imported exchange object to a local record through a UID mapping. The constructor
 * reads an optional original UID, RegisterObjectOnly picks the target UID and registers the
 * object, and the lookups then find the local record by NewObjectUid.
 */
using System;
using System.Linq;
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.CommonTypes;
using LanDocs.Common.Exchange.Script.Common;

namespace VALRETRA.Common.Helpers.Import
{
	public class AbstractMapableImportObject : AbstractImportObject
	{
		protected long _id;

		public AbstractMapableImportObject(ExchangeObject currentObject, ImportHelper importHelper) : base(currentObject, importHelper)
		{
			// The field name is matched ignoring case; a missing or unparsable value leaves
			// OriginalUid null, so later steps fall back to Uid.
			var originalObjUid = currentObject.Fields.FirstOrDefault(f => f.Name.EqualsOrdIgnore("OriginalObjUid"));
			if (Guid.TryParse(originalObjUid?.Value?.ToString(), out var result))
			{
				OriginalUid = result;
			}
		}

		public long ID
		{
			get { return _id; }
		}

		public Guid? OriginalUid { get; set; }

		public Guid? NewObjectUid { get; set; }

		public override IBusinessObject GetBusinessObject()
		{
			var hasObjectFound = TryGetObjectIdFromLd(Entity.Name, NewObjectUid, out var localId);
			if (!hasObjectFound)
			{
				return null;
			}

			return ObjectManager.GetBusinessObject(localId, Entity.Name);
		}

		protected override IBusinessObject BusinessObject
		{
			get
			{
				var hasObjectFound = TryGetObjectIdFromLd(Entity.Name, NewObjectUid, out var localId);
				if (!hasObjectFound)
				{
					return null;
				}

				return ObjectManager.GetBusinessObject(localId, Entity.Name);
			}
		}

		protected override void RegisterObjectOnly()
		{
			ObjectLock.RunWithLock(Uid, () =>
			{
				// An existing mapping for the original UID is reused; otherwise a new UID becomes
				// the target and is mapped below.
				NewObjectUid = GetMappedObjectByOriginalUid(OriginalUid ?? Uid, Options.DomainId) ?? Guid.NewGuid();

				// A Uid already handled by this helper takes its cached ID and skips registration,
				// although NewObjectUid is still set above.
				var hasProceeded = ImportHelper.ProceedObjects.TryGetValue(Uid, out _id);
				if (hasProceeded)
				{
					return;
				}

				TryGetObjectIdFromLd(Entity.Name, NewObjectUid, out _id);

				RegisterObject();
				Map(OriginalUid ?? Uid, NewObjectUid.Value, Options.DomainId);

				// Zero means no local record was found before RegisterObject, so the lookup is
				// repeated after it.
				if (_id == 0)
				{
					TryGetObjectIdFromLd(Entity.Name, NewObjectUid, out _id);
				}

				// Inside the lock, so a second import of the same UID finds this entry.
				ImportHelper.ProceedObjects.TryAdd(Uid, _id);
			});
		}

		public override bool IsObjectExists()
		{
			return TryGetObjectIdFromLd(Entity.Name, NewObjectUid, out var _);
		}
	}
}
