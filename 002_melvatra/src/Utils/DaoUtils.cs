/*
 * Null-safe column readers for any IDataReader. Each looks a column up by name and returns a fixed
 * fallback when the column holds DBNull. Otherwise it converts the value's string form with the
 * target type's Parse method.
 */
using System;
using System.Data;

namespace melvatra.Utils
{
	public static class DaoUtils
	{
		public static string getSafeString(this IDataReader reader, string columnName)
		{
			// GetOrdinal throws when the column is not in the result set, so callers must select
			// every column they read.
			int ordinal = reader.GetOrdinal(columnName);
			if (!reader.IsDBNull(ordinal)) return reader[ordinal].ToString();
			// DBNull gives an empty string, not null, which is why callers test with
			// IsNullOrEmpty.
			return string.Empty;
		}

		public static int getSafeInt(this IDataReader reader, string columnName)
		{
			int ordinal = reader.GetOrdinal(columnName);
			// Going through ToString and Parse accepts text columns as well; the text is trimmed
			// first, and a non-numeric value throws FormatException.
			if (!reader.IsDBNull(ordinal)) return int.Parse(reader[ordinal].ToString().Trim());
			// -1 stands for NULL and cannot be told apart from a stored -1.
			return -1;
		}

		public static short getSafeShort(this IDataReader reader, string columnName)
		{
			int ordinal = reader.GetOrdinal(columnName);
			if (!reader.IsDBNull(ordinal)) return short.Parse(reader[ordinal].ToString().Trim());
			return -1;
		}

		public static bool? getSafeBool(this IDataReader reader, string columnName)
		{
			int ordinal = reader.GetOrdinal(columnName);
			// bool.Parse accepts only true/false text; a bit column's ToString gives True or
			// False, which it accepts.
			if (!reader.IsDBNull(ordinal))
				return bool.Parse(reader[ordinal].ToString().Trim());

			return null;
		}
		public static float? getSafeFloat(this IDataReader reader, string columnName)
		{
			int ordinal = reader.GetOrdinal(columnName);
			if (!reader.IsDBNull(ordinal)) return float.Parse(reader[ordinal].ToString().Trim());
			return null;
		}

		public static double? getSafeDouble(this IDataReader reader, string columnName)
		{
			int ordinal = reader.GetOrdinal(columnName);
			if (!reader.IsDBNull(ordinal)) return double.Parse(reader[ordinal].ToString().Trim());
			return null;
		}

		public static DateTime? getSafeDateTime(this IDataReader reader, string columnName)
		{
			int ordinal = reader.GetOrdinal(columnName);
			// The value is formatted and parsed again with the current culture, so the sub-second
			// part, which the default ToString omits, is lost.
			if (!reader.IsDBNull(ordinal))
				return DateTime.Parse(reader[ordinal].ToString().Trim());

			return null;
		}
	}
}
