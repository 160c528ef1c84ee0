/*
 * Sets up shared morphology and analyzer state and turns files, raw bytes or a UnitextDocument
 * into analysed Document objects. Initialize loads morphology for Ukrainian, Russian and English,
 * initializes a fixed list of analyzers and stores a translator in a static field. Both
 * CreateDocument overloads hand the work to Internal.DocAnalyzeHelper and then call
 * Translator.Commit when a translator is set. CreateAnnoDocument uses a separate helper entry
 * point and never commits. All state here is static, so it is shared by every caller in the
 * process.
 */
using System;

using Dratalix.Ner;
using Dratalix.Util;
using Dratalix.Morph;
using Dratalix.Unitext;
using Dratalix.Ner.Bank.Internal;
using Dratalix.Ner.Measure.Internal;
using Dratalix.Ner.Phone.Internal;
using Dratalix.Ner.Money.Internal;
using Dratalix.Ner.Instrument.Internal;
using Dratalix.Ner.TransportKeyword.Internal;
using Dratalix.Ner.EpNerCoref.Internal;
using Dratalix.Ner.Uri.Internal;
using Dratalix.Ner.Core;
using Dratalix.Ner.Person.Internal;
using Dratalix.Ner.Measure;
using Dratalix.Ner.Bank;
using Dratalix.Ner.Uri;
using Dratalix.Ner.PersonProperty.Internal;
using Dratalix.Ner.Geo.Internal;
using Dratalix.Ner.Org;
using Dratalix.Ner.Geo;
using Dratalix.Ner.GoodsServices.Internal;
using Dratalix.Ner.Money;
using Dratalix.Ner.Keyword.Internal;
using Dratalix.Ner.Org.Internal;
using Dratalix.Ner.Phone;
using Dratalix.Ner.NamedEntity.Internal;
using Dratalix.Ner.Person;
using Dratalix.Ner.ThesisToken;
using Dratalix.Ner.Titlepage.Internal;
using Dratalix.Ner.Titlepage;
using Dratalix.Ner.Decree.Internal;
using Dratalix.Ner.PersonProperty;
using Dratalix.Ner.Booklink.Internal;
using Dratalix.Ner.Date.Internal;
using Dratalix.Ner.Definition;
using Dratalix.Ner.Denomination;
using Dratalix.Ner.ExtOntology;
using Dratalix.Ner.Address.Internal;
using Dratalix.Ner.Decree;
using Dratalix.Ner.Denomination.Internal;
using Dratalix.Ner.NamedEntity;
using Dratalix.Ner.Booklink;
using Dratalix.Ner.Address;
using Dratalix.Ner.Keyword;
using Dratalix.Ner.Date;
using Dratalix.Ner.EpNerCoref;
using Dratalix.Ner.DecreeChange.Internal;
using Dratalix.Ner.DecreeChange;
using Dratalix.Ner.Definition.Internal;
using Dratalix.Ner.ThesisToken.Internal;
using Dratalix.Ner.ExtOntology.Internal;
using Dratalix.Ner.GoodsServices;
using Dratalix.Ner.Structure.Internal;
using Dratalix.Ner.Structure;

namespace Dratalix.Compare
{
    public static class CompareService
    {
        /// <summary>
        /// Runs the morphology setup first, then the analyzers in a fixed order, and assigns the
        /// translator last; passing null is accepted and only turns off the Commit calls in the
        /// creation methods.
        /// </summary>
        public static void Initialize(ITranslator translat)
        {
            ProcessorService.Initialize(MorphLang.UA | MorphLang.RU | MorphLang.EN);
            MoneyAnalyzer.Initialize();
            UriAnalyzer.Initialize();
            PhoneAnalyzer.Initialize();
            DateAnalyzer.Initialize();
            GeoAnalyzer.Initialize();
            AddressAnalyzer.Initialize();
            OrganizationAnalyzer.Initialize();
            PersonAnalyzer.Initialize();
            DecreeAnalyzer.Initialize();
            TitlePageAnalyzer.Initialize();
            BookLinkAnalyzer.Initialize();
            KeywordAnalyzer.Initialize();
            DenominationAnalyzer.Initialize();
            Translator = translat;
        }
        /// <summary>
        /// A public static field, so it can also be replaced after Initialize; when it is null,
        /// CreateDocument skips Commit.
        /// </summary>
        public static ITranslator Translator;
        public static string Version = "0.23";
        /// <summary>
        /// Создать документ
        /// </summary>
        /// <param name="fileName">если задано, то считывает весь файл, CreateNewDocument() дальше вызывать не нужно</param>
        public static Document CreateDocument(string fileName, byte[] fileContent = null, bool createImages = true)
        {
            // The file name and the optional byte content go to the helper together; the other
            // positional flags are passed through as they stand, with createImages forwarded
            // unchanged.
            Document res = Internal.DocAnalyzeHelper.Analyze(fileName, fileContent, null, null, true, createImages, false);
            // Commit runs only after the analysis has returned, once per created document.
            if (Translator != null) 
                Translator.Commit();
            return res;
        }
        /// <summary>
        /// Создать документ
        /// </summary>
        /// <param name="uni">содержимое документа, разбираемое как UniText</param>
        /// <param name="plainText">заранее подготовленный текст, если задан, то документ соответствует ему, если нет - то вычисляет его сам</param>
        public static Document CreateDocument(UnitextDocument uni, string plainText)
        {
            // When plainText is null, the helper works out the text from uni itself, as the
            // parameter comment says.
            Document res = Internal.DocAnalyzeHelper.Analyze2(uni, plainText, null, null, true, false);
            if (Translator != null) 
                Translator.Commit();
            return res;
        }
        /// <summary>
        /// Создать аннотационный документ
        /// </summary>
        public static Document CreateAnnoDocument(string fileName, byte[] fileContent = null)
        {
            // Unlike both CreateDocument overloads, this path does not commit the translator.
            return Internal.DocAnalyzeHelper.AnalyzeAnno(fileName, fileContent);
        }
    }
}
