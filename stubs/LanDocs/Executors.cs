// Stand-in for the LanDocs exchange service: the import and export packet executors (script hosts) over the
// in-memory server, the abonent data, the receipt helper and a log that writes lines to a TextWriter.
using System.Globalization;
using System.Xml.Linq;
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.Common.Client.ApiInterfaces;
using LanDocs.Common.Exchange.DataContracts;
using LanDocs.Common.Exchange.Enums;
using LanDocs.Common.Exchange.Filters.Abonent;
using LanDocs.Common.Exchange.Script.Common.Interfaces;
using LanDocs.Common.Exchange.Script.Executor.Interfaces;
using LanDocs.Common.Objects;
using LanDocs.Repository.Interfaces;
using LanDocs.StandIn;

namespace LanDocs.StandIn
{
    public sealed class TextLog : ILog
    {
        private readonly TextWriter _writer;

        public TextLog(TextWriter writer)
        {
            _writer = writer;
        }

        private void Write(string level, object message) => _writer.WriteLine($"{level} {message}");

        private static string Format(string format, object[] args) =>
            args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);

        public void Debug(object message) => Write("DEBUG", message);
        public void DebugFormat(string format, params object[] args) => Write("DEBUG", Format(format, args));
        public void Info(object message) => Write("INFO", message);
        public void InfoFormat(string format, params object[] args) => Write("INFO", Format(format, args));
        public void Warn(object message) => Write("WARN", message);
        public void WarnFormat(string format, params object[] args) => Write("WARN", Format(format, args));
        public void Error(object message) => Write("ERROR", message);
        public void ErrorFormat(string format, params object[] args) => Write("ERROR", Format(format, args));
    }

    /// <summary>The exchange participants known to this installation; Current is this installation itself.</summary>
    public sealed class ExchangeData : IExchangeData
    {
        public List<AbonentData> Abonents { get; } = new();
        public AbonentData Current { get; set; }

        private static AbonentInfoResult Result(AbonentData abonent) => new()
        {
            Abonent = abonent, Receivers = abonent.Departments.Select(d => new AbonentReceiver { Uid = d }).ToList(),
        };

        public AbonentInfoResult GetAbonent(AbonentFilter filter) =>
            Result(Abonents.FirstOrDefault(a => a.Uid == filter.Uid) ?? throw new ArgumentException($"Абонент {filter.Uid} не найден"));

        public AbonentInfoResult GetCurrentAbonent() => Result(Current ?? throw new InvalidOperationException("Текущий абонент не задан"));
    }

    /// <summary>The transport envelope of an incoming packet: who sent it.</summary>
    public sealed class Envelope : IEnvelopeHelper
    {
        public EnvelopeSender Sender { get; init; }
    }

    public abstract class ExchangeHost : IExchangeScriptHost, IJournals
    {
        protected ExchangeHost(LanDocsServer server, ILog logger, IExchangeData exchangeService)
        {
            Server = server;
            Logger = logger;
            ExchangeService = exchangeService;
            ObjectManager = new ObjectManager(server);
        }

        public LanDocsServer Server { get; }
        public IApplicationInteropService InteropService => Server;
        public IObjectManager ObjectManager { get; }
        public IRepository Repository => Server.Metadata;
        public IExchangeData ExchangeService { get; }
        public ILog Logger { get; }
        public IJournals Journals => this;

        IJournal IJournals.this[long id] =>
            Server.Find(id) is { } row && Server.Entity("ABSTRACTJOURNAL").Covers(row.Entity)
                ? new BusinessObject(Server, row.Entity, id)
                : throw new KeyNotFoundException($"Журнал {id} не найден");

        public IIdentifiableBusinessObject GetReadOnlyObject(string entityName, long id) =>
            Server.Find(id) is { } row ? new BusinessObject(Server, row.Entity, id) : null;

        public MethodResult CallMethod(string entityName, string methodName, Dictionary<string, object> parameters) =>
            Server.CallMethod(entityName, methodName, parameters);
    }
}

namespace LanDocs.Common.Exchange.Script.Executor.Base
{
    public class ReceiptResult
    {
        public ExchangePacketAbonentData Receipt { get; set; }
    }

    /// <summary>Edits a receipt description: its type and message are header parameters of the description.</summary>
    public class ReceiptHelperObject
    {
        private readonly DescriptionHelper _description;

        public ReceiptHelperObject(XDocument document)
        {
            _description = DescriptionHelper.Parse(null, document);
        }

        public ReceiptType ReceiptType => Enum.TryParse<ReceiptType>(_description.GetHeaderParameter("ReceiptType"), out var type) ? type : ReceiptType.Negative;

        public string Message
        {
            get => _description.GetHeaderParameter("Message");
            set => _description.AddHeaderParameter("Message", value);
        }

        public string PacketTag { get; set; }

        public XDocument Document => _description.Document;

        public void AddHeaderParameter(string name, string value) => _description.AddHeaderParameter(name, value);
    }
}

namespace LanDocs.Common.Exchange.Script.Executor.Import
{
    using LanDocs.Common.Exchange.Script.Executor.Base;

    public class ImportPacketExecutor : ExchangeHost
    {
        public ImportPacketExecutor(LanDocsServer server, ILog logger, IExchangeData exchangeService) : base(server, logger, exchangeService)
        {
        }

        public IVocabularies Vocabularies => ObjectManager.Vocabularies;

        public ReceiptHelperObject CreateReceiptHelper(XDocument document) => new(document);
    }
}

namespace LanDocs.Common.Exchange.Script.Executor.Export
{
    public class ExportPacketExecutor : ExchangeHost
    {
        public ExportPacketExecutor(LanDocsServer server, ILog logger, IExchangeData exchangeService) : base(server, logger, exchangeService)
        {
        }
    }
}
