using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.Common.Client.ApiInterfaces;
using LanDocs.Common.Exchange.Enums;
using LanDocs.Common.Exchange.Filters.Abonent;
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Exchange.Script.Common.Filters;
using LanDocs.Common.Exchange.Script.Common.Interfaces;
using LanDocs.Common.Exchange.Script.Executor.Interfaces;
using LanDocs.Common.Objects;
using LanDocs.CommonTypes.ServerTypes;
using LanDocs.Repository;
using LanDocs.Repository.Interfaces;

namespace VALRETRA.Common.Helpers
{
    public class XmlHelper
    {
        private readonly IObjectManager _objectManager;
        private readonly IApplicationInteropService _interopService;
        private readonly Func<string, long, IIdentifiableBusinessObject> _getObject;
        private readonly IRepository _repository;
        private readonly IExchangeData _service;
        private readonly ILog _logger;

        public static XNamespace MedoNs = "http://www.infpres.com/IEDMS";
        public static XNamespace PsoNs = "http://landocs.ru/ExchangeSystem";
        
        public XmlHelper(IExchangeScriptHost parent)
        {
            _objectManager = parent.ObjectManager;
            _interopService = parent.InteropService;
            _getObject = parent.GetReadOnlyObject;
            _repository = parent.Repository;
            _service = parent.ExchangeService;
            _logger = parent.Logger;
        }

        static XmlHelper()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
        public static XDocument GetUtf8Xml(Stream stream)
        {
            var doc = XDocument.Load(stream);
            using (var writer = new Extenders.Utf8StringWriter(new StringBuilder()))
            {
                doc.Save(writer);
                return XDocument.Parse(writer.ToString());
            }
        }

        public static string GetUtf8FileText(Stream stream)
        {
            using(stream)
            using (var sr = new StreamReader(stream, Encoding.GetEncoding("windows-1251")))
            {
                return sr.ReadToEnd();
            }
        }
        public ExchangePacketAbonentData ConvertMedo22ToLd3(IDescriptionHelper helper, IEnvelopeHelper envHelper, TransportPacket data)
        {
            XDocument doc = data.Document;
            var source = doc.CreateReader();
            var serializer = new XmlSerializer(typeof(communication));
            var communication = (communication)serializer.Deserialize(source);
            ExchangePacketAbonentData packetData;
            
            if (communication.header.type == messageType.Документ)
            {
                packetData = Medo22DocumentToLd3(helper, data, communication);
            }
            else
            {
                var notification = communication.Items?.OfType<messageNotification>().FirstOrDefault() ??
                                   throw new ArgumentException("В пакете МЭДО22 не найдено уведомление");
                switch (notification.type)
                {
                    case notificationType.Зарегистрирован:
                        packetData = Medo22AcceptedToLd3(helper, data, communication);
                        break;
                    case notificationType.Отказановрегистрации:
                        packetData = Medo22RefusedToLd3(helper, data, communication);
                        break;
                    case notificationType.Назначенисполнитель:
                        packetData = Medo22AssignedToLd3(helper, data, communication);
                        break;
                    case notificationType.Докладподготовлен:
                        packetData = Medo22PreparedToLd3(helper, data, communication);
                        break;
                    case notificationType.Докладнаправлен:
                        packetData = Medo22SentToLd3(helper, data, communication);
                        break;
                    case notificationType.Исполнение:
                        packetData = Medo22ExecutionToLd3(helper, data, communication);
                        break;
                    default:
                        throw new ArgumentException("Тип уведомления МЭДО22 не опознан");
                }
            }

            helper.AddHeaderParameter("ReceiverDepartment", _objectManager.GetOptionValue("Medo22LocalDepUid").ToLower());
            helper.AddHeaderParameter("SenderDepartment",
                _service.GetAbonent(AbonentFilter.UidFilter(envHelper.Sender.Uid)).Receivers.FirstOrDefault()?.Uid.ToString());
            packetData.Document = helper.Document;
            packetData.PacketType = PacketKind.OutgoingDocs;
            packetData.Tag = "Outgoing docs";
            packetData.Files = data.Files;
            packetData.Priority = 5;
            packetData.PacketUid = Guid.Parse(communication.header.uid);
            packetData.Sender = _service.GetAbonent(AbonentFilter.UidFilter(envHelper.Sender.Uid)).Abonent;
            packetData.Abonents = new List<LanDocs.Common.Exchange.DataContracts.AbonentData>() {_service.GetCurrentAbonent().Abonent};
            return packetData;
        }

        public ExchangePacketAbonentData Medo22ExecutionToLd3(IDescriptionHelper helper, TransportPacket data, communication communication)
        {
            var packetData = new ExchangePacketAbonentData();
            var journalEntity = _repository.GetEntity("DOCUMENT_3237");
            var notification =
                communication.Items.OfType<messageNotification>().FirstOrDefault() ??
                throw new ArgumentException("В пакете МЭДО22 не найден узел уведомления");
            var notificationItem = notification.Item as messageNotificationCourseChanged ??
                                   throw new ArgumentException("В пакете МЭДО22 не найден узел уведомления");

            var notificationUid = Guid.Parse(notification.uid);
            var regNumber = notificationItem?.foundation.num.number;
            var regDate =
                notificationItem?.foundation?.num?.date ??
                throw new ArgumentException("В пакете МЭДО22 не найдена дата документа-основания");
            var docUid = GetDocumentUid(regNumber, regDate);
            var employee = _objectManager.Vocabularies["USERS"].Eq("Name", notificationItem.reference?.person?.Value).FirstOrDefault();
            helper.AddObject(new ExchangeObject
            {
                EntityName = journalEntity.Name,
                Uid = notificationUid,
                Fields = new List<ExchangeObjectField>
                {
                    new ExchangeObjectField { Name = "UID", Value = notification.uid, OwnerEntityName = "DOCUMENT" },
                    new ExchangeObjectField { Name = "Clause_Designation", Value = notificationItem?.clause?.designation },
                    new ExchangeObjectField { Name = "Clause_Text", Value = notificationItem?.clause?.text },
                    new ExchangeObjectField { Name = "Reference_Number", Value = notificationItem?.reference?.num?.number },
                    new ExchangeObjectField { Name = "Reference_Date", Value = notificationItem?.reference?.num?.date?.ToString("yyyy-MM-ddTHH:mm:ss") },
                    new ExchangeObjectField { Name = "ReferencePerson", Value = notificationItem?.reference?.person?.Value },
                    new ExchangeObjectField { Name = "ReferencePost", Value = notificationItem?.reference?.post?.Value },
                    new ExchangeObjectField { Name = "ReferenceOrganization", Value = notificationItem?.reference?.organization?.Value },
                    new ExchangeObjectField { Name = "ReferenceDepartment", Value = notificationItem?.reference?.department?.Value },
                    new ExchangeObjectField { Name = "ReferenceRegion", Value = notificationItem?.reference?.region?.Value },
                    new ExchangeObjectField { Name = "Course_Text", Value = notificationItem?.courseText },
                }.Where(f => f.Value != null).ToList(),
                References = new List<ExchangeObjectReferenceField>
                {
                    new ExchangeObjectReferenceField { Name = "JournalID", Value = _objectManager.GetOptionValue("Medo22ExecJournalUID"), OwnerEntityName = "DOCUMENT", EntityName = "ABSTRACTJOURNAL" },
                    new ExchangeObjectReferenceField { Name = "REFERENCE", Value = employee?.Attr<string>("UID", true), EntityName = "USER" },
                }.Where(f => f.Value != null).ToList()
            });
            helper.AddObject(new ExchangeObject
            {
                Uid = Guid.NewGuid(),
                EntityName = "DOCUMENTSHEAF",
                References = new List<ExchangeObjectReferenceField>
                {
                    new ExchangeObjectReferenceField { Name = "ChildID", Value = docUid, EntityName = "DOCUMENT", OwnerEntityName = "SHEAF" },
                    new ExchangeObjectReferenceField { Name = "ParentID", Value = notificationUid, EntityName = "DOCUMENT", OwnerEntityName = "SHEAF" },
                    new ExchangeObjectReferenceField { Name = "SheafTypeID", Value = "16712a8a-51c1-419a-ad43-e231bced5d3b", EntityName = "DOCUMENTSHEAFTYPE", OwnerEntityName = "DOCUMENTSHEAF" }
                }
            });
            helper.AddObject(new ExchangeObject { Uid = docUid, EntityName = "DOCUMENT" });
            helper.AddHeaderParameter("MainObject", notificationUid.ToString());
            return packetData;
        }

