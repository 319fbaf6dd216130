/*
 * Tests TDatasourceTrengo against local HTTP servers: either a TTrengoApiServer paging a temporary
 * JSON file, or a TScriptedServer replaying fixed answers. Initialize routes log events into mLog
 * so tests can assert on exact log lines. Import calls GetRows until it returns false, keeping
 * each call's rows as a separate batch. The cases cover the declared fields, token checks, paging
 * with filtering, a retry after a 429 answer, and failures on a wrong token or a malformed body.
 */
using BravaLor.Datasource2;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TrengoApi;
using Xunit;

namespace RUCS2017DatasourceTrengo.Tests
{
    public class TDatasourceTrengoTests
    {
        private readonly List<string> mLog = new List<string>();

        /// <summary>
        /// xUnit builds a new instance of the class for each test, so mLog starts empty in every
        /// test.
        /// </summary>
        private TDatasourceTrengo Initialize(string aSettings)
        {
            var datasource = new TDatasourceTrengo();
            datasource.LogEvent += (aLevel, aMessage) => mLog.Add($"{aLevel}: {aMessage}");
            datasource.Initialize(aSettings, true);
            return datasource;
        }

        /// <summary>
        /// A batch list is added before each call, so the number of batches equals the number of
        /// GetRows calls, and a call that returns no rows still leaves an empty batch.
        /// </summary>
        private static List<List<string[]>> Import(TDatasourceTrengo aDatasource, int aRequestSize)
        {
            var batches = new List<List<string[]>>();
            var index = 0;
            bool more;
            do
            {
                batches.Add(new List<string[]>());
                more = aDatasource.GetRows(ref index, aRequestSize, null, batches.Last());
            }
            while (more);
            return batches;
        }

        private static string Settings(string aToken, string aUrl)
        {
            return new JObject { ["Token"] = aToken, ["ApiContactsBaseUrl"] = aUrl }.ToString();
        }

        private static string[] Row(int aId)
        {
            return new[] { $"+312000{aId:00}", $"Name {aId}", $"Full {aId}", $"c{aId}@example.com", $"https://app.trengo.com/contacts/{aId}" };
        }

        /// <summary>
        /// display_name carries surrounding spaces and full_name a trailing tab, so matching Row
        /// means the datasource must trim them. Contact 7 has a null phone and contact 3 has
        /// is_phone false, and the import test expects both to be left out.
        /// </summary>
        private static JArray Contacts(params int[] aIds)
        {
            return new JArray(aIds.Select(aId => new JObject
            {
                ["id"] = aId,
                ["display_name"] = $" Name {aId} ",
                ["full_name"] = $"Full {aId}\t",
                ["email"] = $"c{aId}@example.com",
                ["phone"] = aId == 7 ? null : $"+312000{aId:00}",
                ["is_phone"] = aId != 3
            }));
        }

        /// <summary>
        /// A single page whose next link is null, so this one answer ends the import.
        /// </summary>
        private static string Page(params int[] aIds)
        {
            return new JObject { ["data"] = Contacts(aIds), ["links"] = new JObject { ["next"] = null } }.ToString();
        }

        /// <summary>
        /// The server accepts only the token "secret", and its port is picked by
        /// TScriptedServer.FreePort.
        /// </summary>
        private static string StartTrengoApi(string aContacts, int aPageSize)
        {
            var contactsFile = Path.GetTempFileName();
            File.WriteAllText(contactsFile, aContacts);
            var server = new TTrengoApiServer(contactsFile, "secret", TScriptedServer.FreePort(), aPageSize);
            server.Start();
            return server.ContactsUrl;
        }

