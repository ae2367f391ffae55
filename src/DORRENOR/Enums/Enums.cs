using System;
using System.CodeDom.Compiler;
using System.Xml.Serialization;

#pragma warning disable 1591

namespace VALRETRA.Common.Helpers.DORRENOR.Enums
{
    /// <summary>
    /// Режим обработки выгрузки/загрузки почтовых сообщений
    /// </summary>
    public enum MailImportExportMode
    {
        /// <summary>
        /// Только текущее сообщение
        /// </summary>
        SingleMail = 3,

        /// <summary>
        /// Только ветка сообщений
        /// </summary>
        MailNode = 2,

        /// <summary>
        /// Все сообщения
        /// </summary>
        AllMail = 1,
    }

    /// <summary>
    /// Режим обработка выгрузки/загрузки файлов почтового сообщения
    /// </summary>
    public enum FilesImportExportMode
    {
        /// <summary>
        /// Не выгружаются вложения письма
        /// </summary>
        None = 0,

        /// <summary>
        /// Все файлы
        /// </summary>
        AllFiles = 1,

        /// <summary>
        /// Только файлы почтового сообщения
        /// </summary>
        MessageFiles = 2,
    }

    /// <summary>
    /// Режим обработки выгрузки/загрузки операций документа
    /// </summary>
    public enum DocOperationsImportExportMode
    {
        /// <summary>
        /// Все операции
        /// </summary>
        AllOperations = 1,

        /// <summary>
        /// Только ДПО
        /// </summary>
        DPO = 2,
    }

    /// <summary>
    /// Режим обработки выгрузки/загрузки документов делопроизводства
    /// </summary>
    public enum SheafDocsImportExportMode
    {
        /// <summary>
        /// Карточки и файлы
        /// </summary>
        CardsAndFiles = 1,
    }
}

/// <summary>
/// Код состояния отказа в регистрации
/// </summary>
[Serializable]
[GeneratedCode("xsd", "4.8.3928.0")]
[XmlType(Namespace = "http://www.infpres.com/IEDMS")]
public enum reasonForRejection
{
    /// <summary>
    /// Не подлежит регистрации
    /// </summary>
    [XmlEnum("Не подлежит регистрации")]
    Неподлежитрегистрации = 0,

    /// <summary>
    /// Ошибка адресации
    /// </summary>
    [XmlEnum("Ошибка адресации")]
    Ошибкаадресации,

    /// <summary>
    /// Не указан корреспондент
    /// </summary>
    [XmlEnum("Не указан корреспондент")]
    Неуказанкорреспондент,

    /// <summary>
    /// Нет искового заявления
    /// </summary>
    [XmlEnum("Нет искового заявления")]
    Нетисковогозаявления,

    /// <summary>
    /// Отсутствует текст
    /// </summary>
    [XmlEnum("Отсутствует текст")]
    Отсутствуеттекст,

    /// <summary>
    /// Нет подписи
    /// </summary>
    [XmlEnum("Нет подписи")]
    Нетподписи,

    /// <summary>
    /// Приложение отсутствует
    /// </summary>
    [XmlEnum("Приложение отсутствует")]
    Приложениеотсутствует,

    /// <summary>
    /// Листаж приложения указан ошибочно
    /// </summary>
    [XmlEnum("Листаж приложения указан ошибочно")]
    Листажприложенияуказаношибочно,

    /// <summary>
    /// Несовпадение реквизитов приложения с приложенными документами
    /// </summary>
    [XmlEnum("Несовпадение реквизитов приложения с приложенными документами")]
    Несовпадениереквизитовприложениясприложеннымидокументами
}

/// <summary>
/// Тип уведомления
/// </summary>
[Serializable]
[GeneratedCode("xsd", "4.8.3928.0")]
[XmlType(Namespace = "http://www.infpres.com/IEDMS")]
public enum notificationType
{
    /// <summary>
    /// Зарегистрирован
    /// </summary>
    Зарегистрирован = 0,

    /// <summary>
    /// Отказано в регистрации
    /// </summary>
    [XmlEnum("Отказано в регистрации")]
    Отказановрегистрации,

    /// <summary>
    /// Назначен исполнитель
    /// </summary>
    [XmlEnum("Назначен исполнитель")]
    Назначенисполнитель,

    /// <summary>
    /// Доклад подготовлен
    /// </summary>
    [XmlEnum("Доклад подготовлен")]
    Докладподготовлен,

    /// <summary>
    /// Доклад направлен
    /// </summary>
    [XmlEnum("Доклад направлен")]
    Докладнаправлен,
    
    /// <summary>
    /// Исполнение
    /// </summary>
    Исполнение
}

/// <summary>
/// Тип сообщения (файла)
/// </summary>
[Serializable]
[GeneratedCode("xsd", "4.8.3928.0")]
[XmlType(Namespace = "http://www.infpres.com/IEDMS")]
public enum messageType
{
    /// <summary>
    /// Документ
    /// </summary>
    Документ = 0,

    /// <summary>
    /// Уведомление
    /// </summary>
    Уведомление = 1,

    /// <summary>
    /// Квитанция
    /// </summary>
    Квитанция = 2,
}

/// <summary>
/// Тип связанного документа
/// </summary>
[Serializable]
[GeneratedCode("xsd", "4.8.3928.0")]
[XmlType(Namespace = "http://www.infpres.com/IEDMS")]
public enum linkType
{
    /// <summary>
    /// В ответ на
    /// </summary>
    [XmlEnum("В ответ на")]
    Вответна = 0,

    /// <summary>
    /// Во исполнение
    /// </summary>
    [XmlEnum("Во исполнение")]
    Воисполнение,

    /// <summary>
    /// Документ-основание
    /// </summary>
    [XmlEnum("Документ-основание")]
    Документоснование,

    /// <summary>
    /// На №
    /// </summary>
    [XmlEnum("На №")]
    На,

    /// <summary>
    /// Ответ
    /// </summary>
    Ответ,

    /// <summary>
    /// Связан с
    /// </summary>
    [XmlEnum("Связан с")]
    Связанс,
}

/// <summary>
/// Тип файла
/// </summary>
[Serializable]
[GeneratedCode("xsd", "4.8.3928.0")]
[XmlType(Namespace = "http://www.infpres.com/IEDMS")]
public enum fileType
{
    pdf = 0,
    tif,
    doc,
    txt,
}

/// <summary>
/// Тип фвайла (группа файлов)
/// </summary>
[Serializable]
[GeneratedCode("xsd", "4.8.3928.0")]
[XmlType(Namespace = "http://www.infpres.com/IEDMS")]
public enum fileGroup
{
    /// <summary>
    /// Текст документа
    /// </summary>
    [XmlEnum("Текст документа")]
    Текстдокумента = 0,

    /// <summary>
    /// Текст приложения
    /// </summary>
    [XmlEnum("Текст приложения")]
    Текстприложения,
}