        public ExchangePacketAbonentData Medo22SentToLd3(IDescriptionHelper helper, TransportPacket data, communication communication)
        {
            var packetData = new ExchangePacketAbonentData();
            var journalEntity = _repository.GetEntity("DOCUMENT_3235");
            var notification = communication.Items.OfType<messageNotification>().FirstOrDefault() ?? throw new ArgumentException("В пакете МЭДО22 не найден узел документа");
            var notificationItem = notification.Item as messageNotificationReportSent ??
                                   throw new ArgumentException("В пакете МЭДО22 не найден узел уведомления");

            var notificationUid = Guid.Parse(notification.uid);
            var regNumber = notificationItem?.foundation.num.number;
            var regDate = notificationItem?.foundation?.num?.date ?? throw new ArgumentException("В пакете МЭДО22 не найдена дата документа-основания");
            var docUid = GetDocumentUid(regNumber, regDate);
            var employee = _objectManager.Vocabularies["USERS"].Eq("Name", notificationItem.report?.person?.Value).FirstOrDefault();
            helper.AddObject(new ExchangeObject
            {
                EntityName = journalEntity.Name,
                Uid = notificationUid,
                Fields = new List<ExchangeObjectField>
                {
                    new ExchangeObjectField { Name = "UID", Value = notification.uid, OwnerEntityName = "DOCUMENT" },
                    new ExchangeObjectField { Name = "Clause_Designation", Value = notificationItem?.clause?.designation },
                    new ExchangeObjectField { Name = "Clause_Text", Value = notificationItem?.clause?.text },
                    new ExchangeObjectField { Name = "OrgSender", Value = communication.header.source.organization },
                    new ExchangeObjectField { Name = "OrgReceiver", Value = notificationItem?.correspondent?.organization?.Value },
                    new ExchangeObjectField { Name = "Report_Number", Value = notificationItem?.report?.num?.number },
                    new ExchangeObjectField { Name = "Report_Date", Value = notificationItem?.report?.num?.date?.ToString("yyyy-MM-ddTHH:mm:ss") },
                    new ExchangeObjectField { Name = "ReportPerson", Value = notificationItem?.report?.person?.Value },
                    new ExchangeObjectField { Name = "ReportPost", Value = notificationItem?.report?.post?.Value },
                    new ExchangeObjectField { Name = "ReportOrganization", Value = notificationItem?.report?.organization?.Value },
                    new ExchangeObjectField { Name = "ReportDepartment", Value = notificationItem?.report?.department?.Value },
                    new ExchangeObjectField { Name = "ReportRegion", Value = notificationItem?.report?.region?.Value },
                }.Where(f => f.Value != null).ToList(),
                References = new List<ExchangeObjectReferenceField>
                {
                    new ExchangeObjectReferenceField { Name = "JournalID", Value = _objectManager.GetOptionValue("Medo22SentJournalUID"), OwnerEntityName = "DOCUMENT", EntityName = "ABSTRACTJOURNAL" },
                    new ExchangeObjectReferenceField { Name = "REPORT", Value = employee?.Attr<string>("UID", true), EntityName = "USER" },
                }.Where(f => f.Value != null).ToList()
            });
            helper.AddObject(new ExchangeObject
            {
                Uid = Guid.NewGuid(),
                EntityName = "DOCUMENTSHEAF",
                References = new List<ExchangeObjectReferenceField>
                {
                    new ExchangeObjectReferenceField { Name = "ChildID", Value = docUid, EntityName = "DOCUMENT", OwnerEntityName = "SHEAF" },
                    new ExchangeObjectReferenceField { Name = "ParentID", Value = notificationUid, EntityName = "DOCUMENT", OwnerEntityName = "SHEAF" },
                    new ExchangeObjectReferenceField { Name = "SheafTypeID", Value = "16712a8a-51c1-419a-ad43-e231bced5d3b", EntityName = "DOCUMENTSHEAFTYPE", OwnerEntityName = "DOCUMENTSHEAF" }
                }
            });
            helper.AddObject(new ExchangeObject { Uid = docUid, EntityName = "DOCUMENT" });
            helper.AddHeaderParameter("MainObject", notificationUid.ToString());
            return packetData;
        }

        public ExchangePacketAbonentData Medo22PreparedToLd3(IDescriptionHelper helper, TransportPacket data, communication communication)
        {
            var packetData = new ExchangePacketAbonentData();
            var journalEntity = _repository.GetEntity("DOCUMENT_3233");
            var notification =
                communication.Items.OfType<messageNotification>().FirstOrDefault() ??
                throw new ArgumentException("В пакете МЭДО22 не найден узел документа");
            var notificationItem = notification.Item as messageNotificationReportPrepared;

            var notificationUid = Guid.Parse(notification.uid);
            var regNumber = notificationItem?.foundation.num.number;
            var regDate = notificationItem?.foundation.num?.date;
            var docUid = GetDocumentUid(regNumber, regDate.Value);
            var employee =
                _objectManager.Vocabularies["USERS"].Eq("Name", notificationItem.signatory.person.Value)
                    .FirstOrDefault();
            helper.AddObject(new ExchangeObject
            {
                EntityName = journalEntity.Name,
                Uid = notificationUid,
                Fields = new List<ExchangeObjectField>
                {
                    new ExchangeObjectField
                    {
                        Name = "UID", Value = notification.uid,
                        OwnerEntityName = "DOCUMENT",
                    },
                    new ExchangeObjectField { Name = "Clause_Designation", Value = notificationItem?.clause?.designation },
                    new ExchangeObjectField { Name = "Clause_Text", Value = notificationItem?.clause?.text},
                    new ExchangeObjectField { Name = "Prepared_RegDate", Value = notificationItem?.signatory?.signed.ToString("yyyy-MM-ddTHH:mm:ss") },
                    new ExchangeObjectField { Name = "SignatoryPerson", Value = notificationItem?.signatory?.person?.Value },
                    new ExchangeObjectField { Name = "SignatoryPost", Value = notificationItem?.signatory?.post?.Value },
                    new ExchangeObjectField { Name = "SignatoryOrganization", Value = notificationItem?.signatory?.organization?.Value },
                    new ExchangeObjectField { Name = "SignatoryDepartment", Value = notificationItem?.signatory?.department?.Value },
                    new ExchangeObjectField { Name = "SignatoryRegion", Value = notificationItem?.signatory?.region?.Value },
                    new ExchangeObjectField{ Name = "SignatoryContactInfo", Value = notificationItem?.signatory?.contactInfo },
                }.Where(f => f.Value != null).ToList(),
                References = new List<ExchangeObjectReferenceField>
                {

                    new ExchangeObjectReferenceField { Name = "JournalID", Value = _objectManager.GetOptionValue("Medo22PreparedJournalUID"), OwnerEntityName = "DOCUMENT", EntityName = "ABSTRACTJOURNAL" },
                    new ExchangeObjectReferenceField { Name = "SIGNATORY", Value = employee?.Attr<string>("UID", true), EntityName = "USER" },
                }.Where(f => f.Value != null).ToList()
            });
            helper.AddObject(new ExchangeObject
            {
                Uid = Guid.NewGuid(),
                EntityName = "DOCUMENTSHEAF",
                References = new List<ExchangeObjectReferenceField>
            {
                new ExchangeObjectReferenceField { Name = "ChildID", Value = docUid, EntityName = "DOCUMENT", OwnerEntityName = "SHEAF" },
                new ExchangeObjectReferenceField { Name = "ParentID", Value = notificationUid, EntityName = "DOCUMENT", OwnerEntityName = "SHEAF" },
                new ExchangeObjectReferenceField { Name = "SheafTypeID", Value = "16712a8a-51c1-419a-ad43-e231bced5d3b", EntityName = "DOCUMENTSHEAFTYPE", OwnerEntityName = "DOCUMENTSHEAF" }
            }
            });
            helper.AddObject(new ExchangeObject { Uid = docUid, EntityName = "DOCUMENT" });
            helper.AddHeaderParameter("MainObject", notificationUid.ToString());
            return packetData;
        }

