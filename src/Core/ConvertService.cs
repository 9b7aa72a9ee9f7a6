using System;

namespace Torvoza.Core
{
    /// <summary>
    /// Converts values read from the database; null and DBNull give the type's default.
    /// </summary>
    public static class ConvertService
    {
        public static int ConvertToInt(object value)
        {
            return IsNull(value) ? 0 : Convert.ToInt32(value);
        }

        public static DateTime ConvertToDateTime(object value)
        {
            return IsNull(value) ? DateTime.MinValue : Convert.ToDateTime(value);
        }

        public static bool ConvertToBool(object value)
        {
            return IsNull(value) ? false : Convert.ToBoolean(value);
        }

        private static bool IsNull(object value)
        {
            return value == null || value == DBNull.Value;
        }
    }
}
