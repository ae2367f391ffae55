/*
 * Holds the services and exchange data an import works with in one object. The constructor throws
 * ArgumentNullException for whichever of its seven arguments is null, so a newly built instance
 * has every property set. Every property has a public setter, though, and a later assignment is
 * not checked.
 */
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.Common.Client.ApiInterfaces;
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Exchange.Script.Common.Interfaces;
using LanDocs.Common.Exchange.Script.Executor.Interfaces;
using LanDocs.Common.Objects;
using LanDocs.Repository.Interfaces;

using System;

namespace VALRETRA.Common.Helpers.Import
{
    public class Environment
    {
        public Environment(IApplicationInteropService interopService, 
            IObjectManager objectManager, IRepository repository,
            IDescriptionHelper descriptionHelper, ILog log,
            ExchangePacketAbonentData packetData, IExchangeData exchangeData)
        {
            InteropService = interopService ?? throw new ArgumentNullException(nameof(interopService));
            Repository = repository ?? throw new ArgumentNullException(nameof(repository));
            Helper = descriptionHelper ?? throw new ArgumentNullException(nameof(descriptionHelper));
            Log = log ?? throw new ArgumentNullException(nameof(log));
            ObjectManager = objectManager ?? throw new ArgumentNullException(nameof(objectManager));
            PacketData = packetData ?? throw new ArgumentNullException(nameof(packetData));
            ExchangeData = exchangeData ?? throw new ArgumentNullException(nameof(exchangeData));
        }

        /// <summary>
        /// Exchange data and packet abonent data are kept alongside the services so that each
        /// import step reads the same context.
        /// </summary>
        public IExchangeData ExchangeData { get; set; }
        public ExchangePacketAbonentData PacketData { get; set; }

        public IObjectManager ObjectManager { get; set; }
        public ILog Log { get; set; }
        public IDescriptionHelper Helper { get; set; }
        public IRepository Repository { get; set; }
        public IApplicationInteropService InteropService { get; set; }
    }
}