        [Fact]
        public void TakesTokenAndDeclaresFields()
        {
            // The settings carry no ApiContactsBaseUrl, and no request is made because GetRows is
            // never called.
            var fields = Initialize("{\"Token\":\"secret\"}").Fields;

            Assert.Equal(new[] { "Phone", "DisplayName", "FullName", "Email", "PopUpUri" }, fields.Select(aField => aField.FieldLabel));
            Assert.Equal(new[] { TDatasourceFieldTypeEnum.fld_phone, TDatasourceFieldTypeEnum.fld_displayname, TDatasourceFieldTypeEnum.fld_name,
                TDatasourceFieldTypeEnum.fld_emailaddress, TDatasourceFieldTypeEnum.fld_popupuri }, fields.Select(aField => aField.FieldType));
        }

        [Theory]
        [InlineData("{}")]
        [InlineData("{\"Token\":\"\"}")]
        public void RefusesSettingsWithoutToken(string aSettings)
        {
            // A missing Token and an empty Token must both be rejected with the same message.
            Assert.Equal("Invalid settings.", Assert.Throws<ArgumentException>(() => Initialize(aSettings)).Message);
        }

        [Fact]
        public void ImportsPhoneContactsPageByPageInBatches()
        {
            // Twelve contacts in pages of four make three pages. Dropping ids 3 and 7 leaves 3, 3
            // and 4 rows per page.
            var url = StartTrengoApi(Contacts(Enumerable.Range(1, 12).ToArray()).ToString(), 4);

            var batches = Import(Initialize(Settings("secret", url)), 5);

            // Ten rows in two calls with a request size of 5 matches whole pages being added:
            // pages one and two give 6 rows in the first call, and the last page gives 4.
            Assert.Equal(new[] { 6, 4 }, batches.Select(aBatch => aBatch.Count));
            Assert.Equal(new[] { 1, 2, 4, 5, 6, 8, 9, 10, 11, 12 }.Select(Row), batches.SelectMany(aBatch => aBatch));
            Assert.Contains("ll_trace: Contacts query finished with 10 items", mLog);
        }

        [Fact]
        public void RetriesWithANewRequestAfterTooManyRequests()
        {
            // The scripted 429 carries no Retry-After header, so the wait of at least 15 seconds
            // asserted below comes from the datasource itself.
            var server = new TScriptedServer("9", (429, "{\"message\":\"Too Many Attempts.\"}"), (200, Page(1)));
            var watch = Stopwatch.StartNew();

            var batches = Import(Initialize(Settings("secret", server.Url)), 5);

            Assert.Equal(new[] { Row(1) }, batches.SelectMany(aBatch => aBatch));
            Assert.Equal(2, server.Requests);
            // Clients holds remote endpoints, so a single entry means both requests came from the
            // same client endpoint.
            Assert.Single(server.Clients);
            Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(15));
        }

        [Fact]
        public void FailsOnAWrongToken()
        {
            // The server's file is an empty list, but the wrong token draws 401, which
            // HttpStatusCode names Unauthorized.
            var datasource = Initialize(Settings("wrong", StartTrengoApi("[]", 25)));

            Assert.StartsWith("ProtocolError. Code=Unauthorized", Assert.Throws<Exception>(() => Import(datasource, 5)).Message);
            Assert.True(datasource.Failed);
            Assert.Contains(mLog, aLine => aLine.StartsWith("ll_error: Error querying Contacts: ProtocolError"));
        }

        [Theory]
        [InlineData("{\"links\":{\"next\":null}}", "Invalid response. Missing data section")]
        [InlineData("{\"data\":[]}", "Invalid response. Missing links section")]
        public void FailsOnAResponseWithoutDataOrLinks(string aBody, string aMessage)
        {
            // One scripted answer only, with the body lacking either data or links.
            var datasource = Initialize(Settings("secret", new TScriptedServer("60", (200, aBody)).Url));

            Assert.Equal(aMessage, Assert.Throws<Exception>(() => Import(datasource, 5)).Message);
            Assert.True(datasource.Failed);
            Assert.Contains($"ll_error: Error querying Contacts: {aMessage}", mLog);
        }
    }
}