        public ExchangePacketAbonentData Medo22AssignedToLd3(IDescriptionHelper helper, TransportPacket data, communication communication)
        {
            var packetData = new ExchangePacketAbonentData();
            var journalEntity = _repository.GetEntity("DOCUMENT_3231");
            var notification =
                communication.Items.OfType<messageNotification>().FirstOrDefault() ??
                throw new ArgumentException("В пакете МЭДО22 не найден узел документа");
            var notificationItem = notification.Item as messageNotificationExecutorAssigned;

            var notificationUid = Guid.Parse(notification.uid);
            var docUid = GetDocumentUid(notificationItem.foundation.num.number, notificationItem.foundation.num.date.Value);
            var executor =
                _objectManager.Vocabularies["USERS"].Eq("Name", notificationItem.executor.person.Value)
                    .FirstOrDefault();
            var secretary =
                _objectManager.Vocabularies["USERS"].Eq("Name", notificationItem.secretary.person.Value)
                    .FirstOrDefault();
            var manager =
                _objectManager.Vocabularies["USERS"].Eq("Name", notificationItem.manager.person.Value).FirstOrDefault();
            helper.AddObject(new ExchangeObject
            {
                EntityName = journalEntity.Name,
                Uid = notificationUid,
                Fields = new List<ExchangeObjectField>
                {
                    new ExchangeObjectField
                    {
                        Name = "UID", Value = notification.uid,
                        OwnerEntityName = "DOCUMENT",
                    },
                    new ExchangeObjectField { Name = "Clause_Designation", Value = notification.Item.clause?.designation },
                    new ExchangeObjectField { Name = "Clause_Text", Value = notification.Item.clause?.text },
                    new ExchangeObjectField { Name = "ExecutorPerson", Value = notificationItem.executor?.person?.Value },
                    new ExchangeObjectField { Name = "ExecutorPost", Value = notificationItem.executor?.post?.Value },
                    new ExchangeObjectField
                    {
                        Name = "ExecutorOrganization", Value = notificationItem.executor?.organization?.Value
                    },
                    new ExchangeObjectField
                    {
                        Name = "ExecutorDepartment", Value = notificationItem.executor?.department?.Value
                    },
                    new ExchangeObjectField { Name = "ExecutorRegion", Value = notificationItem.executor?.region?.Value },
                    new ExchangeObjectField { Name = "ExecutorContactInfo", Value = notificationItem.executor?.contactInfo },
                    new ExchangeObjectField { Name = "SecretaryPerson", Value = notificationItem.secretary?.person?.Value },
                    new ExchangeObjectField { Name = "SecretaryPost", Value = notificationItem.secretary?.post?.Value },
                    new ExchangeObjectField
                    {
                        Name = "SecretaryOrganization", Value = notificationItem.secretary?.organization?.Value
                    },
                    new ExchangeObjectField
                    {
                        Name = "SecretaryDepartment", Value = notificationItem.secretary?.department?.Value
                    },
                    new ExchangeObjectField { Name = "SecretaryRegion", Value = notificationItem.secretary?.region?.Value },
                    new ExchangeObjectField { Name = "SecretaryContactInfo", Value = notificationItem.secretary?.contactInfo },
                    new ExchangeObjectField { Name = "ManagerPerson", Value = notificationItem.manager?.person?.Value },
                    new ExchangeObjectField { Name = "ManagerPost", Value = notificationItem.manager?.post?.Value },
                    new ExchangeObjectField { Name = "ManagerOrganization", Value = notificationItem.manager?.organization?.Value },
                    new ExchangeObjectField { Name = "ManagerDepartment", Value = notificationItem.manager?.department?.Value },
                    new ExchangeObjectField { Name = "ManagerRegion", Value = notificationItem.manager?.region?.Value },
                    new ExchangeObjectField { Name = "ManagerContactInfo", Value = notificationItem.manager?.contactInfo },
                }.Where(f => f.Value != null).ToList(),
                References = new List<ExchangeObjectReferenceField>
                {

                    new ExchangeObjectReferenceField { Name = "JournalID", Value = _objectManager.GetOptionValue("Medo22AssignedJournalUID"), OwnerEntityName = "DOCUMENT", EntityName = "ABSTRACTJOURNAL" },
                    new ExchangeObjectReferenceField { Name = "EXECUTOR", Value = executor?.Attr<string>("UID", true), EntityName = "USER" },
                    new ExchangeObjectReferenceField { Name = "SECRETARY", Value = secretary?.Attr<string>("UID", true), EntityName = "USER" },
                    new ExchangeObjectReferenceField { Name = "MANAGER", Value = manager?.Attr<string>("UID", true), EntityName = "USER" },
                }.Where(f => f.Value != null).ToList()
            });
            helper.AddObject(new ExchangeObject
            {
                Uid = Guid.NewGuid(),
                EntityName = "DOCUMENTSHEAF",
                References = new List<ExchangeObjectReferenceField>
                {
                    new ExchangeObjectReferenceField { Name = "ChildID", Value = docUid, EntityName = "DOCUMENT", OwnerEntityName = "SHEAF" },
                    new ExchangeObjectReferenceField { Name = "ParentID", Value = notificationUid, EntityName = "DOCUMENT", OwnerEntityName = "SHEAF" },
                    new ExchangeObjectReferenceField { Name = "SheafTypeID", Value = "16712a8a-51c1-419a-ad43-e231bced5d3b", EntityName = "DOCUMENTSHEAFTYPE", OwnerEntityName = "DOCUMENTSHEAF" }
                }
            });
            helper.AddObject(new ExchangeObject { Uid = docUid, EntityName = "DOCUMENT" });
            helper.AddHeaderParameter("MainObject", notificationUid.ToString());
            return packetData;
        }

