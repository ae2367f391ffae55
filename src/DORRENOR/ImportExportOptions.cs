using System.Collections.Generic;
using VALRETRA.Common.Helpers.DORRENOR.Enums;
using VALRETRA.Common.Helpers.Import.VocabularyStrategy.Interfaces;
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.CommonTypes.ServerTypes;

namespace VALRETRA.Common.Helpers.DORRENOR
{
    /// <summary>
    /// Import and export settings of one exchange source, together with the target domain and the
    /// reference-book options.
    /// </summary>
    public class ImportExportOptions
    {
        #region Для экспорта

        /// <summary>
        /// Способ экспорта файлов
        /// </summary>
        public FilesImportExportMode FilesExportMode { get; private set; }

        /// <summary>
        /// Настройки для экспорта справочников
        /// </summary>
        public List<VocOptions> VocOptions { get; }

        /// <summary>
        /// Экспорт всех версий файлов
        /// </summary>
        public bool IsExportAllVersions { get; private set; }

        /// <summary>
        /// Способ экспорта почтовых уведомлений, для экспорта пересылок
        /// </summary>
        public MailImportExportMode MailExportMode { get; private set; }

        /// <summary>
        /// Способ экспорта документов делопроизводства
        /// </summary>
        public SheafDocsImportExportMode ExportSheafDocsMode { get; private set; }

        /// <summary>
        /// Экспорт прав на файлы
        /// </summary>
        public bool IsExportFileRights { get; private set; }

        /// <summary>
        /// Способ экспорта операций с документами
        /// </summary>
        public DocOperationsImportExportMode ExportDocOperationsMode { get; private set; }

        /// <summary>
        /// Экспорт настроек регистрационной карточки у зарегистрированных документов
        /// </summary>
        public bool IsExportDocOptions { get; private set; }

        /// <summary>
        /// Экспорт информации о заданиях, связанных с документом
        /// </summary>
        public bool IsExportDocTasks { get; private set; }

        /// <summary>
        /// Экспорт информации об ЭП у документов
        /// </summary>
        public bool IsExportSign { get; private set; }

        /// <summary>
        /// Экспорт информации о РШК и РШД пересылок
        /// </summary>
        public bool IsExportRegStamps { get; private set; }
        #endregion

        #region Для импорта

        /// <summary>
        /// Способ импорта файлов
        /// </summary>
        public FilesImportExportMode FilesImportMode { get; private set; }

        /// <summary>
        /// Импорт всех версий
        /// </summary>
        public bool IsImportAllVersions { get; private set; }

        /// <summary>
        /// Способ импорта почтовых уведомлений, для импорта пересылок
        /// </summary>
        public MailImportExportMode MailImportMode { get; private set; }

        /// <summary>
        /// Способ импорта документов делопроизводства
        /// </summary>
        public SheafDocsImportExportMode ImportSheafDocsMode { get; private set; }

        /// <summary>
        /// Импорт прав на файлы
        /// </summary>
        public bool IsImportFileRights { get; private set; }

        /// <summary>
        /// Способ импорта операций с документами
        /// </summary>
        public DocOperationsImportExportMode ImportDocOperationsMode { get; private set; }

        /// <summary>
        /// Импорт настроек регистрационной карточки у зарегистрированных документов
        /// </summary>
        public bool IsImportDocOptions { get; private set; }

        /// <summary>
        /// Импорт информации о заданиях, связанных с документом
        /// </summary>
        public bool IsImportDocTasks { get; private set; }

        /// <summary>
        /// Импорт информации об ЭП у документов
        /// </summary>
        public bool IsImportSign { get; private set; }

        /// <summary>
        /// Импорт информации о РШК и РШД пересылок
        /// </summary>
        public bool IsImportRegStamps { get; private set; }
        #endregion

        private readonly IBusinessObject _source;

        /// <summary>
        /// Reads all settings from the source object immediately, so the source must be non-null.
        /// </summary>
        public ImportExportOptions(IBusinessObject source, long journalId, long domainId, List<VocOptions> vocOptions)
        {
            _source = source;
            DomainId = domainId;
            RegJournalId = journalId;
            VocOptions = vocOptions;
            Load();
        }

