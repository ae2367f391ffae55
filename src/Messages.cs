/*
 * Holds Russian message texts. Two of them are composite format strings whose {0} takes an ID or
 * Uid.
 */
namespace VALRETRA.Common.Helpers
{
    public class Messages
    {
        public const string JournalNotFound = "Журнал не найден. ID = {0}";

        public const string AutoRegistrationJournalIdNotFound = "Не найден ID журнала для авторегистрации входящих документов";

        public const string RootDepartmentNotFound = "Не найдено корневое подразделение получателя. Uid получателя: {0}.";
    }
}
