/*
 * Imports one vocabulary entry in two steps: RegisterPrimitive finds or creates the entry in the
 * target store and sets Id, then RegisterReferences registers the entry's references once per Uid.
 * USER and ORGANIZATION entries are handled by dedicated User and Organization objects, kept in
 * VocObj. All other entries go through a strategy chosen by VocabularyClass. The per-type options
 * come from the import options, matched by entity type in the constructor. RegisterObject runs the
 * steps in this order because reference registration reads Id, and for users and organizations
 * VocObj, which only RegisterPrimitive sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALRETRA.Common.Helpers.DORRENOR;
using VALRETRA.Common.Helpers.Import.VocabularyStrategy.Interfaces;
using LanDocs.BusinessObjects.Interfaces;
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.CommonTypes.ServerTypes;

namespace VALRETRA.Common.Helpers.Import
{
    public class Vocabulary : AbstractImportObject
    {
        /// <summary>
        /// Идентификатор элемента справочника в целевом хранилище
        /// </summary>
        public long Id { get; private set; }

        private VocOptions _vocOptions;

        private ExchangeObjectReferenceField RefField { get; }

        public AbstractImportObject VocObj;

        /// <summary>
        /// Класс справочника, к которому принадлежит объект
        /// </summary>
        public VocClass VocabularyClass => _vocOptions.Class;

        public Vocabulary(ExchangeObject currentObject, ImportHelper importHelper) : base(currentObject, importHelper)
        {

            // Strips ObjID and VocabularyObjID from the incoming object before any User,
            // Organization or strategy object is built from CurrentObject, so none of them receive
            // these fields.
            CurrentObject.Fields.RemoveAll(f => f.Name.Equals("ObjID") || f.Name.Equals("VocabularyObjID"));

            // The first VocOptions entry whose ObjectTypeName equals Entity.Type wins. With no
            // match, the entry is treated as Contoured with IsSkipUpdate true.
            _vocOptions = Options.VocOptions.FirstOrDefault(vt => vt.ObjectTypeName == Entity.Type)
                          ?? new VocOptions(Entity.Type, VocClass.Contoured, true);
        }

        /// <summary>
        /// Регистрация объекта в механизме ссылочной целостности
        /// </summary>
        public void RegisterReferences()
        {
            // Keyed by Uid, so a second call for the same entry returns at once. The Uid is stored
            // with Id even when Id is 0 and RegisterRefs skipped everything.
            if (ImportHelper.ProceedObjects.ContainsKey(Uid))
                return;

            RegisterRefs();

            ImportHelper.ProceedObjects.TryAdd(Uid, Id);
        }

        /// <summary>
        /// Регистрация ссылок которые есть в объекте в механизм ссылочной целостности
        /// </summary>
        private void RegisterRefs()
        {
            // Id 0 means RegisterPrimitive neither found nor registered the entry, so there is no
            // target id to attach references to.
            if (Id == 0)
            {
                Log.InfoFormat("Элемента справочника не зарегистрировался, пропускаем его ссылки [{0}/{1}] {2}", CurrentObject.EntityName, CurrentObject.Uid, VocabularyClass);
                return;
            }

            // DomainID and CREATOR are passed as extra fields to every reference registration
            // below.
            var addFields = new List<string> { "DomainID", "CREATOR" };

            switch (Entity.Name)
            {
                // Delegates to the User or Organization object built in RegisterPrimitive; if that
                // method has not run, VocObj is null and this throws.
                case "USER":
                    VocObj.RegisterReferences(Id, addFields);
                    return;
                case "ORGANIZATION":
                    VocObj.RegisterReferences(Id, addFields);
                    return;
            }

            // Contoured and MasterCentralized entries register no references. Distributed and
            // Domained entries always do. SlaveCentralized entries do so only when the packet
            // sender is the main one.
            switch (VocabularyClass)
            {
                case VocClass.Contoured:
                    break;
                case VocClass.Distributed:
                    RegisterReferences(Id, addFields);
                    break;
                case VocClass.Domained:
                    RegisterReferences(Id, addFields);
                    break;
                case VocClass.MasterCentralized:
                    break;
                case VocClass.SlaveCentralized:
                    if (PacketData.Sender.Info.IsMain)
                        RegisterReferences(Id, addFields);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(VocabularyClass), VocabularyClass, null);
            }
        }

        /// <summary>
        /// Регистрация объекта в целевом хранилище
        /// </summary>
        public void RegisterPrimitive()
        {
            Log.InfoFormat("Начата обработка элемента справочника [{0}/{1}] {2}", CurrentObject.EntityName, CurrentObject.Uid, VocabularyClass);

            switch (Entity.Name)
            {
                case "USER":
                    // The per-type IsSkipUpdate option is passed to every object built below,
                    // whether User, Organization or strategy.
                    var user = new User(CurrentObject, ImportHelper)
                    {
                        IsSkipUpdate = _vocOptions.IsSkipUpdate
                    };
                    Id = user.RegisterPrimitive();
                    // Runs only after the user's target id is known, since it receives that id.
                    user.SidHistoryPrecessing(Id);
                    VocObj = user;
                    return;
                case "ORGANIZATION":
                    var organization = new Organization(CurrentObject, ImportHelper)
                    {
                        IsSkipUpdate = _vocOptions.IsSkipUpdate
                    };
                    Id = organization.RegisterPrimitive();
                    VocObj = organization;
                    return;
            }

            // Contoured and MasterCentralized strategies only look up an existing id. Distributed
            // and main-sender SlaveCentralized register with DomainID as an extra field. Domained
            // forces DomainID to Options.DomainId and keeps a Uid mapping per domain.
            VocabularyStrategy.Interfaces.IVocStrategy strategy;
            switch (VocabularyClass)
            {
                case VocClass.Contoured:
                    strategy = new VocabularyStrategy.ContouredVocabulary(CurrentObject, ImportHelper)
                    {
                        IsSkipUpdate = _vocOptions.IsSkipUpdate
                    };
                    break;
                case VocClass.Distributed:
                    strategy = new VocabularyStrategy.DistributedVocabulary(CurrentObject, ImportHelper)
                    {
                        IsSkipUpdate = _vocOptions.IsSkipUpdate
                    };
                    break;
                case VocClass.Domained:
                    strategy = new VocabularyStrategy.DomainedVocabulary(CurrentObject, ImportHelper)
                    {
                        IsSkipUpdate = _vocOptions.IsSkipUpdate
                    };
                    break;
                case VocClass.MasterCentralized:
                    strategy = new VocabularyStrategy.MasterCentralizedVocabulary(CurrentObject, ImportHelper)
                    {
                        IsSkipUpdate = _vocOptions.IsSkipUpdate
                    };
                    break;
                case VocClass.SlaveCentralized:
                    strategy = new VocabularyStrategy.SlaveCentralizedVocabulary(CurrentObject, ImportHelper)
                    {
                        IsSkipUpdate = _vocOptions.IsSkipUpdate
                    };
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(VocabularyClass), VocabularyClass, null);
            }

            // The strategy's result becomes Id, so 0 here makes RegisterRefs skip the entry's
            // references.
            Id = strategy.ExecutePrimitive();
        }

        public IObjectList GetVocObjectList()
        {
            // Falls back to RefField's entity name when there is no CurrentObject.
            var entityName = CurrentObject != null ? CurrentObject.EntityName : RefField.EntityName;
            var vocs = ObjectManager.Vocabularies.GetVocabulriesNamesByEntityNames(new[] { entityName });
            if (vocs == null || !vocs.Any())
                throw new Exception($"Ссылочный объект не является элементом справочника. Имя сущности: {entityName}");
            // Single requires exactly one vocabulary for the entity name. None throws the
            // Exception above; more than one makes Single throw InvalidOperationException.
            var source = ObjectManager.Vocabularies[vocs.Single()];
            if (source == null)
                throw new Exception($"Ссылочный объект не является элементом справочника. Имя сущности: {entityName}");
            return source;
        }

        /// <summary>
        /// RegisterPrimitive must come first, because RegisterReferences depends on the Id and
        /// VocObj it sets.
        /// </summary>
        protected override void RegisterObject()
        {
            RegisterPrimitive();
            RegisterReferences();
        }
    }
}
