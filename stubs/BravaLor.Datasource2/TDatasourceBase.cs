// Stand-in for the host's base library BravaLor.Datasource2, the maker's own: only what TDatasourceTrengo and a host use.
using System;
using System.Collections.Generic;

namespace BravaLor.Datasource2
{
    /// <summary>
    /// Declares the enums, the field record and the abstract datasource base that TDatasourceTrengo
    /// derives from. In this stub, Initialize runs InitializeDatasource and then
    /// CreateDatasourceFields, GetRows forwards to AddDatasourceRows, and the events fire only when
    /// a handler is attached.
    /// </summary>
    public enum TDatasourceStatusEnum { dsStatusImport }

    public enum TDatasourceLogLevelEnum { ll_trace, ll_info, ll_error }

    public enum TDatasourceFieldTypeEnum { fld_phone, fld_displayname, fld_name, fld_emailaddress, fld_popupuri }

    public class TDatasourceField
    {
        public string Identifier { get; set; }
        public string FieldLabel { get; set; }
        public TDatasourceFieldTypeEnum FieldType { get; set; }
        public bool Disabled { get; set; }
    }

    public abstract class TDatasourceBase
    {
        private readonly List<TDatasourceField> mFields = new List<TDatasourceField>();

        public event Action<TDatasourceLogLevelEnum, string> LogEvent;
        public event Action<TDatasourceStatusEnum, int, int?> ProgressInfoEvent;

        public bool Failed { get; protected set; }

        public IReadOnlyList<TDatasourceField> Fields => mFields;

        public void Initialize(string aJsonDatasourceSettings, bool aFullImport)
        {
            InitializeDatasource(aJsonDatasourceSettings, aFullImport);
            CreateDatasourceFields();
        }

        public bool GetRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            return AddDatasourceRows(ref aIndex, aRequestSize, aTotal, aList);
        }

        protected virtual void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
        }

        protected abstract void CreateDatasourceFields();

        protected abstract bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList);

        protected void AddDatasourceField(TDatasourceField aField)
        {
            mFields.Add(aField);
        }

        protected void FireLogEvent(TDatasourceLogLevelEnum aLevel, string aMessage)
        {
            LogEvent?.Invoke(aLevel, aMessage);
        }

        protected void FireProgressInfoEvent(TDatasourceStatusEnum aStatus, int aIndex, int? aTotal)
        {
            ProgressInfoEvent?.Invoke(aStatus, aIndex, aTotal);
        }
    }
}
