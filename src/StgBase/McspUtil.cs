/*
 * Helpers that read ADO.NET values and shape text for SQL Server. The IsNull overloads and
 * GetScalar methods turn DBNull or an empty first table into defaults, and the string helpers
 * prepare text for parameters, LIKE patterns and full-text conditions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;

namespace TORVINIA.MailCarrier.StgBase
{
    public class McspUtil
    {
        /// <summary>
        /// Only DBNull counts as null here, so a C# null returns false.
        /// </summary>
        public static bool IsNull(object obj)
        {
            return obj is DBNull;
        }

        /// <summary>
        /// Each typed overload casts a non-DBNull value directly, so a boxed value of another type,
        /// such as a long given to the int overload, throws InvalidCastException.
        /// </summary>
        public static string IsNull(object obj, string defaultValue)
        {
            return (obj is DBNull) ? defaultValue : (string)obj;
        }

        public static int IsNull(object obj, int defaultValue)
        {
            return (obj is DBNull) ? defaultValue : (int)obj;
        }

        public static long IsNull(object obj, long defaultValue)
        {
            return (obj is DBNull) ? defaultValue : (long)obj;
        }

        public static Guid IsNull(object obj, Guid defaultValue)
        {
            return (obj is DBNull) ? defaultValue : (Guid)obj;
        }

        public static bool IsNull(object obj, bool defaultValue)
        {
            return (obj is DBNull) ? defaultValue : (bool)obj;
        }

        public static DateTime IsNull(object obj, DateTime defaultValue)
        {
            return (obj is DBNull) ? defaultValue : (DateTime)obj;
        }

        /// <summary>
        /// Folds the 16 Guid bytes as hash = 37 * hash + byte, wrapping on overflow in an unchecked
        /// context, then takes the remainder modulo 5003; a negative remainder such as -10 is
        /// lifted to 4993, so the result lies from 0 to 5002.
        /// </summary>
        public static int GetHashValueFromGuid(Guid guid)
        {
            int hashValue = 0;
            byte[] array = guid.ToByteArray();
            for (int i = 0; i < array.GetLength(0); ++i)
            {
                hashValue = 37 * hashValue + array[i];
            }
            hashValue %= 5003;
            if (hashValue < 0)
            {
                hashValue += 5003;
            }
            return hashValue;
        }

        /// <summary>
        /// An empty first table yields 0, a DBNull cell throws on the cast, and a DataSet with no
        /// tables throws on Tables[0].
        /// </summary>
        public static int GetScalarInt32(DataSet ds, string fieldName)
        {
            return (ds.Tables[0].Rows.Count > 0) ? (int)ds.Tables[0].Rows[0][fieldName] : 0;
        }

        public static long GetScalarInt64(DataSet ds, string fieldName)
        {
            return (ds.Tables[0].Rows.Count > 0) ? (long)ds.Tables[0].Rows[0][fieldName] : 0;
        }

        public static string GetScalarString(DataSet ds, string fieldName)
        {
            return (ds.Tables[0].Rows.Count > 0) ? (string)ds.Tables[0].Rows[0][fieldName] : null;
        }

        public static Guid GetScalarGuid(DataSet ds, string fieldName)
        {
            return (ds.Tables[0].Rows.Count > 0) ? (Guid)ds.Tables[0].Rows[0][fieldName] : Guid.Empty;
        }

        /// <summary>
        /// Trims surrounding white space and turns blank input into SqlString.Null; a null value
        /// throws.
        /// </summary>
        public static SqlString GetSqlString(string value)
        {
            string newVal = value.Trim();
            return (newVal == "") ? SqlString.Null : new SqlString(newVal);
        }

        /// <summary>
        /// The bracket is escaped before % and _ so the brackets added for them are not escaped
        /// again; for example 50%_a becomes 50[%][_]a.
        /// </summary>
        public static string GetKeyword4Like(string keyword)
        {
            keyword = keyword.Replace("'", "''");
            keyword = keyword.Replace("[", "[[]");
            keyword = keyword.Replace("%", "[%]");
            keyword = keyword.Replace("_", "[_]");
            return keyword;
        }

        /// <summary>
        /// Builds a quoted prefix term, so mail becomes "mail*"; a lone reserved word such as or
        /// gets an extra inner pair of quotes, and blank input gives an empty quoted phrase.
        /// </summary>
        public static string GetKeyword4FullText(string keyword)
        {
            if (string.IsNullOrWhiteSpace(keyword))
            {
                return "\"\"";
            }

            var newKeyword = keyword.Replace("\"", "\"\"").Replace("'","''");

            var reservedWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "AND", "OR", "NOT", "NEAR" };

            if (reservedWords.Contains(newKeyword.Trim()))
            {
                newKeyword = "\"" + newKeyword + "\"";
            }

            return "\"" + newKeyword.Trim() + "*\"";
        }
    }
}
