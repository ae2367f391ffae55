/*
 * Resolves the journal that a document references in a packet description. The constructor reads
 * the JournalID reference and falls back to ContainerID. If the value parses as a Guid, it looks
 * up description objects with that Uid. With exactly one match it sets both Uid and Name. With any
 * other count it sets only Uid, and a non-Guid value leaves both unset. Each failure path logs a
 * warning instead of throwing, so callers check HasValue.
 */
namespace VALRETRA.Common.Helpers
{
    using System;
    using System.Linq;

    using LanDocs.Common.Client.ApiInterfaces;
    using LanDocs.Common.Exchange.Script.Common;
    using LanDocs.Common.Exchange.Script.Common.Filters;
    using LanDocs.Common.Exchange.Script.Common.Interfaces;
    using LanDocs.Common.Exchange.Script.Executor.Interfaces;

    public class Journal
    {
        public string Name { get; }

        public Guid Uid { get; }

        /// <summary>
        /// Depends only on Name, so a journal whose Uid was parsed but whose object count was not 1
        /// still reports false.
        /// </summary>
        public bool HasValue => !string.IsNullOrEmpty(this.Name);

        public Journal(
            ExchangeObject documentObject,
            IDescriptionHelper helper,
            ILog log)
        {
            if (documentObject == null)
            {
                throw new System.ArgumentNullException(nameof(documentObject));
            }

            if (helper == null)
            {
                throw new System.ArgumentNullException(nameof(helper));
            }

            if (log == null)
            {
                throw new System.ArgumentNullException(nameof(log));
            }

            // A value from ContainerID is used only when JournalID is null or empty.
            string journalId = documentObject.Ref<string>("JournalID", log);
            if (string.IsNullOrEmpty(journalId))
            {
                journalId = documentObject.Ref<string>("ContainerID", log);
            }

            if (string.IsNullOrEmpty(journalId))
            {
                log.Warn($"Для документа [{documentObject.EntityName}/{documentObject.Uid}] в файле описания среди ссылочных полей не найден журнал");
                return;
            }

            if (Guid.TryParse(journalId, out var uid))
            {
                var journalObjects = helper.GetObjects(ObjectFilter.ByUid(uid));
                // Zero or several matches both land here: Uid keeps the parsed Guid and Name stays
                // null.
                if (journalObjects.Count != 1)
                {
                    this.Uid = uid;
                    log.Warn($"Среди объектов файла описания найдено {journalObjects.Count} объектов по идентификатору {uid}. Ожидалось - 1");
                    return;
                }

                var journalObject = journalObjects.Single();
                this.Name = journalObject.Plain<string>("Name", log);
                this.Uid = uid;
                return;
            }

            log.Warn($"Для документа [{documentObject.EntityName}/{documentObject.Uid}] в файле описания в ссылочном поле с именем JournalID указано значение {journalId}, не являющееся {typeof(Guid)}");

        }
    }
}
