using System;
using System.Linq;
using VALRETRA.Common.Helpers.Import.VocabularyStrategy.Interfaces;
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.CommonTypes.ServerTypes;
using LanDocs.Common.Exchange.Script.Common;

namespace VALRETRA.Common.Helpers.Import.VocabularyStrategy
{
    /// <summary>
    /// Доменированный справочник. 
    /// Здесь также, как и в распределенном типе справочников, каждый домен видит свои значения. 
    /// Однако, если в целевой среде отсутствует какое либо значение из данного справочника, 
    /// необходимо провести интеграцию по дополнительному полю – домену справочника с учетом целевого домена. 
    /// </summary>
    /// <remarks>
    /// Примеры доменированных справочников 
    /// 1) Подразделения 
    /// 2) Должности.
    /// </remarks>
    public class DomainedVocabulary : AbstractImportObject , IVocStrategy
    {
        /// <summary>
        /// Strategy for domained books: the entry is re-bound to the target domain before it is
        /// matched or created.
        /// </summary>
        public DomainedVocabulary(ExchangeObject vocabularyItem, ImportHelper importHelper) 
            : base(vocabularyItem, importHelper)
        {
        }

        public long Execute()
        {
            throw new NotSupportedException();
        }

        public long ExecutePrimitive()
        {
            // DomainID is set to the target domain whether or not the incoming entry carried one,
            // so the record always lands in the target domain.
            var domainIdField = CurrentObject.Fields.FirstOrDefault(f => f.Name.Equals("DomainID"));
            if (domainIdField != null)
                domainIdField.Value = Options.DomainId;
            else
                CurrentObject.Fields.Add(new ExchangeObjectField{Name = "DomainID", Value = Options.DomainId});

            var so = new SimpleMapableImportObject(CurrentObject, this.ImportHelper);
            // Looks for an earlier mapping of the original Uid within the target domain, falling
            // back to the entry's own Uid. With no mapping, a new Guid is used, so a fresh record
            // is created rather than overwriting the source domain's one.
            so.NewObjectUid = GetMappedObjectByOriginalUid(so.OriginalUid ?? so.Uid, Options.DomainId) ?? Guid.NewGuid();

            var id = so.RegisterPrimitive();
            // The mapping is written once the entry is registered, so a later delivery finds it.
            if (id != 0)
                Map(so.OriginalUid ?? so.Uid, so.NewObjectUid.Value, Options.DomainId);
            return id;
        }


    }
}
