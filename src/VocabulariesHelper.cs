/*
 * Records how each vocabulary entity is matched: by Uid, by code, or by text. It also keeps a
 * reference to a parent Scriptable passed in at construction.
 */
namespace VALRETRA.Common.Helpers
{
    using System;
    using System.Collections.Generic;

    using LanDocs.Common.Exchange.Script.Common;

    public class VocabulariesHelper
    {
        /// <summary>
        /// Stored exactly as passed, with no null check.
        /// </summary>
        private readonly Scriptable _parent;
        
        /// <summary>
        /// Keys are lower-cased with the culture-sensitive ToLower, so lookups must normalize the
        /// same way; for example, "DEPARTMENT" is stored as "department". The field is readonly,
        /// but the dictionary itself stays mutable and shared across all instances.
        /// </summary>
        public static readonly Dictionary<string, VocabularyProcessingType> VocabulariesProcessing = new Dictionary<string, VocabularyProcessingType>
        {
            {"ACCESSLEVEL".ToLower(), VocabularyProcessingType.ByUid},
            {"POSITION".ToLower(), VocabularyProcessingType.ByUid},
            {"INSTRUCTIONTYPE".ToLower(), VocabularyProcessingType.ByUid},
            {"FILETYPE".ToLower(), VocabularyProcessingType.ByUid},
            {"DOCUMENTTYPE".ToLower(), VocabularyProcessingType.ByUid},
            {"DELIVERYTYPE".ToLower(), VocabularyProcessingType.ByUid},
            {"OPERTYPE".ToLower(), VocabularyProcessingType.ByUid},
            {"FILESTATUS".ToLower(), VocabularyProcessingType.ByUid},
            {"ORGANIZATIONSFORM".ToLower(), VocabularyProcessingType.ByCode},
            {"PHONETYPE".ToLower(), VocabularyProcessingType.ByCode},
            {"ORGANIZATION".ToLower(), VocabularyProcessingType.ByCode},
            {"DEPARTMENT".ToLower(), VocabularyProcessingType.ByCode},
            {"DORRENOR_REGIONVOC".ToLower(), VocabularyProcessingType.ByCode},
            {"USER".ToLower(), VocabularyProcessingType.ByText}
        };

        public VocabulariesHelper(Scriptable parent)
        {
            this._parent = parent;
        }


    }
}