        public ExchangePacketAbonentData Medo22RefusedToLd3(IDescriptionHelper helper, TransportPacket data, communication communication)
        {
            var packetData = new ExchangePacketAbonentData();
            var journalEntity = _repository.GetEntity("DOCUMENT_3229");
            var notification =
                communication.Items.OfType<messageNotification>().FirstOrDefault() ??
                throw new ArgumentException("В пакете МЭДО22 не найден узел документа");
            var refusedItem = notification.Item as messageNotificationDocumentRefused;

            var notificationUid = Guid.Parse(notification.uid);
            var docUid = GetDocumentUid(refusedItem.foundation.num.number, refusedItem.foundation.num.date.Value);
            var reasonText =
                _objectManager.Vocabularies["DORRENOR_ReasonTextMEDOS"].FirstOrDefault(r =>
                    r.Attr<string>("Name", true).Trim().Replace(" ", "").ToLower() == refusedItem.reason.ToString().ToLower()) ?? throw new ArgumentException(
                    $"В справочнике DORRENOR_REASONTEXTMEDO нет записи для {refusedItem.reason}");

            helper.AddObject(new ExchangeObject
            {
                EntityName = journalEntity.Name,
                Uid = notificationUid,
                Fields = new List<ExchangeObjectField>
                {
                    new ExchangeObjectField
                    {
                        Name = "UID", Value = notification.uid,
                        OwnerEntityName = "DOCUMENT",
                    },
                    new ExchangeObjectField { Name = "Comment", Value = notification.comment },
                    new ExchangeObjectField
                    {
                        Name = "ReasonText", Value = reasonText.Attr<string>("Name", true),
                        OwnerEntityName = journalEntity.Name,
                    },
                    new ExchangeObjectField
                    {
                        Name = "OrgReceiver", Value = refusedItem.foundation.organization?.Value,
                        OwnerEntityName = journalEntity.Name,
                    },
                    new ExchangeObjectField
                    {
                        Name = "OrgSender", Value = communication.header.source.organization,
                        OwnerEntityName = journalEntity.Name,
                    },
                }.Where(f => f.Value != null).ToList(),
                References = new List<ExchangeObjectReferenceField>
                {
                    new ExchangeObjectReferenceField { Name = "JournalID", Value = _objectManager.GetOptionValue("Medo22RefusedJournalUID"), OwnerEntityName = "DOCUMENT", EntityName = "ABSTRACTJOURNAL" },
                    new ExchangeObjectReferenceField { Name = "REASONTEXT0", Value = reasonText.Attr<string>("UID", true) }
                }
            });
            helper.AddObject(new ExchangeObject
            {
                Uid = Guid.NewGuid(),
                EntityName = "DOCUMENTSHEAF",
                References = new List<ExchangeObjectReferenceField>
                {
                    new ExchangeObjectReferenceField { Name = "ChildID", Value = docUid, EntityName = "DOCUMENT", OwnerEntityName = "SHEAF" },
                    new ExchangeObjectReferenceField { Name = "ParentID", Value = notificationUid, EntityName = "DOCUMENT", OwnerEntityName = "SHEAF" },
                    new ExchangeObjectReferenceField { Name = "SheafTypeID", Value = "16712a8a-51c1-419a-ad43-e231bced5d3b", EntityName = "DOCUMENTSHEAFTYPE", OwnerEntityName = "DOCUMENTSHEAF" }
                }
            });
            helper.AddObject(new ExchangeObject { Uid = docUid, EntityName = "DOCUMENT" });
            helper.AddHeaderParameter("MainObject", notificationUid.ToString());
            return packetData;
        }

        public ExchangePacketAbonentData Medo22AcceptedToLd3(IDescriptionHelper helper, TransportPacket data, communication communication)
        {
            var packetData = new ExchangePacketAbonentData();
            var journalEntity = _repository.GetEntity("DOCUMENT_3227");
            var notification = communication.Items.OfType<messageNotification>().FirstOrDefault() ?? throw new ArgumentException("В пакете МЭДО22 не найден узел документа");
            var acceptedItem = notification.Item as messageNotificationDocumentAccepted;

            var notificationUid = Guid.Parse(notification.uid);
            var docUid = GetDocumentUid(acceptedItem.foundation.num.number, acceptedItem.foundation.num.date.Value);

            helper.AddObject(new ExchangeObject
            {
                EntityName = journalEntity.Name,
                Uid = notificationUid,
                Fields = new List<ExchangeObjectField>
                {
                    new ExchangeObjectField
                    {
                        Name = "UID", Value = notification.uid,
                        OwnerEntityName = "DOCUMENT",
                    },
                    new ExchangeObjectField
                    {
                        Name = "Accepted_DocN", Value = acceptedItem.num.number,
                        OwnerEntityName = "DOCUMENT",
                    },
                    new ExchangeObjectField
                    {
                        Name = "Accepted_RegDate",
                        Value = acceptedItem.num.date?.ToString("yyyy-MM-ddTHH:mm:ss"),
                        OwnerEntityName = "DOCUMENT",
                    },
                }.Where(f => f.Value != null).ToList(),
                References = new List<ExchangeObjectReferenceField>
                {

                    new ExchangeObjectReferenceField { Name = "JournalID", Value = _objectManager.GetOptionValue("Medo22AcceptedJournalUID"), OwnerEntityName = "DOCUMENT", EntityName = "ABSTRACTJOURNAL" },
                    new ExchangeObjectReferenceField { Name = "PARENTDOC", Value = docUid, EntityName = "DOCUMENT" }
                }
            });
            helper.AddObject(new ExchangeObject
            {
                Uid = Guid.NewGuid(),
                EntityName = "DOCUMENTSHEAF",
                References = new List<ExchangeObjectReferenceField>
                {
                    new ExchangeObjectReferenceField { Name = "ChildID", Value = docUid, EntityName = "DOCUMENT", OwnerEntityName = "SHEAF" },
                    new ExchangeObjectReferenceField { Name = "ParentID", Value = notificationUid, EntityName = "DOCUMENT", OwnerEntityName = "SHEAF" },
                    new ExchangeObjectReferenceField { Name = "SheafTypeID", Value = "16712a8a-51c1-419a-ad43-e231bced5d3b", EntityName = "DOCUMENTSHEAFTYPE", OwnerEntityName = "DOCUMENTSHEAF" }
                }
            });
            helper.AddObject(new ExchangeObject { Uid = docUid, EntityName = "DOCUMENT" });
            helper.AddHeaderParameter("MainObject", notificationUid.ToString());
            return packetData;
        }

