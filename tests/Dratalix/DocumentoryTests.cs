/*
 * Tests the REST client and the public-sources analyzer against an in-process document store.
 * Helpers build law documents from text, each carrying a property set with the law's type and
 * registration number. Each test starts the server on a free loopback port, loads documents
 * through a client bound to that port, checks what comes back, and stops the server in a finally
 * block.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Documentory;
using Dratalix.Npa.Doc;
using Dratalix.Npa.DocChange;
using Dratalix.Npa.Documentory;
using Xunit;

namespace MILENEX.Tests.Dratalix
{
    /// <summary>
    /// DocumentoryRestClient and DocPublicSourcesAnalyzer against the document store stand-in
    /// (stubs/Documentory), started in-process on a free port.
    /// </summary>
    [Collection("Dratalix")]
    public class DocumentoryTests
    {
        const string TextA = "ПОЛОЖЕНИЕ О ПОРЯДКЕ ХРАНЕНИЯ ДОКУМЕНТОВ\n1. Документы хранятся в архиве организации.\n2. Срок хранения документов составляет пять лет.";
        const string TextB = "ПОЛОЖЕНИЕ О ПРОПУСКНОМ РЕЖИМЕ\n1. Пропуск выдается работнику организации.\n2. Утерянный пропуск восстанавливается за счет работника.";

        /// <summary>
        /// Gives a bare document that carries only a law's type and number. It serves as the
        /// requisites of a created document, as the record of an earlier amending act in EditDocs,
        /// and as the change's target reference.
        /// </summary>
        static Document Law(string number)
        {
            Document res = new Document(null);
            res.PropSets.Add(new DocPropertySet() { Typ = "ФЕДЕРАЛЬНЫЙ ЗАКОН", RegNumber = number });
            return res;
        }

        static DocCreateResult CreateLaw(string text, string number)
        {
            // UseThreading is static, which is why these tests share the Dratalix collection.
            DocCreateResult.UseThreading = false;
            DocCreateResult res = new DocCreateResult();
            Assert.True(res.CreateFromText(text), res.ErrDescription);
            res.Doc.PropSets.Add(Law(number).PropSets[0]);
            return res;
        }

        static DocumentoryServer Start(out DocumentoryRestClient client)
        {
            // Port 0 makes the system pick a free port. The listener is stopped only to release
            // that port for the server.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            DocumentoryServer srv = new DocumentoryServer();
            // The server takes a URL prefix with a scheme and a trailing slash, while the client
            // takes a plain "host:port".
            srv.Start(string.Format("http://localhost:{0}/", port));
            client = new DocumentoryRestClient(string.Format("localhost:{0}", port));
            return srv;
        }

        /// <summary>
        /// Two documents loaded through the client come back by id: their text, requisites and
        /// structure; the search finds the one whose text holds the phrase; a removed one is gone.
        /// </summary>
        [Fact]
        public void RestClientLoadsReadsSearchesAndRemoves()
        {
            DocumentoryServer srv = Start(out DocumentoryRestClient client);
            try
            {
                DocCreateResult a = CreateLaw(TextA, "1-ФЗ");
                DocCreateResult b = CreateLaw(TextB, "2-ФЗ");
                client.LoadDocument(new LoadingDocument() { m_Dcr = a });
                client.LoadDocument(new LoadingDocument() { m_Dcr = b });
                Assert.Equal(2, client.DocumentsCount);
                // The later checks take ids[0] as TextA's document and ids[1] as TextB's, in load
                // order.
                List<int> ids = client.GetLoadedDocumentsInfo(0, 10).Select(x => x.Id).ToList();
                Assert.Equal(2, ids.Count);
                Assert.Equal(TextA, client.GetDocumentPlainText(ids[0], null));
                Assert.Equal("2-ФЗ", client.GetDocumentInfo(ids[1], null).PropSets[0].RegNumber);
                Assert.Equal(a.Doc.Structure.Serialize(), client.GetDocumentStructure(ids[0], null).Serialize());
                // The query is lower case while TextB has "Утерянный", so the search has to match
                // regardless of case.
                SearchResult found = client.Search(new SearchParams() { Text = "утерянный пропуск" }, 0, 10);
                Assert.Equal(ids[1], Assert.Single(found.Docs).Doc.Id);
                Assert.True(client.RemoveDocument(ids[1], null));
                Assert.Equal(1, client.DocumentsCount);
                Assert.Empty(client.Search(new SearchParams() { Text = "утерянный пропуск" }, 0, 10).Docs);
            }
            finally
            {
                srv.Stop();
            }
        }

        /// <summary>
        /// The act whose item 2 a new act changes is found in the store with its structure; its
        /// item 2 was changed before by act 3-ФЗ, stored with its publication source, which the
        /// analyzer then expects and finds among the sources named in the text.
        /// </summary>
        [Fact]
        public void PublicSourcesAnalyzerFindsTargetAndChangesOfItsParts()
        {
            DocumentoryServer srv = Start(out DocumentoryRestClient client);
            try
            {
                DocCreateResult target = CreateLaw(TextA, "1-ФЗ");
                // The position of "пять" lies inside item 2, so FindByPos returns that part.
                DocPart item2 = target.Doc.Structure.FindByPos(TextA.IndexOf("пять"));
                item2.EditDocs.Add(Law("3-ФЗ"));
                DocCreateResult changer = CreateLaw(TextB, "3-ФЗ");
                LawsCollection cz = new LawsCollection() { Typ = "СОБРАНИЕ ЗАКОНОДАТЕЛЬСТВА РФ", Year = 2020, Number = 5, Clause = 123 };
                changer.Doc.PubSources.Add(cz);
                client.LoadDocument(new LoadingDocument() { m_Dcr = target });
                client.LoadDocument(new LoadingDocument() { m_Dcr = changer });

                // The target is only a reference by number, so the analyzer must find the stored
                // 1-ФЗ through the client to reach its parts and their earlier changes.
                DocChanges changes = new DocChanges() { TargetDoc = Law("1-ФЗ") };
                changes.Changes.Add(new DocChange(changes.TargetDoc) { Typ = DocChangeTyp.Modify, TargetItem = new DocStructItem() { RealPart = item2 } });
                changes.PubSources.Add(cz);
                DocPublicSourcesAnalyzer an = new DocPublicSourcesAnalyzer(changes);
                // For item 2, Process expects the source under which 3-ФЗ was stored and looks for
                // it among the change's PubSources. Here it finds cz, so ResultList holds that one
                // source.
                Assert.True(an.Process(client), an.ErrMessage);
                Assert.Equal(cz.ToString(), Assert.Single(an.ResultList).ToString());
                string html = an.GenerateHtml();
                Assert.Contains("<td>Изменения<br/>", html);
                Assert.Contains("</td><td>ок</td>", html);
            }
            finally
            {
                srv.Stop();
            }
        }
    }
}
