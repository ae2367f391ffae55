using System;
using System.Collections.Generic;
using VALRETRA.Common.Helpers.Import.VocabularyStrategy.Interfaces;
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.CommonTypes.ServerTypes;
using LanDocs.Common.Exchange.Script.Common;

namespace VALRETRA.Common.Helpers.Import.VocabularyStrategy
{
    /// <summary>
    /// Подчиненный централизованный справочник. 
    /// С таким типом справочников ситуации аналогичны типу контурированного справочника. 
    /// Однако, если в целевом домене ситуация по объекту отличается от присутствующей в исходном и присутствует изменение по объекту в качестве ведущего на целевой стороне, 
    /// то значение из исходного домена становится неактуальным ведущий справочник по умолчанию продолжает предоставлять значение ведущего.
    /// </summary>
    /// <remarks>
    /// Примеры подчиненных централизованных справочников может выступать 
    /// 1) Справочник контрагентов (организаций), значения его могут поставлять домены, входящие в ОЗ (в их интересах). 
    /// Значения, поставленные из ИС ЦС, являются ведущими. В случае если в целевом домене присутствует ведущее изменение по объекту, 
    /// то вне зависимости от того, каким образом был доставлен объект из внутридомена, 
    /// ведущим всегда продолжает оставаться состояние объекта, полученного из ИС ЦС.
    /// </remarks>
    public class SlaveCentralizedVocabulary : AbstractImportObject, IVocStrategy
    {
        /// <summary>
        /// Strategy for slave-centralized books: values from the main source are written, while
        /// values from other sources are only matched.
        /// </summary>
        public SlaveCentralizedVocabulary(ExchangeObject vocabularyItem, ImportHelper importHelper) 
            : base(vocabularyItem, importHelper)
        {
        }

        public long Execute()
        {
            throw new NotSupportedException();
        }

        public long ExecutePrimitive()
        {
            // The lookup runs for every sender, but its result is used only when the sender is not
            // the main source.
            TryGetObjectIdFromLd(Entity.Name, Uid, out var retVal);

            // Entries from the main source are registered with DomainID as an additional field, so
            // they can create or update the record. Entries from other senders only return the
            // looked-up Id.
            if (PacketData.Sender.Info.IsMain)
                return RegisterPrimitive(new List<string> { "DomainID" });

            return retVal;
        }
    }
}
