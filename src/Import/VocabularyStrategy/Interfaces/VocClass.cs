namespace VALRETRA.Common.Helpers.Import.VocabularyStrategy.Interfaces
{
    /// <summary>
    /// Класс справочника (значение поля Class в DORRENOR_LDEXCHANGE_LDVOCTYPE)
    /// </summary>
    public enum VocClass
    {
        /// <summary>
        /// Контурированный справочник
        /// </summary>
        Contoured = 1,

        /// <summary>
        /// Распределенный справочник
        /// </summary>
        Distributed = 2,

        /// <summary>
        /// Доменированный справочник
        /// </summary>
        Domained = 3,

        /// <summary>
        /// Ведущий централизованный справочник
        /// </summary>
        MasterCentralized = 4,

        /// <summary>
        /// Подчиненный централизованный справочник
        /// </summary>
        SlaveCentralized = 5,
    }
}
