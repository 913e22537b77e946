/*
 * Converts values between types and trims date parts. The general converter first passes the value
 * through unchanged, then tries IConvertible. It then falls back to the TypeDescriptor converter
 * of the destination type, then that of the source type, and finally to enum and nullable
 * fallbacks. Small extensions turn any object into a nullable int or bool, giving null instead of
 * throwing when parsing fails.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace AlraNix.Domain.Helpers
{
    public static class ConvertHelpers
    {
        /// <summary>
        /// Null stays null; otherwise the non-nullable overload does the trimming.
        /// </summary>
        public static DateTime? TrimSeconds(this DateTime? date)
        {
            return date?.TrimSeconds();
        }

        /// <summary>
        /// Drops seconds and all smaller ticks, and always stamps the result as Local without
        /// shifting the clock value, e.g. 14:07:59.8 UTC becomes 14:07:00 Local.
        /// </summary>
        public static DateTime TrimSeconds(this DateTime date)
        {
            return new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, 0, DateTimeKind.Local);
        }


        public static object ConvertSimpleType(CultureInfo culture, object value, Type destinationType)
        {
            // Runs before the blank-string check, so a whitespace string requested as string comes
            // back unchanged rather than null.
            if (value == null || destinationType.IsInstanceOfType(value))
            {
                return value;
            }

            // Any whitespace-only string counts as blank, not just the empty one.
            if (value is string stringValue && stringValue.Trim().Length == 0)
            {
                // the empty string is treated as null
                return null;
            }

            var valueAsIConvertible = value as IConvertible;
            if (valueAsIConvertible != null)
            {
                try
                {
                    return valueAsIConvertible.ToType(destinationType, culture);
                }
                catch
                {
                    // just in case one of the custom IConvertible implementations throws an exception,
                    // let's try later to convert by other means
                }
            }

            // in case IConvertible is not supported, try to perform the conversion by using the TypeConverter
            var converter = TypeDescriptor.GetConverter(destinationType);
            // When the destination's converter cannot read this source type, the variable switches
            // to the source type's converter, so the later ConvertTo call uses that one.
            var canConvertFrom = converter.CanConvertFrom(value.GetType());
            if (!canConvertFrom)
            {
                converter = TypeDescriptor.GetConverter(value.GetType());
            }

            if (!canConvertFrom && !converter.CanConvertTo(destinationType))
            {
                // EnumConverter cannot convert integer, so we verify manually
                if (destinationType.IsEnum && value is int)
                {
                    return Enum.ToObject(destinationType, (int)value);
                }

                // special case for nullable type
                Type nonNullableDestinationType = Nullable.GetUnderlyingType(destinationType);
                if (nonNullableDestinationType != null)
                {
                    // Retries against the underlying type, e.g. int? becomes int; the boxed result
                    // still fits the nullable target.
                    return ConvertSimpleType(culture, value, nonNullableDestinationType);
                }

                throw new InvalidOperationException(String.Format(CultureInfo.CurrentCulture, "The parameter conversion from type '{0}' to type '{1}' failed because no type converter can convert between these types.", value.GetType().FullName, destinationType.FullName));
            }

            try
            {
                // returns converted type from a type converter
                if (canConvertFrom)
                {
                    return converter.ConvertFrom(null, culture, value);
                }

                return converter.ConvertTo(null, culture, value, destinationType);
            }
            catch (Exception ex)
            {
                // Converter failures are wrapped so callers see one exception type, with the cause
                // kept as the inner exception.
                throw new InvalidOperationException(String.Format(CultureInfo.CurrentCulture, "The parameter conversion from type '{0}' to type '{1}' failed. See the inner exception for more information.", value.GetType().FullName, destinationType.FullName), ex);
            }
        }


        /// <summary>
        /// A boxed int is returned as is; anything else goes through ToString and int.TryParse, so
        /// 5L gives 5 while 3.7 or null gives null.
        /// </summary>
        public static int? ToInteger(this object obj)
        {
            int res = 0;
            if (obj != null)
            {
                if (obj is int @int)
                {
                    return @int;
                }

                if (int.TryParse(obj?.ToString(), out res))
                {
                    return res;
                }
            }

            return null;
        }

        /// <summary>
        /// A boxed bool is returned directly and other values are parsed from their text, so "True"
        /// or " false " parse while "1" gives null.
        /// </summary>
        public static bool? ToBool(this object obj)
        {
            bool res = false;
            if (obj != null)
            {
                if (obj is bool @bool)
                {
                    return @bool;
                }

                if (bool.TryParse(obj?.ToString(), out res))
                {
                    return res;
                }
            }

            return null;
        }
    }
}