        public ExchangePacketAbonentData Medo22DocumentToLd3(IDescriptionHelper helper, TransportPacket data, communication communication)
        {
            var packetData = new ExchangePacketAbonentData();
            _logger.Warn($"FirstOrDefault#1 {communication.Items.OfType<document>()}");
            var journalEntity = _repository.GetEntity("DOCUMENT_3247");
            var medoDocument = communication.Items.OfType<document>().FirstOrDefault() ?? throw new ArgumentException("В пакете МЭДО22 не найден узел документа");
            var uid = Guid.Parse(medoDocument.uid);
            helper.AddObject(new ExchangeObject
            {
                EntityName = journalEntity.Name,
                Uid = uid,
                Fields = new List<ExchangeObjectField>
                {
                    new ExchangeObjectField { Name = "UID", Value = uid, OwnerEntityName = "DOCUMENT" },
                    new ExchangeObjectField
                    {
                        Name = "DocTypeName", Value = medoDocument.kind?.Value, OwnerEntityName = "DOCUMENT_3247",
                    },
                    new ExchangeObjectField { Name = "RegistrationNumber", Value = medoDocument.num.number, OwnerEntityName = "DOCUMENT" },
                    new ExchangeObjectField { Name = "RegistrationDate", Value = medoDocument.num.date?.ToString("yyyy-MM-ddTHH:mm:ss"), OwnerEntityName = "DOCUMENT" },
                    new ExchangeObjectField { Name = "PacketGUID", Value = communication.header.uid, OwnerEntityName ="DOCUMENT_3247" },
                    new ExchangeObjectField { Name = "LocalSystemGUID", Value = communication.header.source.uid, OwnerEntityName = "DOCUMENT_3247" },
                    new ExchangeObjectField { Name = "OrganizationName", Value = communication.header.source.organization, OwnerEntityName = "DOCUMENT_3247" },
                    new ExchangeObjectField { Name = "medo_DocList", Value = medoDocument.pages, OwnerEntityName = "DOCUMENT_3247" },
                    new ExchangeObjectField { Name = "medo_PrilList", Value = medoDocument.enclosuresPages, OwnerEntityName = "DOCUMENT_3247" },
                    new ExchangeObjectField { Name = "DocumentID", Value = medoDocument.id, OwnerEntityName = "DOCUMENT_3247" },
                    new ExchangeObjectField { Name = "CreateDateTime", Value = communication.header.created.ToString("yyyy-MM-ddTHH:mm:ss"), OwnerEntityName = "DOCUMENT_3247" },
                    new ExchangeObjectField { Name = "Annotation", Value = medoDocument.annotation, OwnerEntityName = "DOCUMENT" },
                    new ExchangeObjectField { Name = "DocumentGUID", Value = uid, OwnerEntityName = "DOCUMENT_3247" }
                }.Where(f => f.Value != null).ToList(),
                References = new List<ExchangeObjectReferenceField>
                {
                    new ExchangeObjectReferenceField { Name = "JournalID", Value = _objectManager.GetOptionValue("Medo22DocumentsJournalUID"), OwnerEntityName = "DOCUMENT", EntityName = "ABSTRACTJOURNAL" }
                }
            });
            var ordNum = 0;
            var signatoryEntity = _repository.GetEntity("LDIAEERCSIGNATORY");
            foreach (var sig in medoDocument.signatories)
            {
                var signUid = Guid.NewGuid();
                helper.AddObject(new ExchangeObject
                {
                    EntityName = signatoryEntity.Name,
                    Uid = signUid,
                    Fields = new List<ExchangeObjectField>
                    {
                        new ExchangeObjectField { Name = "OrdNum", Value =  (++ordNum).ToString(), OwnerEntityName = signatoryEntity.Name },
                        new ExchangeObjectField { Name = "Department", Value = sig.department?.Value, OwnerEntityName = signatoryEntity.Name },
                        new ExchangeObjectField { Name = "Organization", Value = sig.organization?.Value, OwnerEntityName = signatoryEntity.Name },
                        new ExchangeObjectField { Name = "Person", Value = sig.person?.Value, OwnerEntityName = signatoryEntity.Name },
                        new ExchangeObjectField { Name = "Post", Value = sig.post?.Value, OwnerEntityName = signatoryEntity.Name },
                        new ExchangeObjectField { Name = "Region", Value = sig.region?.Value, OwnerEntityName = signatoryEntity.Name },
                        new ExchangeObjectField { Name = "SignDate", Value = sig.signed.ToString("yyyy-MM-ddTHH:mm:ss"), OwnerEntityName = signatoryEntity.Name },
                    }.Where(f => f.Value != null).ToList(),
                    References = new List<ExchangeObjectReferenceField>
                    {
                        new ExchangeObjectReferenceField { Name = "DOC", Value = uid, OwnerEntityName = signatoryEntity.Name, EntityName = journalEntity.Name },
                    }
                });
                helper.AddObjectChildField(new List<ExchangeObjectSimpleField> { new ExchangeObjectField { Name = "DORRENOR_IAEERC.LDIAEERCSIGNATORY", Value = signUid } }, ObjectFilter.ByUid(uid));
            }

            var corrEntity = _repository.GetEntity("LDIAEERCCORRESPONDENT");
            ordNum = 0;
            foreach (var corr in medoDocument.correspondents)
            {
                var corrUid = Guid.NewGuid();
                helper.AddObject(new ExchangeObject
                {
                    EntityName = corrEntity.Name,
                    Uid = corrUid,
                    Fields = new List<ExchangeObjectField>
                    {
                        new ExchangeObjectField { Name = "OrdNum", Value = (++ordNum).ToString(), OwnerEntityName = corrEntity.Name },
                        new ExchangeObjectField { Name = "Department", Value = corr.department?.Value, OwnerEntityName = corrEntity.Name },
                        new ExchangeObjectField { Name = "Organization", Value = corr.organization?.Value, OwnerEntityName = corrEntity.Name },
                        new ExchangeObjectField { Name = "Person", Value = corr.person?.Value, OwnerEntityName = corrEntity.Name },
                        new ExchangeObjectField { Name = "Post", Value = corr.post?.Value, OwnerEntityName = corrEntity.Name },
                        new ExchangeObjectField { Name = "Region", Value = corr.region?.Value, OwnerEntityName = corrEntity.Name },
                    }.Where(f => f.Value != null).ToList(),
                    References = new List<ExchangeObjectReferenceField>
                    {
                        new ExchangeObjectReferenceField { Name = "DOC", Value = uid, OwnerEntityName = corrEntity.Name, EntityName = journalEntity.Name },
                    }
                });
                helper.AddObjectChildField(new List<ExchangeObjectSimpleField> { new ExchangeObjectField { Name = "DORRENOR_IAEERC.LDIAEERCCORRESPONDENT", Value = corrUid } }, ObjectFilter.ByUid(uid));

            }
            ordNum = 0;
            var addrEntity = _repository.GetEntity("LDIAEERCADDRESSEE");
            foreach (var addressee in medoDocument.addressees)
            {
                var addrUid = Guid.NewGuid();
                helper.AddObject(new ExchangeObject
                {
                    EntityName = addrEntity.Name,
                    Uid = addrUid,
                    Fields = new List<ExchangeObjectField>
                    {
                        new ExchangeObjectField { Name = "OrdNum", Value = (++ordNum).ToString(), OwnerEntityName = addrEntity.Name },
                        new ExchangeObjectField { Name = "Department", Value = addressee.department?.Value, OwnerEntityName = addrEntity.Name },
                        new ExchangeObjectField { Name = "Organization", Value = addressee.organization?.Value, OwnerEntityName = addrEntity.Name },
                        new ExchangeObjectField { Name = "Person", Value = addressee.person?.Value, OwnerEntityName = addrEntity.Name },
                        new ExchangeObjectField { Name = "Post", Value = addressee.post?.Value, OwnerEntityName = addrEntity.Name },
                        new ExchangeObjectField { Name = "Region", Value = addressee.region?.Value, OwnerEntityName = addrEntity.Name }
                    }.Where(f => f.Value != null).ToList(),
                    References = new List<ExchangeObjectReferenceField>
                    {
                        new ExchangeObjectReferenceField { Name = "DOC", Value = uid, OwnerEntityName = addrEntity.Name, EntityName = journalEntity.Name },
                    }
                });
                helper.AddObjectChildField(new List<ExchangeObjectSimpleField> { new ExchangeObjectField { Name = "DORRENOR_IAEERC.LDIAEERCADDRESSEE", Value = addrUid } }, ObjectFilter.ByUid(uid));
            }
            _logger.Warn($"FirstOrDefault#2 {communication.Items.OfType<communicationFiles>()}");
            var fileEntity = _repository.GetEntity("DOCUMENTFILE");
            var filesList = communication.Items.OfType<communicationFiles>().FirstOrDefault()?.file;
            if (filesList != null)
            {
                var fileNum = 0;
                foreach (var file in filesList)
                {
                    _logger.Warn($"FirstOrDefault#3 {file?.localName?.Split('.')?.Last()}");
                    _logger.Warn($"FirstOrDefault#4 {_objectManager.Vocabularies["FILETYPES"] == null}");
                    _logger.Warn($"FirstOrDefault#5 {file == null}");
                    fileNum++;
                    var fileUid = Guid.NewGuid();
                    var fileType = _objectManager.Vocabularies["FILETYPES"].FirstOrDefault(ft =>
                        ft.Attr<string>("Extension", true)?.ToLower() == file.localName.Split('.').Last().ToLower()) ?? throw new ArgumentException($"Разрешение файла {file.localName} не найдено в базе ЛД");
                    helper.AddObject(new ExchangeObject
                    {
                        EntityName = fileEntity.Name,
                        Uid = fileUid,
                        Fields = new List<ExchangeObjectField>
                        {
                            new ExchangeObjectField { Name = "UID", Value = fileUid, OwnerEntityName = fileEntity.Name },
                            new ExchangeObjectField { Name = "VersionN", Value = 1, OwnerEntityName = fileEntity.Name },
                            new ExchangeObjectField { Name = "VerN", Value = 1, OwnerEntityName = fileEntity.Name },
                            new ExchangeObjectField { Name = "Name", Value = file.description ?? file.localName, OwnerEntityName = fileEntity.Name },
                            new ExchangeObjectField { Name = "State", Value = 1, OwnerEntityName = fileEntity.Name },
                            new ExchangeObjectField { Name = "FileNumber", Value = fileNum, OwnerEntityName = fileEntity.Name }
                        }.Where(f => f.Value != null).ToList(),
                        References = new List<ExchangeObjectReferenceField>
                        {
                            new ExchangeObjectReferenceField { Name = "DocumentID", Value = uid, OwnerEntityName = fileEntity.Name, EntityName = journalEntity.Name },
                            new ExchangeObjectReferenceField { Name = "FileType", Value = fileType.Attr<string>("UID", true), OwnerEntityName = fileEntity.Name, EntityName = "FILETYPE" },
                            new ExchangeObjectReferenceField { Name = "StatusFile", Value = "adcf99ae-677e-2f87-e030-a8c053011ae8", OwnerEntityName = fileEntity.Name, EntityName = "FILESTATUS" },
                        }
                    });
                    var newContentUid = helper.AddContent(data.Files.GetFileStream(file.localName));
                    helper.SetContentName(newContentUid, file.localName);
                    helper.MapObjectToContent(fileUid, newContentUid);
                }
            }
            helper.AddHeaderParameter("MainObject", uid.ToString());
            return packetData;
        }

