namespace VALRETRA.Common.Helpers
{
    /// <summary>
    /// Константы обмена
    /// </summary>
    public static class Consts
    {
        public static class Attributes
        {
            public static class Child
            {
                /// <summary>
                /// Дочерний список операций (журнал событий) объекта
                /// </summary>
                public const string Logs = "LOGS";
            }
        }

        public static class Lists
        {
            /// <summary>
            /// Атрибуты, не участвующие в сравнении объекта пакета с объектом в базе
            /// </summary>
            public static readonly List<string> ActualityExcludedAttributes = new() { "ID", "UID", "JournalID", "LastEditDateTime" };

            /// <summary>
            /// Атрибуты, не передаваемые при обновлении объекта
            /// </summary>
            public static readonly List<string> UpdateExcludedAttributes = new() { "ID", "UID" };
        }
    }
}
