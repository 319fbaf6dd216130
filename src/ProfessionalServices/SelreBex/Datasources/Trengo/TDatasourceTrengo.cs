/*
 * Imports Trengo contacts as phone-book rows by walking the paged contacts API.
 * InitializeDatasource parses and checks the settings, and CreateDatasourceFields declares five
 * columns. AddDatasourceRows then calls AddDatasourceRowsContacts page by page until enough rows
 * exist or no next page remains. mContactsNextLink, mContactsIndex and mContactsDone carry the
 * paging position between calls. Each page goes through GetRequestResponse, which sends an
 * authorized GET and handles rate limits, timeouts and HTTP errors by waiting, retrying or
 * throwing.
 */
using BravaLor.Datasource2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace RUCS2017DatasourceTrengo
{
    public class TDatasourceTrengo : TDatasourceBase
    {
        private const string cTrengoApiContactsBaseUrl = "https://app.trengo.eu/api/v2/contacts";
        private const string cTrengoScreenpopContactBaseUrl = "https://app.trengo.com/contacts/";

        private TTrengoDatasourceSettings mSettings;

        /// <summary>
        /// Running count of rows added over all pages, reported as progress and returned through
        /// aIndex.
        /// </summary>
        private int mContactsIndex = 0;
        /// <summary>
        /// Null until the first page is requested; afterwards it holds the API's links.next URL for
        /// the next request.
        /// </summary>
        private string mContactsNextLink = null;
        /// <summary>
        /// Set once a page arrives whose links.next is empty; it ends the paging loop.
        /// </summary>
        private bool mContactsDone = false;

        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            try
            {
                // Whole pages are appended, so aList can end up larger than aRequestSize. For
                // example, with 50 requested and 30 usable rows per page, two pages give 60 rows.
                while (aList.Count < aRequestSize && !mContactsDone)
                {
                    if (mContactsNextLink == null)
                    {
                        // Starts at page 1 of the base URL from settings, or of the built-in
                        // contacts URL when the settings give none.
                        mContactsNextLink = $"{mSettings.ApiContactsBaseUrl ?? cTrengoApiContactsBaseUrl}?page=1";
                    }

                    AddDatasourceRowsContacts(aList);

                    FireProgressInfoEvent(TDatasourceStatusEnum.dsStatusImport, mContactsIndex, aTotal);
                    if (mContactsDone)
                    {
                        FireLogEvent(TDatasourceLogLevelEnum.ll_trace, $"Contacts query finished with {mContactsIndex} items");
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including the missing-section exceptions from page parsing, is
                // logged, marks the datasource Failed and is thrown again.
                FireLogEvent(TDatasourceLogLevelEnum.ll_error, $"Error querying Contacts: {e.Message}");
                Failed = true;
                throw new Exception(e.Message);
            }

            aIndex = mContactsIndex;
            // True tells the caller that more pages remain.
            return !mContactsDone;
        }

        protected void AddDatasourceRowsContacts(List<string[]> aList)
        {
            // An empty body adds no rows and leaves the next link and done flag unchanged, so the
            // loop requests the same URL again.
            var responseBody = GetRequestResponse(mContactsNextLink);

            if (!string.IsNullOrEmpty(responseBody))
            {
                var responseObject = JObject.Parse(responseBody);
                var dataArray = (JArray)responseObject["data"];
                if (dataArray != null)
                {
                    int countBefore = aList.Count;
                    foreach (var dataElement in dataArray)
                    {
                        var contactData = (JObject)dataElement;

                        bool isPhone = (bool)contactData["is_phone"];
                        // Only contacts flagged is_phone that have both a phone and an id become
                        // rows. All others are skipped without logging.
                        if (isPhone)
                        {
                            string phone = (string)contactData["phone"];
                            string id = (string)contactData["id"];

                            if (!string.IsNullOrEmpty(phone) && !string.IsNullOrEmpty(id))
                            {
                                // The column order must match the order of fields in
                                // CreateDatasourceFields: phone, display name, full name, email
                                // and pop-up URI.
                                var row = new List<string>();

                                row.Add(phone);
                                row.Add((string)contactData["display_name"] ?? "");
                                row.Add((string)contactData["full_name"] ?? "");
                                row.Add((string)contactData["email"] ?? "");
                                // The pop-up URI is the contact page base plus the id, so id 42
                                // gives a link ending in /contacts/42.
                                row.Add(cTrengoScreenpopContactBaseUrl + id);

                                // Missing text fields were already replaced by "", so Trim never
                                // runs on null.
                                aList.Add(row.Select(d => d.Trim()).ToArray());
                            }
                        }
                    }
                    // Counts only the rows this page added, not the contacts it returned.
                    mContactsIndex += aList.Count - countBefore;
                }
                else
                {
                    throw new Exception("Invalid response. Missing data section");
                }

                var linksObject = (JObject)responseObject["links"];
                if (linksObject != null)
                {
                    // The next URL is used exactly as the API returns it, with no change to its
                    // query string.
                    mContactsNextLink = (string)linksObject["next"];
                    mContactsDone = string.IsNullOrEmpty(mContactsNextLink);
                }
                else
                {
                    throw new Exception("Invalid response. Missing links section");
                }
            }
        }

        /// <summary>
        /// Builds a new GET request for each attempt, carrying the settings Token as a bearer token
        /// and asking for JSON.
        /// </summary>
        protected HttpWebRequest CreateRequest(string aUrl)
        {
            var request = (HttpWebRequest)WebRequest.Create(aUrl);
            request.Headers["Authorization"] = $"Bearer {mSettings.Token}";
            request.ContentType = "application/json";
            request.Accept = "application/json";
            request.Method = "GET";
            request.Timeout = 60000; // 60 seconds;
            return request;
        }

        /// <summary>
        /// aRetries is shared by the 429 and timeout paths. With the default of 6, a 429 waits 10 s
        /// and retries with one fewer, up to six times, so seven attempts are made before giving
        /// up.
        /// </summary>
        protected string GetRequestResponse(string aUrl, int aRetries = 6)
        {
            try
            {
                using (var response = (HttpWebResponse)CreateRequest(aUrl).GetResponse())
                {
                    var requestsRemaining = response.GetResponseHeader("x-ratelimit-remaining");
                    if (!string.IsNullOrEmpty(requestsRemaining))
                    {
                        try
                        {
                            // When fewer than 10 calls remain in the rate-limit window, waits 5 s
                            // before returning. A header that fails to parse is ignored.
                            if (int.Parse(requestsRemaining) < 10)
                            {
                                Thread.Sleep(5000);
                            }
                        }
                        catch
                        {
                        }
                    }

                    using (var streamReader = new StreamReader(response.GetResponseStream()))
                    {
                        return streamReader.ReadToEnd();
                    }
                }
            }
            catch(WebException e)
            {
                switch (e.Status)
                {
                    case WebExceptionStatus.ProtocolError:
                        if (e.Response is HttpWebResponse errorResponse)
                        {
                            if (errorResponse.StatusCode == (HttpStatusCode)429) // Too many requests
                            {
                                var retryAfter = errorResponse.GetResponseHeader("Retry-After");
                                if (!string.IsNullOrEmpty(retryAfter))
                                {
                                    // Retry-After is only logged. The wait below is always a fixed
                                    // 10 s.
                                    FireLogEvent(TDatasourceLogLevelEnum.ll_info, $"RetryAfter={retryAfter}");
                                }
                                else
                                {
                                    FireLogEvent(TDatasourceLogLevelEnum.ll_info, "RetryAfter not found");
                                }
                                // Releases the error response before sleeping and recursing.
                                errorResponse.Dispose();

                                if (aRetries > 0)
                                {
                                    Thread.Sleep(10000);
                                    return GetRequestResponse(aUrl, --aRetries);
                                }
                                else
                                {
                                    throw new Exception("Too many requests. Perhaps another application is making a lot of requests with this token");
                                }
                            }

                            string body;

                            // For any other HTTP error status, the response body is read into the
                            // exception message.
                            using (var streamReader = new StreamReader(errorResponse.GetResponseStream()))
                            {
                                body = streamReader.ReadToEnd();
                            }
                            throw new Exception($"ProtocolError. Code={errorResponse.StatusCode}. Body={body}");
                        }
                        else
                        {
                            throw new Exception("ProtocolError. No response provided.");
                        }
                    case WebExceptionStatus.Timeout:
                        // A timeout is retried only when the count is 2 or 1, waiting 10 s and
                        // then 30 s. With the default of 6, a first timeout throws at once.
                        if (aRetries == 2)
                        {
                            Thread.Sleep(10000);
                            return GetRequestResponse(aUrl, 1);
                        }
                        else if (aRetries == 1)
                        {
                            Thread.Sleep(30000);
                            return GetRequestResponse(aUrl, 0);
                        }
                        else
                        {
                            throw new Exception("Server is not responding");
                        }
                    default:
                        {
                            throw new Exception($"Server error. Status={e.Status}");
                        }
                }
            }
        }

        /// <summary>
        /// Declares the five columns in the same order as the values in each row.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Phone",
                FieldLabel = "Phone",
                FieldType = TDatasourceFieldTypeEnum.fld_phone,
                Disabled = false
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "DisplayName",
                FieldLabel = "DisplayName",
                FieldType = TDatasourceFieldTypeEnum.fld_displayname,
                Disabled = false
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "FullName",
                FieldLabel = "FullName",
                FieldType = TDatasourceFieldTypeEnum.fld_name,
                Disabled = false
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Email",
                FieldLabel = "Email",
                FieldType = TDatasourceFieldTypeEnum.fld_emailaddress,
                Disabled = false
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "PopUpUri",
                FieldLabel = "PopUpUri",
                FieldType = TDatasourceFieldTypeEnum.fld_popupuri,
                Disabled = false
            });
        }

        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            // Runs the base initialization before the settings are parsed.
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            mSettings = JsonConvert.DeserializeObject<TTrengoDatasourceSettings>(aJsonDatasourceSettings);

            // Token is required, while ApiContactsBaseUrl may be absent and falls back to the
            // built-in URL.
            if (mSettings == null || string.IsNullOrEmpty(mSettings.Token))
            {
                throw new ArgumentException("Invalid settings.");
            }
        }
    }
}
