using System;
using System.Collections.Generic;
using VALRETRA.Common.Helpers.Import.VocabularyStrategy.Interfaces;
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.CommonTypes.ServerTypes;
using LanDocs.Common.Exchange.Script.Common;

namespace VALRETRA.Common.Helpers.Import.VocabularyStrategy
{
    /// <summary>
    /// Распределенный справочник. 
    /// Каждое значение в данном типе справочников принадлежит определенному домену.
    /// Внутридоменные системы видят только значения данного справочника, принадлежащие своему домену. 
    /// Однако, в целевой системе при импорте реплики также необходимо учесть интеграцию по дополнительному полю – домену справочника
    /// </summary>
    /// <remarks>
    /// Примеры распределенных справочников 
    /// 1) Кадры
    /// </remarks>
    public class DistributedVocabulary : AbstractImportObject, IVocStrategy
    {

        /// <summary>
        /// Strategy for distributed books: the entry is registered with DomainID as an additional
        /// matching field, so equal values in different domains stay separate records.
        /// </summary>
        public DistributedVocabulary(ExchangeObject vocabularyItem, ImportHelper importHelper) 
            : base(vocabularyItem, importHelper)
        {
        }

        public long Execute()
        {
            throw new NotSupportedException();
        }

        public long ExecutePrimitive()
        {
            // DomainID is passed as an additional field of the registration, alongside the
            // object's own fields.
            return RegisterPrimitive(new List<string> { "DomainID" });
        }
    }
}
