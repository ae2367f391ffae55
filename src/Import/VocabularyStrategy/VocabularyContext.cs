/*
 * Holds an IVocStrategy and passes Execute through to it.
 */
using VALRETRA.Common.Helpers.Import.VocabularyStrategy.Interfaces;

namespace VALRETRA.Common.Helpers.Import.VocabularyStrategy
{
    public class VocabularyContext
    {
        private readonly IVocStrategy _strategy;

        public VocabularyContext(VocClass vocClass, LanDocs.Common.Exchange.Script.Common.ExchangeObject vocabularyItem, LanDocs.BusinessObjects.Interfaces.IObjectList vocabularyList, Environment environment)
        {
        }

        public long Execute()
        {
            // Returns the held strategy's result unchanged.
            return _strategy.Execute();
        }
    }
}