        public XDocument Ld3ToMedoNotificationRefused(ExchangePacketAbonentData packetData)
        {
            var doc = packetData.Document ?? throw new ArgumentException("Передан пустой файл описания");
            var uid = GetMainMailAttribute(doc, "uid");
            var mainObj = GetObj(doc, GetMainMailAttribute(doc, "ERCID"));
            var mainDoc = GetObj(doc, GetNodeAttribute(mainObj, "CHILDDOCUMENTS"));
            GetObj(doc, GetMainMailAttribute(doc, "RECEIVER"));
            Enum.TryParse<reasonForRejection>(GetNodeAttribute(mainObj, "ReasonTextName").Trim().Replace(" ", ""), true, out var reason);

            var com = new communication
            {
                version = "2.2",
                header = new communicationHeader
                {
                    type = messageType.Уведомление,
                    uid = uid,
                    created = Convert.ToDateTime(doc.Descendants(PsoNs + "CREATED").FirstOrDefault()?.Value),
                    createdSpecified = true,
                    source = new communicationPartner
                    {
                        uid = _objectManager.GetOptionValue("Medo22LocalSystemUID"),
                        organization = packetData.Sender?.Info?.Description,
                    }
                },
                Items = new object[]
                {
                        new messageNotification
                        {
                            type = notificationType.Отказановрегистрации,
                            uid = uid,
                            comment = GetNodeAttribute(mainDoc, "Comment"),
                            id = GetObjectByUid(Guid.Parse(uid), "INSTRUCTION").ID.ToString(),
                            Item = new messageNotificationDocumentRefused
                            {
                                time = DateTime.Parse(GetMainMailAttribute(doc, "CreateDateTime")),
                                foundation = new documentReference
                                {
                                    organization = new qualifiedValue
                                    {
                                        Value = GetNodeAttribute(mainDoc, "OrganizationName"),
                                    },
                                    person = new qualifiedValue
                                    {
                                        Value = GetNodeAttribute(mainDoc, "SignerName"),
                                    },
                                    num = new documentNumber
                                    {
                                        number =  GetNodeAttribute(mainDoc, "RegistrationNumber"),
                                        date = DateTime.Parse(GetNodeAttribute(mainDoc, "RegistrationDate")),
                                        dateSpecified = true,
                                    }
                                },
                                reason = reason,
                            }
                        }
                }
            };
            return Serialize(com);
        }

        public XDocument Ld3ToMedoNotificationAccepted(ExchangePacketAbonentData packetData)
        {
            var doc = packetData.Document ?? throw new ArgumentException("Передан пустой файл описания");
            var uid = GetMainMailAttribute(doc, "uid");
            var mainObj = GetObj(doc, GetMainMailAttribute(doc, "ERCID"));
            var mainDoc = GetObj(doc, GetNodeAttribute(mainObj, "CHILDDOCUMENTS"));
            var inDocUid = GetNodeAttribute(mainDoc, "UID");
            var receiver = GetObj(doc, GetMainMailAttribute(doc, "RECEIVER"));
            var com = new communication
            {
                version = "2.2",
                header = new communicationHeader
                {
                    type = messageType.Уведомление,
                    uid = uid,
                    created = Convert.ToDateTime(doc.Descendants(PsoNs + "CREATED").FirstOrDefault()?.Value),
                    createdSpecified = true,
                    source = new communicationPartner
                    {
                        uid = _objectManager.GetOptionValue("Medo22LocalSystemUID"),
                        organization = packetData.Sender?.Info?.Description,
                    }
                },
                Items = new object[]
                {
                        new messageNotification
                        {
                            type = notificationType.Зарегистрирован,
                            uid = uid,
                            comment = GetMainMailAttribute(doc, "Text"),
                            id = GetObjectByUid(Guid.Parse(uid), "INSTRUCTION").ID.ToString(),
                            Item = new messageNotificationDocumentAccepted
                            {
                                time = DateTime.Parse(GetMainMailAttribute(doc, "CreateDateTime")),
                                foundation = new documentReference {
                                    num = new documentNumber
                                    {
                                        number = GetNodeAttribute(mainDoc, "NOutDoc") ?? GetNodeAttribute(mainDoc, "SoprDocN") ?? throw new ArgumentException("Не нашли номер входящего документа " + inDocUid + " для уведомления о регистрации МЭДО22"),
                                        date = DateTime.Parse(GetNodeAttribute(mainDoc, "NOutDocDate") ?? GetNodeAttribute(mainDoc, "SoprDocDate") ?? throw new ArgumentException("Не нашли дату входящего документа " + inDocUid + " для уведомления о регистрации МЭДО22")),
                                        dateSpecified = true,
                                    }
                                },
                                correspondent = new addressee
                                {
                                    organization = receiver?.Attribute("name")?.Value == "ORGANIZATION"
                                        ? new qualifiedValue { Value = GetNodeAttribute(receiver, "Name")}
                                        : null,
                                    person = receiver?.Attribute("name")?.Value == "CITIZEN" || receiver?.Attribute("name")?.Value == "USER"
                                        ? new qualifiedValue { Value = GetNodeAttribute(receiver, "Name")}
                                        : null,
                                    department = receiver?.Attribute("name")?.Value == "DEPARTMENT"
                                        ? new qualifiedValue { Value = GetNodeAttribute(receiver, "Name")}
                                        : null,
                                    post = receiver?.Attribute("name")?.Value == "USER"
                                        ? new qualifiedValue { Value = GetNodeAttribute(receiver, "PositionName")}
                                        : null,
                                },
                                num = new documentNumber
                                {
                                    number = GetNodeAttribute(mainObj, "Accepted_DocN") ?? throw new ArgumentException("Для уведомления не заполнен атрибут Accepted_DocN"),
                                    date = DateTime.Parse(GetNodeAttribute(mainObj, "Accepted_RegDate") ?? throw new ArgumentException("Для уведомления не заполнен атрибут Accepted_RegDate")),
                                    dateSpecified = true,
                                }
                            }
                        }
                }
            };
            return Serialize(com);
        }

