using System;
using System.Globalization;
using System.Runtime.InteropServices;
using VNDBUtils;

namespace MqSQL10
{
    public interface IMqSQLWhereHelper
    {
        string FormatValue(string value, int fieldType, VNDataStore.DBProvider provider, bool flag);
    }

    /// <summary>
    /// Formats a value as an SQL literal of a field type: 8 a date, 0x65 a date and time (as the
    /// datastore keeps them), any other type as text. An unreadable date gives "".
    /// </summary>
    [ComVisible(true)]
    [Guid("4066114D-0312-47B6-8354-589A7CADF70D")]
    public class CMqSQLWhereHelper : IMqSQLWhereHelper
    {
        public string FormatValue(string value, int fieldType, VNDataStore.DBProvider provider, bool flag)
        {
            if (fieldType != 8 && fieldType != 0x65)
                return "'" + value.Replace("'", "''") + "'";
            if (!DateTime.TryParse(value, out DateTime d))
                return "";
            return "'" + (fieldType == 8 ? d.Date : d).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
        }
    }
}
