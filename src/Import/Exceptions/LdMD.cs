namespace VALRETRA.Common.Helpers.Import.Exceptions
{
    /// <summary>
    /// Имена сущностей метаданных Ландокс
    /// </summary>
    public static class LdMD
    {
        /// <summary>
        /// Элемент листа согласования документа
        /// </summary>
        public const string MD_DOC_APPROVAL = "DOCOPERATION";
    }
}