        public XDocument Ld3ToMedo22Document(ExchangePacketAbonentData packetData)
        {
            var data = packetData.Document ?? throw new ArgumentException("Передан пустой файл описания");
            if (!Guid.TryParse(GetMainMailAttribute(data, "uid"), out var mainMailUid))
            {
                throw new ArgumentException($"Невозможно получить UID главного сообщения");
            }
            // главное письмо
            var mail = GetObjectByUid(mainMailUid, "INSTRUCTION");
            mail.LoadGeneric();
            // документ, приложенный к главному письму
            var doc = GetObject(mail.Attr<long>("ATTACHEDDOCUMENT", true), "DOCUMENT");
            if (doc.Attr<long>("State", true) == 0)
                throw new ArgumentException($"Не удалось загрузить приложенный к сообщению документ с ID = {mail.Attr<long>("ATTACHEDDOCUMENT", true)}");
            // автор документа
            var actor = GetObject(mail.Attr<long>("INITIATOR", true), GetEntityName(mail.Attr<long>("INITIATOR", true)));

            #region получаем получателя
            var receivers = GetOriginalMails(mail.ID).Select(m =>
            {
                var instruction = GetObject(m, "INSTRUCTION");
                // просто грузим адресата
                instruction.LoadGeneric(GroupAttributes.Child, "RECEIVER");
                return GetObject(instruction.Attr<long>("RECEIVER", true), GetEntityName(instruction.Attr<long>("RECEIVER", true)));
            }).ToList();
            var signOperations = _interopService
                .LoadObjectsList("OPERATION", -1, -1, GroupAttributes.Child, new[] { "SignState" },
                    new GroupConstraint(ConstraintGroups.And,
                        new AttributeConstraint(ConstraintOperations.Equal, "OBJECT", doc.ID),
                        new AttributeConstraint(ConstraintOperations.NotEqual, "SignState", 0)))
                .Tables["OPERATION"].Rows.OfType<DataRow>().Select(o =>
                {
                    // добавили все атрибуты
                    var op = GetObject(Convert.ToInt64(o["ID"]), "OPERATION");
                    op.LoadGeneric();
                    return op;
                })
                // группируем по адресату
                .GroupBy(o => o.Attr<long>("MEMBER", true))
                // достаем последнюю версию
                .Select(g => g.FirstOrDefault(a => a.Attr<DateTime>("StartDateTime", true) == g.Max(o => o.Attr<DateTime>("StartDateTime", true))))
                .ToList();
            #endregion
            
            var userInit = GetObject(doc.Attr<long>("CreatorID", true), "USER");
            userInit.LoadGeneric();
            var forExecute = GetObject(mail.Attr<long>("ERCID", true), "DOCUMENT");
            #region получили и скомпоновали все файлы
            List<IIdentifiableBusinessObject> allFiles = new List<IIdentifiableBusinessObject>();
            doc.LoadGeneric(GroupAttributes.All, "VERSIONS", "DocumentType", "UID", "Annotation");
            forExecute.LoadGeneric(GroupAttributes.Child, "VERSIONS");
            var groupedVersions = new List<IIdentifiableBusinessObject>() { doc, forExecute }.GroupBy(d => d.ID);
            foreach (var fileGroup in groupedVersions.Select(d => d.First()))
                allFiles.AddRange(fileGroup.Attributes.GetManyChild("VERSIONS")
                    .Select(v => GetObject(v, "VERSION")).GroupBy(v => v.Attr<long>("FileNumber", true))
                    .Select(g => g.MaxBy(v => v.Attr<long>("VerN", true))));
            #endregion
            var body = new communication
            {
                version = "2.2",
                header = new communicationHeader
                {
                    type = messageType.Документ,
                    uid = mainMailUid.ToString(),
                    created = Convert.ToDateTime(data.Descendants(PsoNs + "CREATED").FirstOrDefault()?.Value),
                    createdSpecified = true,
                    source = new communicationPartner
                    {
                        uid = _objectManager.GetOptionValue("Medo22LocalSystemUID"),
                        organization = packetData.Sender?.Info?.Description,
                    }
                },
                Items = new object[] {
                    new document
                    {
                        uid = mainMailUid.ToString(),
                        id = doc.Attr<string>("UID", true),
                        correspondents = new []
                        {
                            new correspondent
                            {
                                person = new qualifiedValue { Value = actor.Attr<string>("Name", true) },
                                department = new qualifiedValue { Value = actor.Attr<string>("DepartmentName", true) },
                                num = new documentNumber
                                {
                                    dateSpecified = true,
                                    date = doc.Attr<DateTime>("RegistrationDate", true),
                                    number = doc.Attr<string>("RegistrationNumber", true),
                                }
                            }
                        },
                        kind = new qualifiedValue { Value = doc.Attr<string>("DocumentType", true) },
                        addressees = receivers.Select(r =>
                            {
                                var objType = r.ObjectType.ToUpper();
                                r.LoadGeneric(GroupAttributes.All, "Name");
                                var name = r.Attr<string>("Name", true);
                                return new addressee
                                {
                                    organization = objType == "ORGANIZATION" && !string.IsNullOrEmpty(name)
                                        ? new qualifiedValue { Value = name }
                                        : null,
                                    person = (objType == "CITIZEN" || objType == "USER") && !string.IsNullOrEmpty(name)
                                        ? new qualifiedValue { Value = name}
                                        : null,
                                    department = objType == "DEPARTMENT" && !string.IsNullOrEmpty(name)
                                        ? new qualifiedValue { Value = name}
                                        : null,
                                    post = objType == "USER" && !string.IsNullOrEmpty(r.Attr<string>("PositionName", true))
                                        ? new qualifiedValue { Value = r.Attr<string>("PositionName", true)}
                                        : null,
                                };
                            }).ToArray(),
                        num = new documentNumber
                        {
                            dateSpecified = true,
                            date = doc.Attr<DateTime>("RegistrationDate", true),
                            number = doc.Attr<string>("RegistrationNumber", true)
                        },
                        signatories = !signOperations.Any()
                            ? new[]
                            {
                                new signatory
                                {
                                    person = new qualifiedValue { Value = userInit.Attr<string>("Name", true) },
                                    department = string.IsNullOrEmpty(userInit.Attr<string>("DepartmentName", true)) ? null : new qualifiedValue {Value = userInit.Attr<string>("DepartmentName", true)},
                                    post = string.IsNullOrEmpty(userInit.Attr<string>("PositionName", true)) ? null : new qualifiedValue {Value = userInit.Attr<string>("PositionName", true)},
                                    signed = doc.Attr<DateTime>("CreateDateTime", true),
                                }
                            }
                            : signOperations.Select(o =>
                            {
                                var initiator = GetObject(o.Attr<long>("MEMBER", true), "USER");
                                initiator.LoadGeneric();
                                return new signatory
                                {
                                    person = new qualifiedValue { Value = initiator.Attr<string>("Name", true), },
                                    department = string.IsNullOrEmpty(initiator.Attr<string>("DepartmentName", true)) ? null : new qualifiedValue {Value = initiator.Attr<string>("DepartmentName", true)},
                                    post = string.IsNullOrEmpty(initiator.Attr<string>("PositionName", true)) ? null : new qualifiedValue {Value = initiator.Attr<string>("PositionName", true)},
                                    signed = o.Attr<DateTime>("StartDateTime", true),
                                };
                            }).ToArray(),
                        annotation = doc.Attr<string>("Annotation", true),
                        pages = int.TryParse(doc.Attr<string>("Composition", true), out var pg) && pg > 0 ? doc.Attr<string>("Composition", true) : "1",
                        enclosuresPages = "0"
                    },
                    new communicationFiles()
                    {
                        file = allFiles.Select((f, i) =>
                            {
                                return new associatedFile
                                {
                                    localName = $"{f.Attr<string>("ID", true)}.{f.Attr<string>("UID", true)}.{f.Attr<string>("FileExtension", true).ToLower()}",
                                    localId = i.ToString(),
                                    group = fileGroup.Текстдокумента,
                                };
                            }).ToArray()
                    }
                }
            };
            return Serialize(body);
        }

