/*
 * XmlSerializer classes for a MEDO 2.2 communication message. The root communication holds a
 * header (source partner, message type, uid, creation time) and a flat Items array, whose entries
 * become document, files or notification elements according to their runtime type. A document
 * describes its participants through the shared anyone shape (region, organization, person,
 * department, post, contacts). A notification carries the common time, foundation, clause and
 * correspondent, and its concrete subclass picks one of six child element names. The created and
 * date values are written only when their companion Specified flags are also set.
 */
using System;
using System.Xml.Schema;
using System.Xml.Serialization;

#pragma warning disable 1591

// Классы формата МЭДО 2.2 (xdms): все элементы и атрибуты квалифицированы пространством имён
// http://www.infpres.com/IEDMS. Только члены, используемые XmlHelper.

/// <summary>
/// Корневой элемент пакета МЭДО 2.2
/// </summary>
[Serializable]
[XmlType(Namespace = "http://www.infpres.com/IEDMS")]
[XmlRoot(Namespace = "http://www.infpres.com/IEDMS", IsNullable = false)]
public class communication
{
    public communicationHeader header { get; set; }

    /// <summary>
    /// When writing, the runtime type of each entry picks its element name: document, files or
    /// notification. When reading, the element name picks the type. Entries must be instances of
    /// exactly these three types. They are written in array order.
    /// </summary>
    [XmlElement("document", typeof(document))]
    [XmlElement("files", typeof(communicationFiles))]
    [XmlElement("notification", typeof(messageNotification))]
    public object[] Items { get; set; }

