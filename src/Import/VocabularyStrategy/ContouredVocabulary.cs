using System;
using VALRETRA.Common.Helpers.Import.VocabularyStrategy.Interfaces;
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.CommonTypes.ServerTypes;
using LanDocs.Common.Exchange.Script.Common;

namespace VALRETRA.Common.Helpers.Import.VocabularyStrategy
{
    /// <summary>
    /// Контурированный справочник. Значения привязаны к определенному контуру в RCC. 
    /// Для данного типа справочника допустимо только одновременное присутствие на целевой и исходной стороне. 
    /// </summary>
    /// <remarks>
    /// Примеры контурированных справочников
    /// 1) Пользователи
    /// 2) Организация
    /// </remarks>
    public class ContouredVocabulary : AbstractImportObject, IVocStrategy
    {
        /// <summary>
        /// Strategy for contoured books: an entry is only looked up by Uid in the target store,
        /// never created.
        /// </summary>
        public ContouredVocabulary(ExchangeObject vocabularyItem, ImportHelper importHelper) 
            : base(vocabularyItem, importHelper)
        {
        }

        public long Execute()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns whatever the lookup leaves in retVal; with no match that is expected to be 0,
        /// which RegisterRefs treats as not registered.
        /// </summary>
        public long ExecutePrimitive()
        {
            TryGetObjectIdFromLd(Entity.Name, Uid, out var retVal);
            return retVal;
        }
    }
}
