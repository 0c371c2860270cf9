using System.Collections.Generic;
using System.Data;
using Dapper;
using Newtonsoft.Json;

namespace cadmin_api.Data.Dao
{
    /// <summary>
    /// Stores a Dictionary&lt;string, object&gt; (PLANIFICATION_DATAS, JOB_PARAMS_DATAS) as JSON in its
    /// NVARCHAR(MAX) column and reads it back. Registered once at the start (Program.cs).
    /// </summary>
    public class DictionaryTypeHandler : SqlMapper.TypeHandler<Dictionary<string, object>>
    {
        public override void SetValue(IDbDataParameter _parameter, Dictionary<string, object> _value)
        {
            _parameter.DbType = DbType.String;
            _parameter.Value = JsonConvert.SerializeObject(_value);
        }

        public override Dictionary<string, object> Parse(object _value)
        {
            return JsonConvert.DeserializeObject<Dictionary<string, object>>((string)_value);
        }
    }
}
