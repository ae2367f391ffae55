/*
 * Extension methods that fill in the receipt documents produced during an import. Each method
 * wraps the existing receipt document in a helper obtained from the executor. It then adds header
 * parameters and the ReceiptRegistration tag, and writes the helper's document and tag back into
 * the same ReceiptResult. MakeInOutReceipt adds registration details for a positive receipt of a
 * main document. MakeBaseReceipt marks the initiating object's receipt as not to be mailed.
 */
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.Common.Exchange.Enums;
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Exchange.Script.Executor.Base;
using LanDocs.Common.Exchange.Script.Executor.Interfaces;
using LanDocs.Common.Exchange.Script.Executor.Import;
using LanDocs.CommonTypes.ServerTypes;
using System;

namespace VALRETRA.Common.Helpers.Import
{
    public static class ReceiptHelper
    {
        /// <summary>
        /// Подготовка квитанции на входящий основного документа
        /// </summary>
        public static ReceiptResult MakeInOutReceipt(this ReceiptResult receipt, ImportPacketExecutor executor, ImportHelper helper, Document doc, Mail mail)
        {
            // The null-conditional check rejects both a null receipt and a receipt without a
            // Receipt description.
            if (receipt?.Receipt == null)
            {
                throw new ApplicationException("Не удалось создать описание базовой квитанции");
            }

            var rec = executor.CreateReceiptHelper(receipt.Receipt.Document);
            // A positive receipt reads the document, the mail and the helper below, so all three
            // are required up front. Other receipt types may omit them.
            if (rec.ReceiptType == ReceiptType.Positive)
            {
                if (doc == null || mail == null || helper == null)
                {
                    throw new ApplicationException("Невозможно создать ReceiptType.Positive квитанцию без документа, сообщения или хелпера");
                }
            }

            //Получить имя отдела по ид отдела
            string senderName = null;
            Guid? senderDepartmentId = null;
            // The department name is looked up only when the helper yields a receiver department
            // Uid. Otherwise senderName stays null, which adds nothing to the positive message and
            // is skipped in the other branch.
            if (helper != null && helper.TryGetReceiverDepartmentUid(out senderDepartmentId))
            {
                senderName = DepartmentUtils.GetDepartmentNameByUid(executor.InteropService, senderDepartmentId.Value);
            }
            rec.PacketTag = "ReceiptRegistration";

            if (rec.ReceiptType == ReceiptType.Positive)
            {
                // Loads the registration attributes so the Attr reads below have values to return.
                doc.DocumentObject.LoadGeneric(GroupAttributes.Member, new[] { "RegistrationNumber", "RegistrationDate", "JournalName" });
                rec.AddHeaderParameter("IsSendMail", true.ToString());
                rec.AddHeaderParameter("OriginalMailUid", mail.Uid.ToString());
                rec.AddHeaderParameter("SourceRegNumber", doc.SrcRegNumber);
                // Dates are converted to UTC and written in the round-trip "o" format.
                rec.AddHeaderParameter("SourceRegDateTime", doc.SrcRegDateTime.ToUniversalTime().ToString("o"));
                rec.AddHeaderParameter("SourceJournalName", doc.SrcJournal.Name);
                rec.AddHeaderParameter("TemporaryRegNumber", doc.DocumentObject.Attr<string>("RegistrationNumber", true));
                rec.AddHeaderParameter("TemporaryRegDate", doc.DocumentObject.Attr<DateTime>("RegistrationDate", true).ToUniversalTime().ToString("o"));
                // If no department Uid was found, the null Guid? turns into an empty string here.
                rec.AddHeaderParameter("ReceiverDepartment", senderDepartmentId.ToString());
                rec.AddHeaderParameter("SenderDepartment", helper.DescrHelper.GetHeaderParameter("SenderDepartment"));
                // The message says "updated" for an existing document and "registered" otherwise.
                // It lists the number, date and journal, with the department name on a new line.
                rec.Message = $"{(doc.IsExisted ? "Обновлены" : "Зарегистрированы")} следующие документы: "
                              + $"{doc.DocumentObject.Attr<string>("RegistrationNumber", true)}"
                              + $" от {doc.DocumentObject.Attr<DateTime>("RegistrationDate", true):dd.MM.yyyy HH:mm:ss}"
                              + $" ({doc.DocumentObject.Attr<string>("JournalName", true)})"
                              + $"{System.Environment.NewLine}{senderName}";
            }
            else
            {
                if (!string.IsNullOrEmpty(senderName))
                {
                    rec.Message += System.Environment.NewLine + senderName;
                }
            }
            // Writing back into the passed receipt makes the changes visible to the caller, and
            // returning it lets calls chain.
            receipt.Receipt.Document = rec.Document;
            receipt.Receipt.Tag = rec.PacketTag;
            return receipt;
        }


        /// <summary>
        /// Подготовка квитанции на входящий объектов для объекта-инициатора
        /// </summary>
        public static ReceiptResult MakeBaseReceipt(this ReceiptResult receipt, ImportPacketExecutor executor, ImportHelper helper, ExchangeObject obj)
        {
            if (receipt == null)
            {
                throw new ApplicationException("Не удалось создать базовую квитанцию");
            }

            if (receipt.Receipt == null)
            {
                throw new ApplicationException("Не удалось создать описание базовой квитанции");
            }

            var rec = executor.CreateReceiptHelper(receipt.Receipt.Document);
            rec.AddHeaderParameter("IsSendMail", false.ToString());
            rec.AddHeaderParameter("MainObject", obj.Uid.ToString());
            // The receiver department here comes from GetReceiverDepartmentUid directly, not from
            // the Try variant used for the in-out receipt.
            rec.AddHeaderParameter("ReceiverDepartment", helper.GetReceiverDepartmentUid().ToString());
            rec.AddHeaderParameter("SenderDepartment", helper.DescrHelper.GetHeaderParameter("SenderDepartment"));
            rec.PacketTag = "ReceiptRegistration";

            receipt.Receipt.Document = rec.Document;
            receipt.Receipt.Tag = rec.PacketTag;
            return receipt;
        }
    }
}