    /// <summary>
    /// Form Qualified puts the attribute in the IEDMS namespace, so it is written with the
    /// namespace prefix. XML attributes are unqualified by default. The same holds for every
    /// qualified attribute below.
    /// </summary>
    [XmlAttribute(Form = XmlSchemaForm.Qualified, Namespace = "http://www.infpres.com/IEDMS")]
    public string version { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.infpres.com/IEDMS")]
public class communicationHeader
{
    public communicationPartner source { get; set; }

    [XmlAttribute(Form = XmlSchemaForm.Qualified, Namespace = "http://www.infpres.com/IEDMS")]
    public messageType type { get; set; }

    [XmlAttribute(Form = XmlSchemaForm.Qualified, Namespace = "http://www.infpres.com/IEDMS")]
    public string uid { get; set; }

    [XmlAttribute(Form = XmlSchemaForm.Qualified, Namespace = "http://www.infpres.com/IEDMS")]
    public DateTime created { get; set; }

    /// <summary>
    /// XmlSerializer writes created only when createdSpecified is true, so setting the time alone
    /// leaves the attribute out. XmlIgnore keeps the flag itself out of the XML.
    /// </summary>
    [XmlIgnore]
    public bool createdSpecified { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.infpres.com/IEDMS")]
public class communicationPartner
{
    public string organization { get; set; }

    [XmlAttribute(Form = XmlSchemaForm.Qualified, Namespace = "http://www.infpres.com/IEDMS")]
    public string uid { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.infpres.com/IEDMS")]
public class qualifiedValue
{
    /// <summary>
    /// XmlText makes Value the text content of the element itself. For example, a qualifiedValue
    /// with Value "X" held in organization is written as an organization element containing just X.
    /// </summary>
    [XmlText]
    public string Value { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.infpres.com/IEDMS")]
public class documentNumber
{
    public string number { get; set; }

    /// <summary>
    /// DataType date writes only the date part, in xs:date form, and drops the time of day.
    /// </summary>
    [XmlElement(DataType = "date")]
    public DateTime? date { get; set; }

    /// <summary>
    /// The date element is written only when dateSpecified is true, whatever date holds.
    /// </summary>
    [XmlIgnore]
    public bool dateSpecified { get; set; }
}

/// <summary>
/// Участник: регион, организация, лицо, подразделение, должность, контакты
/// </summary>
[Serializable]
[XmlType(Namespace = "http://www.infpres.com/IEDMS")]
[XmlInclude(typeof(addressee))]
[XmlInclude(typeof(signatory))]
[XmlInclude(typeof(correspondent))]
public class anyone
{
    /// <summary>
    /// Each member becomes a separate child element in declaration order, and a null member is left
    /// out of the output.
    /// </summary>
    public qualifiedValue region { get; set; }

    public qualifiedValue organization { get; set; }

    public qualifiedValue person { get; set; }

    public qualifiedValue department { get; set; }

    public qualifiedValue post { get; set; }

    public string contactInfo { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.infpres.com/IEDMS")]
public class addressee : anyone
{
}

[Serializable]
[XmlType(Namespace = "http://www.infpres.com/IEDMS")]
public class signatory : anyone
{
    /// <summary>
    /// signed is a non-nullable date with no Specified flag, so it is always written. Left unset,
    /// it carries the date of DateTime.MinValue.
    /// </summary>
    [XmlElement(DataType = "date")]
    public DateTime signed { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.infpres.com/IEDMS")]
public class correspondent : anyone
{
    public documentNumber num { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.infpres.com/IEDMS")]
public class documentReference
{
    /// <summary>
    /// These members repeat the anyone participant members without deriving from it, so a
    /// documentReference cannot stand where an anyone is expected. It adds a num element after
    /// them.
    /// </summary>
    public qualifiedValue region { get; set; }

    public qualifiedValue organization { get; set; }

    public qualifiedValue person { get; set; }

    public qualifiedValue department { get; set; }

    public qualifiedValue post { get; set; }

    public documentNumber num { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.infpres.com/IEDMS")]
public class documentClause
{
    public string designation { get; set; }

    public string text { get; set; }
}

/// <summary>
/// Документ пакета МЭДО 2.2
/// </summary>
[Serializable]
[XmlType(Namespace = "http://www.infpres.com/IEDMS")]
public class document
{
    public qualifiedValue kind { get; set; }

    public documentNumber num { get; set; }

    /// <summary>
    /// XmlArrayItem writes a signatories wrapper element holding one signatory element per entry. A
    /// null array leaves the wrapper out. addressees and correspondents below follow the same
    /// pattern.
    /// </summary>
    [XmlArrayItem("signatory", IsNullable = false)]
    public signatory[] signatories { get; set; }

    [XmlArrayItem("addressee", IsNullable = false)]
    public addressee[] addressees { get; set; }

    public string pages { get; set; }

    public string enclosuresPages { get; set; }

    public string annotation { get; set; }

    [XmlArrayItem("correspondent", IsNullable = false)]
    public correspondent[] correspondents { get; set; }

    [XmlAttribute(Form = XmlSchemaForm.Qualified, Namespace = "http://www.infpres.com/IEDMS")]
    public string uid { get; set; }

    [XmlAttribute(Form = XmlSchemaForm.Qualified, Namespace = "http://www.infpres.com/IEDMS")]
    public string id { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.infpres.com/IEDMS")]
public class communicationFiles
{
    /// <summary>
    /// With XmlElement instead of an array wrapper, each entry becomes its own file element
    /// directly inside files.
    /// </summary>
    [XmlElement("file")]
    public associatedFile[] file { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.infpres.com/IEDMS")]
public class associatedFile
{
    public fileGroup group { get; set; }

    public string description { get; set; }

    [XmlAttribute(Form = XmlSchemaForm.Qualified, Namespace = "http://www.infpres.com/IEDMS")]
    public string localName { get; set; }

    [XmlAttribute(Form = XmlSchemaForm.Qualified, Namespace = "http://www.infpres.com/IEDMS")]
    public string localId { get; set; }
}

/// <summary>
/// Уведомление МЭДО 2.2 (элемент notification)
/// </summary>
[Serializable]
[XmlType(Namespace = "http://www.infpres.com/IEDMS")]
public class messageNotification
{
    /// <summary>
    /// The runtime subclass of Item chooses which of the six element names is written, and on
    /// reading the element name chooses the subclass. A plain notification instance matches none of
    /// the names, so it cannot be written.
    /// </summary>
    [XmlElement("documentAccepted", typeof(messageNotificationDocumentAccepted))]
    [XmlElement("documentRefused", typeof(messageNotificationDocumentRefused))]
    [XmlElement("executorAssigned", typeof(messageNotificationExecutorAssigned))]
    [XmlElement("reportPrepared", typeof(messageNotificationReportPrepared))]
    [XmlElement("reportSent", typeof(messageNotificationReportSent))]
    [XmlElement("courseChanged", typeof(messageNotificationCourseChanged))]
    public notification Item { get; set; }

    public string comment { get; set; }

    [XmlAttribute(Form = XmlSchemaForm.Qualified, Namespace = "http://www.infpres.com/IEDMS")]
    public notificationType type { get; set; }

    [XmlAttribute(Form = XmlSchemaForm.Qualified, Namespace = "http://www.infpres.com/IEDMS")]
    public string uid { get; set; }

    [XmlAttribute(Form = XmlSchemaForm.Qualified, Namespace = "http://www.infpres.com/IEDMS")]
    public string id { get; set; }
}

/// <summary>
/// Общая часть всех видов уведомления
/// </summary>
[Serializable]
[XmlType(Namespace = "http://www.infpres.com/IEDMS")]
public class notification
{
    /// <summary>
    /// time has no Specified flag and no date DataType, so it is always written as a full dateTime,
    /// unlike the date-only elements.
    /// </summary>
    public DateTime time { get; set; }

    public documentReference foundation { get; set; }

    public documentClause clause { get; set; }

    /// <summary>
    /// Declared as addressee, so a notification's correspondent element has the addressee shape,
    /// not the correspondent class with its num member.
    /// </summary>
    public addressee correspondent { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.infpres.com/IEDMS")]
public class messageNotificationDocumentAccepted : notification
{
    public documentNumber num { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.infpres.com/IEDMS")]
public class messageNotificationDocumentRefused : notification
{
    public reasonForRejection reason { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.infpres.com/IEDMS")]
public class messageNotificationExecutorAssigned : notification
{
    public addressee secretary { get; set; }

    public addressee manager { get; set; }

    public addressee executor { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.infpres.com/IEDMS")]
public class messageNotificationReportPrepared : notification
{
    public signatory signatory { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.infpres.com/IEDMS")]
public class messageNotificationReportSent : notification
{
    public documentReference report { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.infpres.com/IEDMS")]
public class messageNotificationCourseChanged : notification
{
    public string courseText { get; set; }

    public documentReference reference { get; set; }
}
