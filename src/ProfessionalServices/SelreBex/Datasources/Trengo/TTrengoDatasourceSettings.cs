/*
 * Settings read from datasource JSON: a required bearer Token and an optional contacts base URL.
 */
namespace RUCS2017DatasourceTrengo
{
    public class TTrengoDatasourceSettings
    {
        public string Token { get; set; }
        public string ApiContactsBaseUrl { get; set; }
    }
}
