namespace VALRETRA.Common.Helpers.Import.VocabularyStrategy.Interfaces
{
    /// <summary>
    /// Стратегия загрузки элемента справочника, выбираемая по классу справочника
    /// </summary>
    public interface IVocStrategy
    {
        long Execute();

        /// <summary>
        /// Регистрация элемента справочника в целевом хранилище
        /// </summary>
        /// <returns>Идентификатор элемента справочника в целевом хранилище</returns>
        long ExecutePrimitive();
    }
}
