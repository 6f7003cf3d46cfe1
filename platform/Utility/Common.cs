using System;

namespace TrackIt.Utility.Common
{
    /// <summary>
    /// Value checks shared by the components.
    /// </summary>
    public static class ValueUtility
    {
        public static bool IsEmptyOrNullString(string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsNotEmptyOrNullString(string value)
        {
            return !IsEmptyOrNullString(value);
        }

        /// <summary>
        /// Throws ArgumentNullException, named after the argument, when the value is null.
        /// </summary>
        public static void AssertNotNullObject(string name, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }

    /// <summary>
    /// The same checks as extension methods; a null string is empty.
    /// </summary>
    public static class StringExtensions
    {
        public static bool IsEmptyOrNullString(this string value)
        {
            return ValueUtility.IsEmptyOrNullString(value);
        }

        public static bool IsNotEmptyOrNullString(this string value)
        {
            return ValueUtility.IsNotEmptyOrNullString(value);
        }
    }
}
