/*
 * Holds the packet executor, description helper and import/export options passed to its
 * constructor, and stores them as given without null checks.
 */
using VALRETRA.Common.Helpers.DORRENOR;
using LanDocs.Common.Exchange.Script.Executor.Export;
using LanDocs.Common.Exchange.Script.Executor.Interfaces;

namespace VALRETRA.Common.Helpers.Export
{
	public class ExportHelper
	{
		public ExportHelper(ExportPacketExecutor executor, IDescriptionHelper descrHelper, ImportExportOptions options)
		{
			this.Executor = executor;
			this.DescrHelper = descrHelper;
			this.Options = options;
		}
		
		public ExportPacketExecutor Executor { get; }

		public IDescriptionHelper DescrHelper { get; }

		/// <summary>
		/// A public field rather than a get-only property, so callers can replace it after
		/// construction.
		/// </summary>
		public ImportExportOptions Options;
	}
}