        public XDocument Serialize<T>(T value)
        {
            var serializer = new XmlSerializer(typeof(T));
            
            var doc = new XDocument()
            {
                Declaration = new XDeclaration("1.0", "utf-8", "yes")
            };
            var ns = new XmlSerializerNamespaces();
            ns.Add("xdms", "http://www.infpres.com/IEDMS");
            ns.Add("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            using (var writer = doc.CreateWriter())
            {
                serializer.Serialize(writer, value, ns);
            }

            return doc;
        }

        public static XElement GetObj(XDocument doc, string uid)
        {
            return doc.Descendants(PsoNs + "OBJECT").FirstOrDefault(d => d.Attribute("uid")?.Value == uid);
        }

        public static string GetNotificationDocType(XDocument doc)
        {
            return GetNodeAttribute(GetObj(doc, GetMainMailAttribute(doc, "ERCID")), "name");
        }

        public static string GetMainMailAttribute(XDocument document, string attribute)
        {
            return GetNodeAttribute(
                document.Descendants(PsoNs + "OBJECT").FirstOrDefault(d => d.Attribute("name")?.Value == "INSTRUCTION" &&
                    d.Descendants(PsoNs + "FIELD").Any(f => f.Attribute("name")?.Value == "IsMainMail" && Convert.ToBoolean(f.Attribute("value")?.Value)))
                                 ?? throw new ArgumentException(
                                     "Не найдено главное сообщение в файле описания"), attribute);
        }

        public static string GetNodeAttribute(XElement node, string attribute)
        {
            return node.Attribute(attribute)?.Value ??
                   node.Descendants(PsoNs + "FIELD").FirstOrDefault(f => f.Attribute("name")?.Value == attribute)
                       ?.Attribute("value")
                       ?.Value ??
                   node.Descendants(PsoNs + "REFERENCE").FirstOrDefault(f => f.Attribute("name")?.Value == attribute)
                       ?.Attribute("value")
                       ?.Value ??
                   node.Descendants(PsoNs + "CHILD").FirstOrDefault(f => f.Attribute("name")?.Value == attribute)
                       ?.Attribute("value")?.Value;
        }

        public static List<string> GetFilesFromMedo22(XDocument document)
        {
            return document.Descendants(MedoNs + "files").Descendants(MedoNs + "file")
                .Select(f => f.Attribute(MedoNs + "localName")?.Value).ToList();
        }

        public static XDocument GenerateNewUidsForPacket(XDocument doc, IRepository repository, string[] entities = null)
        {
            if (entities == null || !entities.Any())
            {
                entities = repository.Entities.Where(e => e.IsSuccessorOf("DOCUMENT")).Select(e => e.Name).Union(new []{"OPERATION", "DOCOPERATION", "INSTRUCTION", "DOCUMENTSHEAF",
                    "VERSION", "DOCUMENTFILE"}).ToArray();
            }
            var xmlAsString = doc.ToString();
            foreach (var el in doc.Descendants(PsoNs + "OBJECT").Where(d => entities.Contains(d.Attribute("name")?.Value)))
            {
                var uid = el.Attribute("uid")?.Value;
                if (!string.IsNullOrEmpty(uid))
                    xmlAsString = xmlAsString.Replace(uid, Guid.NewGuid().ToString());
            }

            foreach (var el in doc.Descendants(PsoNs + "REFERENCE").Where(d => d.Attribute("name")?.Value == "FileGlobalID"))
            {
                var gid = el.Attribute("value")?.Value;
                if (!string.IsNullOrEmpty(gid))
                    xmlAsString = xmlAsString.Replace(gid, Guid.NewGuid().ToString());
            }

            return XDocument.Parse(xmlAsString);
        }

        private IEnumerable<long> GetOriginalMails(long mailId)
        {
            var mailsIds = _interopService.CallMethod("DOCUMENT", "DORRENOR_SP_GetNodeByMail",
                    new Dictionary<string, object> { { "pMailID", mailId } })
                .TableResult.Rows.OfType<DataRow>().Select(r => new Tuple<long, long>(
                    Convert.ToInt64(r["ID"] is DBNull ? null : r["ID"]),
                    Convert.ToInt64(r["ParentID"] is DBNull ? null : r["ParentID"]))).ToList();
            return mailsIds.Select(m => m.Item1).ToList();
        }

        private IIdentifiableBusinessObject GetObject(long id, string type)
        {
            return _getObject(type, id);
        }

        private IIdentifiableBusinessObject GetObjectByUid(Guid uid, string objectType)
        {
            if (string.IsNullOrWhiteSpace(objectType))
            {
                throw new ArgumentException("objectType == null");
            }

            var objDataSet = _interopService.LoadObjectsList(objectType,
                constraint: new AttributeConstraint(ConstraintOperations.Equal, "UID", uid));
            if (objDataSet == null || !objDataSet.Tables.Contains(objectType) ||
                objDataSet.Tables[objectType].Rows.Count != 1)
            {
                throw new ArgumentException($"Не удалось объект по UID = {uid}");
            }

            var obj = GetObject(Convert.ToInt64(objDataSet.Tables[objectType].Rows[0]["ID"]), objectType);
            if (obj == null)
            {
                throw new ArgumentException($"Не удалось загрузить объект по UID = {uid}");
            }

            return obj;
        }

        private string GetEntityName(long id) {
            var entityName = _interopService.GetObjectTypeName(id);
            return _repository.FindEntityByType(entityName)?.Name;
        }

        public Guid GetDocumentUid(string num, DateTime date)
        {
            foreach (DataRow row in _interopService.LoadObjectsList("DOCUMENT", 0, -1, GroupAttributes.Child, new[] { "UID", "RegistrationDate" },
                constraint: new GroupConstraint(ConstraintGroups.And,
                    new AttributeConstraint(ConstraintOperations.Equal, "RegistrationNumber", num),
                    new AttributeConstraint(ConstraintOperations.Equal, "ObjectType", 2008)))
                .Tables["DOCUMENT"].Rows.OfType<DataRow>())
            {
                if (DateTime.Parse(row["RegistrationDate"].ToString()).Date == date.Date)
                {
                    return Guid.Parse(row["UID"].ToString());
                }
            }
            throw new ArgumentException($"В базе не найден исходящий документ {num} от {date.Date} по уведомлению МЭДО22");
        }
    }
 
}