        /// <summary>
        /// Same as the full constructor but without a registration journal, so RegJournalId stays
        /// 0.
        /// </summary>
        public ImportExportOptions(IBusinessObject source, long domainId, List<VocOptions> vocOptions)
        {
            _source = source;
            DomainId = domainId;
            VocOptions = vocOptions;
            Load();
        }

        /// <summary>
        /// No source is given and Load is not called, so every mode and flag keeps its default:
        /// false, or the enum value for 0.
        /// </summary>
        public ImportExportOptions(long domainId, List<VocOptions> vocOptions)
        {
            DomainId = domainId;
            VocOptions = vocOptions;
        }

        private void Load()
        {
            // The settings group is loaded first, since every Attr call below reads from it.
            _source.LoadGeneric(GroupAttributes.ExportImportSettings);

            // Flags are stored as strings where "+" means enabled; any other value, including an
            // empty one, reads as false.
            IsExportAllVersions = _source.Attr<string>("IsExportAllVersions") == "+";
            // Modes are stored as integers and cast to the enum without a range check, so an
            // unknown number becomes an undefined enum value.
            MailExportMode = (MailImportExportMode)_source.Attr<int>("MailExportMode");
            ExportSheafDocsMode = (SheafDocsImportExportMode)_source.Attr<int>("ExportSheafDocsMode");
            IsExportFileRights = _source.Attr<string>("IsExportFileRights") == "+";
            ExportDocOperationsMode = (DocOperationsImportExportMode)_source.Attr<int>("ExportDocOperationsMode");
            IsExportDocOptions = _source.Attr<string>("IsExportDocOptions") == "+";
            IsExportDocTasks = _source.Attr<string>("IsExportDocTasks") == "+";
            IsExportSign = _source.Attr<string>("IsExportSign") == "+";
            IsExportRegStamps = _source.Attr<string>("IsExportRegStamps") == "+";
            // This attribute is named ExportFilesMode, while the property is FilesExportMode.
            FilesExportMode = (FilesImportExportMode)_source.Attr<int>("ExportFilesMode");

            IsImportAllVersions = _source.Attr<string>("IsImportAllVersions") == "+";
            MailImportMode = (MailImportExportMode)_source.Attr<int>("MailImportMode");
            ImportSheafDocsMode = (SheafDocsImportExportMode)_source.Attr<int>("ImportSheafDocsMode");
            IsImportFileRights = _source.Attr<string>("IsImportFileRights") == "+";
            ImportDocOperationsMode = (DocOperationsImportExportMode)_source.Attr<int>("ImportDocOperationsMode");
            IsImportDocOptions = _source.Attr<string>("IsImportDocOptions") == "+";
            IsImportDocTasks = _source.Attr<string>("IsImportDocTasks") == "+";
            IsImportSign = _source.Attr<string>("IsImportSign") == "+";
            IsImportRegStamps = _source.Attr<string>("IsImportRegStamps") == "+";
            // This attribute is named ImportFilesMode, while the property is FilesImportMode.
            FilesImportMode = (FilesImportExportMode)_source.Attr<int>("ImportFilesMode");
        }

        /// <summary>
        /// Идентификатор домена по умолчанию
        /// </summary>
        /// <remarks>
        /// Заполнять домен идентификатором домена по умолчанию при импорте 
        /// для объектов не имеющих атрибут TDomainID 
        /// </remarks>
        public long DefaultDomainId { get; set; }

        /// <summary>
        /// Идентификатор домена назначения
        /// </summary>
        public long DomainId { get; }

        /// <summary>
        /// ИД документа журнала регистрации в БД
        /// </summary>
        public long RegJournalId { get; }
    }

    /// <summary>
    /// Per-entity-type options for a reference book: which class it belongs to, and whether
    /// existing records must not be updated during import.
    /// </summary>
    public class VocOptions
    {
        public VocOptions(string objectTypeName, VocClass @class, bool isSkipUpdate)
        {
            Class = @class;
            ObjectTypeName = objectTypeName;
            IsSkipUpdate = isSkipUpdate;
        }

        public VocClass Class { get; }
        public string ObjectTypeName { get; }
        public bool IsSkipUpdate { get; }

    }
}
