/*
 * Strategy for master centralized vocabulary entries: it only matches an entry with an object
 * already present in the target store, by entity name and Uid, and never creates or updates one.
 * Execute is not supported.
 */
using System;
using VALRETRA.Common.Helpers.Import.VocabularyStrategy.Interfaces;
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.CommonTypes.ServerTypes;
using LanDocs.Common.Exchange.Script.Common;

namespace VALRETRA.Common.Helpers.Import.VocabularyStrategy
{
    /// <summary>
    /// Ведущий централизованный справочник. 
    /// Элемент справочника только сопоставляется с уже существующим объектом в целевом хранилище.
    /// </summary>
    public class MasterCentralizedVocabulary : AbstractImportObject, IVocStrategy
    {
        public MasterCentralizedVocabulary(ExchangeObject vocabularyItem, ImportHelper importHelper) 
            : base(vocabularyItem, importHelper)
        {
        }

        public long Execute()
        {
            throw new NotSupportedException();
        }

        public long ExecutePrimitive()
        {
            // The lookup's boolean result is ignored, and the out value is returned as it is.
            TryGetObjectIdFromLd(Entity.Name, Uid, out var retVal);
            return retVal;
        }
    }
}
