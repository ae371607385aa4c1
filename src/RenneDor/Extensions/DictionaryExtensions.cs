/*
 * Extension methods that treat a Dictionary<string, object> as a record of named fields. They copy
 * readable properties of objects into it, add clock fields, read typed values back with defaults,
 * test rows against small filter expressions, substitute ${NAME} placeholders in text, and render
 * the contents as text or as a DataTable. Filtering runs from Filter to CompareExpression, which
 * splits an expression on & and |, and then to CompareSingleExpression, which peels off the
 * operator and dispatches on the field's runtime type name to a typed comparer. Regex filters
 * write their named groups back into the row under test, so later filters and Resolve calls on
 * that row can read them. Resolve looks names up in the dictionary, then in the extra data, then
 * in environment variables, and ResolveAll reruns it over the dictionary's string values until a
 * pass finds no "${" or the pass limit is reached.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace MelleRix.RenneDor.Extensions {
    /// <summary>
    /// Members are static and keep nothing between calls. They work on their arguments, plus
    /// environment variables in the Resolve methods and the system clock in AddTimeFields.
    /// </summary>
    public static class DictionaryExtensions {
        /// <summary>
        /// Merges source into destination through the indexer, so a key present in both takes the
        /// source value instead of throwing as the built-in Dictionary.Add would. Example:
        /// destination {A=1} and source {A=2, B=3} give {A=2, B=3}. Key matching follows
        /// destination's comparer, and source is not changed.
        /// </summary>
        public static void Add(this Dictionary<string, object> destination, Dictionary<string, object> source) {
            foreach (var nameValuePair in source) {
                //
                // Overwrite existing.
                //
                destination[nameValuePair.Key] = nameValuePair.Value;
            }
        }
        /// <summary>
        /// Flattens the public readable properties of dataObject into destination under the key
        /// prefix + name + suffix. With prefix "ORDER_" and an empty suffix, a property Total lands
        /// at "ORDER_Total". DictionaryIgnoreAttribute drops a property, and
        /// DictionaryNameAttribute replaces the name part while the prefix and suffix still wrap
        /// it. Existing keys are overwritten. A null dataObject throws at GetType before any
        /// property is read.
        /// </summary>
        public static void Add(this Dictionary<string, object> destination, object dataObject, string prefix, string suffix) {
            // Type.GetProperties without binding flags returns public instance and static
            // properties. Indexers pass the CanRead test, but GetValue with no index arguments
            // throws for them, so the catch drops them.
            foreach (var property in dataObject.GetType().GetProperties().Where(a => a.CanRead)) {
                // The try wraps each property on its own, so an attribute lookup or getter that
                // throws skips just that property and the loop moves on to the next.
                try {
                    var propertyName = property.Name;
                    var customAttributes = property.GetCustomAttributes(typeof(DictionaryIgnoreAttribute), true);
                    if (customAttributes.Length > 0) {
                        continue;
                    }

                    customAttributes = property.GetCustomAttributes(typeof(DictionaryNameAttribute), true);
                    if (customAttributes.Length > 0) {
                        // When several DictionaryNameAttribute instances come back, only the first
                        // one in the returned array is used.
                        propertyName = ((DictionaryNameAttribute)customAttributes[0]).Name; // Override Name.
                    }

                    var propertyValue = property.GetValue(dataObject, null);
                    // Primitives are judged by the declared type (bool, char, the integer types,
                    // double, float; not decimal or enums), while string, Guid and DateTime are
                    // tested on the runtime value. So a null string property is skipped. A
                    // DateTime? holding a value is kept because it boxes as DateTime. An int?
                    // holding 5 is skipped because its declared type is Nullable and its value is
                    // neither string, Guid nor DateTime.
                    if ((property.PropertyType.IsPrimitive
                        || (propertyValue is string)
                        || (propertyValue is Guid)
                        || (propertyValue is DateTime))) {
                        string fieldName = prefix + propertyName + suffix;
                        // When two properties produce the same key, for example through
                        // DictionaryNameAttribute, the one reflected later wins.
                        destination[fieldName] = propertyValue;
                    }
                }
                catch {

                }
            }
        }
        /// <summary>
        /// Same flattening as the Add above, limited to properties whose CLR name appears in
        /// propertyNamesToInclude. The list is checked against the original property name before
        /// DictionaryNameAttribute renames it, with ordinal, case-sensitive string equality. A null
        /// list includes every property and an empty list includes none. A null dataObject throws
        /// at GetType.
        /// </summary>
        public static void Add(this Dictionary<string, object> destination, object dataObject, string prefix, string suffix, List<string> propertyNamesToInclude) {
            foreach (var property in dataObject.GetType().GetProperties().Where(a => a.CanRead)) {
                try {
                    var propertyName = property.Name;
                    if (propertyNamesToInclude != null && !propertyNamesToInclude.Contains(propertyName)) {
                        continue;
                    }

                    {
                        var customAttributes = property.GetCustomAttributes(typeof(DictionaryIgnoreAttribute), true);
                        if (customAttributes.Length > 0) {
                            continue;
                        }

                        customAttributes = property.GetCustomAttributes(typeof(DictionaryNameAttribute), true);
                        if (customAttributes.Length > 0) {
                            propertyName = ((DictionaryNameAttribute)customAttributes[0]).Name; // Override Name.
                        }
                        var propertyValue = property.GetValue(dataObject, null);
                        if ((property.PropertyType.IsPrimitive 
                            || (propertyValue is string) 
                            || (propertyValue is Guid) 
                            || (propertyValue is DateTime))) {
                            string fieldName = prefix + propertyName + suffix;
                            destination[fieldName] = propertyValue;
                        }
                    }
                }
                catch {

                }
            }
        }
        /// <summary>
        /// Writes the current time under fixed keys, first as local time and then as UTC, from a
        /// single DateTime.Now reading so both sets describe the same instant. DATE_NOW and
        /// DATE_UTC_NOW hold DateTime values and the rest hold strings. The part fields are
        /// unpadded, so 09:05:07 gives TIME_HOUR "9" and TIME_MINUTE "5", while TIME_FULL stays
        /// "09:05:07". DayOfWeek.ToString gives the enum name, such as "Monday". Calling again
        /// overwrites the previous values.
        /// </summary>
        public static void AddTimeFields(this Dictionary<string, object> destination) {
            var time = DateTime.Now;   // Local time.
            destination["DATE_NOW"] = time;
            // In custom format strings ':' and '/' stand for the culture's time and date
            // separators, so TIME_FULL and DATE_FULL follow the current culture rather than always
            // showing ':' and '/'.
            destination["TIME_FULL"] = time.ToString("HH:mm:ss");
            destination["DATE_FULL"] = time.ToString("yyyy/MM/dd");
            destination["TIME_HOUR"] = time.Hour.ToString();
            destination["TIME_MINUTE"] = time.Minute.ToString();
            destination["TIME_SECOND"] = time.Second.ToString();
            destination["TIME_MILLI"] = time.Millisecond.ToString();
            destination["DATE_YEAR"] = time.Year.ToString();
            destination["DATE_MONTH"] = time.Month.ToString();
            destination["DATE_DAY"] = time.Day.ToString();
            destination["DATE_WEEK_DAY"] = time.DayOfWeek.ToString();
            destination["DATE_DAY_OF_YEAR"] = time.DayOfYear.ToString();

            // DateTime.Now has Kind Local, so ToUniversalTime applies the local zone offset. In a
            // zone at UTC+2, local 01:30 on the 1st becomes 23:30 on the previous day, which can
            // also change DATE_UTC_DAY, the month and the year.
            time = time.ToUniversalTime(); // UTC time.
            destination["DATE_UTC_NOW"] = time;
            destination["TIME_UTC_FULL"] = time.ToString("HH:mm:ss");
            destination["DATE_UTC_FULL"] = time.ToString("yyyy/MM/dd");
            destination["TIME_UTC_HOUR"] = time.Hour.ToString();
            destination["TIME_UTC_MINUTE"] = time.Minute.ToString();
            destination["TIME_UTC_SECOND"] = time.Second.ToString();
            destination["TIME_UTC_MILLI"] = time.Millisecond.ToString();
            destination["DATE_UTC_YEAR"] = time.Year.ToString();
            destination["DATE_UTC_MONTH"] = time.Month.ToString();
            destination["DATE_UTC_DAY"] = time.Day.ToString();
            destination["DATE_UTC_WEEK_DAY"] = time.DayOfWeek.ToString();
            destination["DATE_UTC_DAY_OF_YEAR"] = time.DayOfYear.ToString();
        }
        /// <summary>
        /// Like Add, but the key comes from ToUnderscores applied to the property name with prefix
        /// and suffix, and the whole result is upper-cased. A null dataObject returns without
        /// touching destination. Ignore and rename attributes, the value-type test and the
        /// per-property catch behave as in Add.
        /// </summary>
        public static void AddWithUnderscores(this Dictionary<string, object> destination, object dataObject, string prefix, string suffix) {
            if (dataObject == null) {
                return;
            }

            foreach (var property in dataObject.GetType().GetProperties().Where(a => a.CanRead)) {
                try {
                    var propertyName = property.Name;

                    var customAttributes = property.GetCustomAttributes(typeof(DictionaryIgnoreAttribute), true);
                    if (customAttributes.Length > 0) {
                        continue;
                    }

                    customAttributes = property.GetCustomAttributes(typeof(DictionaryNameAttribute), true);
                    if (customAttributes.Length > 0) {
                        propertyName = ((DictionaryNameAttribute)customAttributes[0]).Name; // Override Name.
                    }

                    var propertyValue = property.GetValue(dataObject, null);
                    if ((property.PropertyType.IsPrimitive
                        || (propertyValue is string)
                        || (propertyValue is Guid)
                        || (propertyValue is DateTime))) {
                        // ToUpper uses the current culture, so the casing of the key can depend on
                        // the culture the thread runs under.
                        string fieldName = (propertyName).ToUnderscores(prefix, suffix).ToUpper(); // ProjectBid -> PROJECT_BID.

                        destination[fieldName] = propertyValue;
                    }
                }
                catch {

                }
            }
        }
        /// <summary>
        /// Combines the include list of the second Add with the underscore naming of
        /// AddWithUnderscores. The list is matched against the original CLR property name, so an
        /// entry must read "ProjectBid", not the upper-cased key. A null list includes every
        /// property.
        /// </summary>
        public static void AddWithUnderscores(this Dictionary<string, object> destination, object dataObject, string prefix, string suffix, List<string> propertyNamesToInclude) {
            if (dataObject == null) {
                return;
            }

            foreach (var property in dataObject.GetType().GetProperties().Where(a => a.CanRead)) {
                try {
                    var propertyName = property.Name;
                    if (propertyNamesToInclude != null &&
                        !propertyNamesToInclude.Contains(propertyName)) {
                        continue;
                    }
                    {
                        var customAttributes = property.GetCustomAttributes(typeof(DictionaryIgnoreAttribute), true);
                        if (customAttributes.Length > 0) {
                            continue;
                        }

                        customAttributes = property.GetCustomAttributes(typeof(DictionaryNameAttribute), true);
                        if (customAttributes.Length > 0) {
                            propertyName = ((DictionaryNameAttribute)customAttributes[0]).Name; // Override Name.
                        }
                        var propertyValue = property.GetValue(dataObject, null);
                        if ((property.PropertyType.IsPrimitive
                            || (propertyValue is string)
                            || (propertyValue is Guid)
                            || (propertyValue is DateTime))) {
                            string fieldName = (propertyName).ToUnderscores(prefix, suffix).ToUpper(); // ProjectBid -> PROJECT_BID.

                            destination[fieldName] = propertyValue;
                        }
                    }
                }
                catch {

                }
            }
        }
        /// <summary>
        /// Removes each key that begins with pattern, read as a literal prefix rather than a regex.
        /// The keys are copied into a list first because removing entries while enumerating Keys
        /// would invalidate the enumerator. StartsWith(string) compares with the current culture,
        /// and an empty pattern matches every key, so it clears the dictionary.
        /// </summary>
        public static void ClearByPattern(this Dictionary<string, object> data, string pattern) {
            var fieldNames = data.Keys.Where(a => a.StartsWith(pattern)).ToList();
            foreach (var fieldName in fieldNames) {
                data.Remove(fieldName);
            }
        }
        /// <summary>
        /// Returns true only when every &amp;-separated part matches on its own, stopping at the
        /// first failure. CompareExpression uses it for the pieces of a |-led expression.
        /// </summary>
        private static bool CompareAndedExpression(Dictionary<string, object> currentDataRow, object dataValue, string filterValue) {
            var matched = true;
            // The split pattern also swallows whitespace around each &, so ">=3 & <10" yields
            // ">=3" and "<10".
            string[] andedValues = Regex.Split(filterValue, @"\s*&\s*");
            foreach (var andedValue in andedValues) {
                if (!CompareSingleExpression(currentDataRow, dataValue, andedValue)) {
                    matched = false;
                    break;
                }
            }
            return matched;
        }
        /// <summary>
        /// Booleans support only equality. "=", "==" or no operator test equality, "&lt;&gt;" and
        /// "!=" test inequality, and every other operator returns false. CompareSingleExpression
        /// calls this for values whose type name is Boolean, which the cast expects.
        /// </summary>
        private static bool CompareBoolean(Dictionary<string, object> currentDataRow, object dataValue, bool booleanValue, string operand) {
            switch (operand) {
                case "=":
                case "==":
                case "":
                    return ((bool)dataValue) == booleanValue;
                case "<>":
                case "!=":
                    return ((bool)dataValue) != booleanValue;
                default:
                    break;
            }
            return false;
        }
        /// <summary>
        /// DateTime.CompareTo compares ticks without regard to Kind, so a UTC value and a local
        /// value with the same clock reading compare equal. All six operators are supported, and
        /// unrecognised ones return false.
        /// </summary>
        private static bool CompareDateTime(Dictionary<string, object> currentDataRow, object dataValue, DateTime dateValue, string operand) {
            // -1 if dataValue < filterValue
            //  0 if dataValue = filterValue
            //  1 if dataValue > filterValue
            var compareResult = ((DateTime)dataValue).CompareTo(dateValue);

            switch (operand) {
                case "<":
                    return (compareResult < 0);
                case "<=":
                    return (compareResult <= 0);
                case ">":
                    return (compareResult > 0);
                case ">=":
                    return (compareResult >= 0);
                case "=":
                case "==":
                case "":
                    return (compareResult == 0);
                case "<>":
                case "!=":
                    return (compareResult != 0);
                default:
                    break;
            }
            return false;
        }
        /// <summary>
        /// Ordering operators compare exactly, but equality uses an absolute tolerance of 0.00001:
        /// 1.000001 against 1.0 differs by 0.000001 and counts as equal. Because "!=" needs a
        /// difference strictly above the tolerance, a difference equal to the tolerance is neither
        /// equal nor unequal.
        /// </summary>
        private static bool CompareDouble(Dictionary<string, object> currentDataRow, object dataValue, double doubleValue, string operand) {
            switch (operand) {
                case "<":
                    return ((double)dataValue) < doubleValue;
                case "<=":
                    return ((double)dataValue) <= doubleValue;
                case ">":
                    return ((double)dataValue) > doubleValue;
                case ">=":
                    return ((double)dataValue) >= doubleValue;
                case "=":
                case "==":
                case "":
                    return Math.Abs(((double)dataValue - doubleValue)) < 0.00001;
                case "<>":
                case "!=":
                    return Math.Abs(((double)dataValue - doubleValue)) > 0.00001;
                default:
                    break;
            }
            return false;
        }
        /// <summary>
        /// Entry point for one filter expression against one field value. A leading &amp; makes the
        /// rest a conjunction of &amp;-separated parts, each of which may be a |-separated
        /// alternative. A leading | makes the rest a disjunction of |-separated parts, each of
        /// which may be &amp;-separated. Without either marker the whole text is one single
        /// expression and is not split. Example: "&amp;&gt;=1|=0 &amp; &lt;10" means (&gt;=1 or =0)
        /// and &lt;10. There are only these two levels and no parentheses. A null filterValue
        /// throws.
        /// </summary>
        public static bool CompareExpression(Dictionary<string, object> currentDataRow, object dataValue, string filterValue) {
            var matched = false;
            if (filterValue.StartsWith("&")) {
                // The marker is removed before splitting so that the first part does not come out
                // empty.
                filterValue = filterValue.Substring(1);
                matched = true; // Must match all.
                string[] andedValues = Regex.Split(filterValue, @"\s*&\s*");
                foreach (var andedValue in andedValues) {
                    if (!CompareOredExpression(currentDataRow, dataValue, andedValue)) {
                        matched = false;
                        break;
                    }
                }
            } else if (filterValue.StartsWith("|")) {
                filterValue = filterValue.Substring(1);
                matched = false; // Must match any.
                // The | is escaped in the pattern because a bare | means alternation in a regex.
                string[] oredValues = Regex.Split(filterValue, @"\s*\|\s*");
                foreach (var orValue in oredValues) {
                    if (CompareAndedExpression(currentDataRow, dataValue, orValue)) {
                        matched = true;
                        break;
                    }
                }
            } else {
                matched = true; // Must match all.
                                // Base case.
                if (!CompareSingleExpression(currentDataRow, dataValue, filterValue)) {
                    matched = false;
                }
            }
            return matched;
        }
        /// <summary>
        /// Guids support only equality and inequality; ordering operators return false.
        /// </summary>
        private static bool CompareGuid(Dictionary<string, object> currentDataRow, object dataValue, Guid guidValue, string operand) {
            switch (operand) {
                case "=":
                case "==":
                case "":
                    return ((Guid)dataValue == guidValue);
                case "<>":
                case "!=":
                    return ((Guid)dataValue != guidValue);
                default:
                    break;
            }
            return false;
        }
        /// <summary>
        /// Unboxes dataValue as int and compares through CompareTo, so "&lt;" is true when the
        /// field is below the filter value: a field of 3 matches "&lt;5".
        /// </summary>
        private static bool CompareInt32(Dictionary<string, object> currentDataRow, object dataValue, int filterValue, string operand) {
            int result = ((int)dataValue).CompareTo(filterValue);

            switch (operand) {
                case "<":
                    return (result < 0);
                case "<=":
                    return (result <= 0);
                case ">":
                    return (result > 0);
                case ">=":
                    return (result >= 0);
                case "=":
                case "==":
                case "":
                    return (result == 0);
                case "<>":
                case "!=":
                    return (result != 0);
                default:
                    break;
            }
            return false;
        }
        /// <summary>
        /// The Int64 counterpart of CompareInt32. It also serves '#'-prefixed operators, because
        /// CompareSingleExpression converts the field to long before dispatching.
        /// </summary>
        private static bool CompareInt64(Dictionary<string, object> currentDataRow, object dataValue, long filterValue, string operand) {
            long longResult = ((long)dataValue).CompareTo(filterValue);

            switch (operand) {
                case "<":
                    return (longResult < 0);
                case "<=":
                    return (longResult <= 0);
                case ">":
                    return (longResult > 0);
                case ">=":
                    return (longResult >= 0);
                case "=":
                case "==":
                case "":
                    return (longResult == 0);
                case "<>":
                case "!=":
                    return (longResult != 0);
                default:
                    break;
            }
            return false;
        }
        /// <summary>
        /// True as soon as one |-separated part matches on its own. An expression with no | is a
        /// single part.
        /// </summary>
        private static bool CompareOredExpression(Dictionary<string, object> currentDataRow, object dataValue, string filterValue) {
            var matched = false;
            string[] oredValues = Regex.Split(filterValue, @"\s*\|\s*");
            foreach (var oredValue in oredValues) {

                if (CompareSingleExpression(currentDataRow, dataValue, oredValue)) {
                    matched = true;
                    break;
                }
            }
            return matched;
        }
        /// <summary>
        /// Parses one expression into an operator and a value, optionally coerces the field, then
        /// dispatches on the field's runtime type name to a typed comparer. Types not listed, such
        /// as Decimal, Single, Byte or enums, fall through and give false. Filter text that cannot
        /// be converted, such as a malformed Guid or date, makes the conversion throw, and the
        /// exception leaves Filter.
        /// </summary>
        public static bool CompareSingleExpression(Dictionary<string, object> currentDataRow, object dataValue, string filterValue) {
            var matched = false;
            var operand = "";

            //
            // Determine expression.
            //
            var regex = new Regex(@"^\s*([<>!$#=~]+)\s*(.*?)\s*$", RegexOptions.IgnoreCase);
            // The operator is the longest leading run of the characters < > ! $ # = ~, and the
            // value is the rest with surrounding whitespace trimmed: "  >= 10 " gives ">=" and
            // "10". A value that itself starts with one of these characters is absorbed into the
            // operator. Text with no leading operator fails the match, leaving the operator empty
            // and the value untrimmed, and the comparers treat an empty operator as equality.
            var match = regex.Match(filterValue);
            if (match.Success) {
                operand = match.Groups[1].Value;
                filterValue = match.Groups[2].Value;
            }
            // A leading $ compares the field as its ToString text, so "$<B" on an int field 42
            // compares "42" with "B" ordinally. Only this first marker is stripped, and the
            // remainder is the operator proper.
            if (operand.StartsWith("$")) {
                operand = operand.Substring(1);
                //
                // Convert to string value.
                //
                dataValue = dataValue?.ToString();
            } else if (operand.StartsWith("#")) {
                // A leading # converts the field with Convert.ToInt64, which returns 0 for null,
                // so under # a missing value compares as 0 instead of failing. A non-numeric
                // string throws FormatException, and a double is rounded to the nearest integer.
                operand = operand.Substring(1);
                //
                // Convert to long value.
                //
                dataValue = Convert.ToInt64(dataValue);
            }
            // A null field fails every operator, including "!=" and "!~".
            if (dataValue == null) {
                return false;
            }

            switch (dataValue.GetType().Name) {
                case "String":
                    matched = CompareString(currentDataRow, dataValue.ToString(), filterValue, operand);
                    break;
                case "Guid":
                    // new Guid accepts the standard Guid text formats and throws FormatException
                    // on anything else.
                    matched = CompareGuid(currentDataRow, dataValue, new Guid(filterValue), operand);
                    break;
                case "Int32":
                    matched = CompareInt32(currentDataRow, dataValue, filterValue.ToInt32Ex(0), operand);
                    break;
                case "Int64":
                    matched = CompareInt64(currentDataRow, dataValue, filterValue.ToInt64Ex(0), operand);
                    break;
                case "UInt32":
                    matched = CompareUInt32(currentDataRow, dataValue, filterValue.ToUInt32Ex(0), operand);
                    break;
                case "UInt64":
                    matched = CompareUInt64(currentDataRow, dataValue, filterValue.ToUInt64Ex(0), operand);
                    break;
                case "Double":
                    matched = CompareDouble(currentDataRow, dataValue, filterValue.ToDoubleEx(0), operand);
                    break;
                case "Boolean":
                    matched = CompareBoolean(currentDataRow, dataValue, filterValue.ToBooleanEx(), operand);
                    break;
                case "DateTime":
                    // Convert.ToDateTime parses with the current culture and throws
                    // FormatException when the text is not a date.
                    matched = CompareDateTime(currentDataRow, dataValue, Convert.ToDateTime(filterValue), operand);
                    break;
            }
            return matched;
        }
        /// <summary>
        /// Regex operators match case-insensitively. All other operators use ordinal comparison,
        /// which is case-sensitive and culture-independent, so "B" sorts before "a" because 'B' is
        /// 66 and 'a' is 97. Unknown operators return false.
        /// </summary>
        private static bool CompareString(Dictionary<string, object> currentDataRow, string dataValue, string filterValue, string operand) {
            switch (operand) {
                case "~":
                case "=~":
                    var regex = new Regex(filterValue, RegexOptions.IgnoreCase);
                    // Before matching, the field text goes through Resolve against the row, so
                    // ${NAME} placeholders inside the value are replaced by row fields first. The
                    // static call passes currentDataRow as the dictionary.
                    var match = regex.Match(Resolve(currentDataRow, dataValue));
                    if (match.Success) {
                        var groupNames = regex.GetGroupNames();
                        if (currentDataRow != null) {
                            foreach (var groupName in groupNames) {
                                // Each group name is written into the row upper-cased, including
                                // the numbered group "0" that holds the whole match. Example:
                                // filter "~(?<code>\d+)" on "AB12" sets CODE to "12" and "0" to
                                // "12". A null row skips the writes, but the result is still true.
                                currentDataRow[groupName.ToUpper()] = match.Groups[groupName].Value;
                            }
                        }
                        return true;
                    }
                    break;
                case "!~":
                var notRegex = new Regex(filterValue, RegexOptions.IgnoreCase);
                var notMatch = notRegex.Match(Resolve(currentDataRow, dataValue));
                if (!notMatch.Success) {
                    // For "!~", success means there was no match, so the values written come from
                    // the failed match and are empty strings; each named group therefore sets its
                    // row field to "".
                    var notGroupNames = notRegex.GetGroupNames();
                    if (currentDataRow != null) {
                        foreach (var groupName in notGroupNames) {
                            currentDataRow[groupName.ToUpper()] = notMatch.Groups[groupName].Value;
                        }
                    }
                    return true;
                }
                    break;
                case "":
                case "=":
                case "==":
                    // Equality ignores argument order. The ordering cases pass dataValue first, so
                    // "<" means the field sorts before the filter text.
                    if (String.CompareOrdinal(filterValue, dataValue) == 0) {
                        return true;
                    }
                    break;
                case "<>":
                case "!=":
                    if (String.CompareOrdinal(filterValue, dataValue) != 0) {
                        return true;
                    }
                    break;
                case "<":
                    if (String.CompareOrdinal(dataValue, filterValue) < 0) {
                        return true;
                    }
                    break;
                case "<=":
                    if (String.CompareOrdinal(dataValue, filterValue) <= 0) {
                        return true;
                    }
                    break;
                case ">":
                    if (String.CompareOrdinal(dataValue, filterValue) > 0) {
                        return true;
                    }
                    break;
                case ">=":
                    if (String.CompareOrdinal(dataValue, filterValue) >= 0) {
                        return true;
                    }
                    break;
            }
            return false;
        }
        private static bool CompareUInt32(Dictionary<string, object> currentDataRow, object dataValue, UInt32 uintValue, string operand) {
            switch (operand) {
                case "<":
                    return ((UInt32)dataValue) < uintValue;
                case "<=":
                    return ((UInt32)dataValue) <= uintValue;
                case ">":
                    return ((UInt32)dataValue) > uintValue;
                case ">=":
                    return ((UInt32)dataValue) >= uintValue;
                case "=":
                case "==":
                case "":
                    return ((UInt32)dataValue) == uintValue;
                case "<>":
                case "!=":
                    return ((UInt32)dataValue) != uintValue;
                default:
                    break;
            }
            return false;
        }
        private static bool CompareUInt64(Dictionary<string, object> currentDataRow, object dataValue, UInt64 ulongValue, string operand) {
            switch (operand) {
                case "<":
                    return ((UInt64)dataValue) < ulongValue;
                case "<=":
                    return ((UInt64)dataValue) <= ulongValue;
                case ">":
                    return ((UInt64)dataValue) > ulongValue;
                case ">=":
                    return ((UInt64)dataValue) >= ulongValue;
                case "=":
                case "==":
                case "":
                    return ((UInt64)dataValue) == ulongValue;
                case "<>":
                case "!=":
                    return ((UInt64)dataValue) != ulongValue;
                default:
                    break;
            }
            return false;
        }
        /// <summary>
        /// Lists every entry on its own line ending in "\n", with keys sorted by the default string
        /// comparer, which is culture-sensitive.
        /// </summary>
        public static string Dump(this Dictionary<string, object> data) {
            StringBuilder sb = new StringBuilder();
            var keys = data.Keys.OrderBy(a => a);
            foreach (var key in keys) {
                // The format places the type name before the value, giving lines such as "AGE
                // (Int32) = 42". A null value prints "NULL" with type "NULLTYPE", and DateTime
                // values use GetValue's fixed layout.
                sb.AppendFormat("{0} ({2}) = {1}\n", key, GetValue(data[key]), (data[key] != null ? data[key].GetType().Name : "NULLTYPE"));
            }
            var text = sb.ToString();

            return text;
        }
        /// <summary>
        /// Same layout for string values, so the type column reads String, or NULLTYPE for null.
        /// </summary>
        public static string Dump(this Dictionary<string, string> data) {
            StringBuilder sb = new StringBuilder();
            var keys = data.Keys.OrderBy(a => a);
            foreach (var key in keys) {
                sb.AppendFormat("{0} ({2}) = {1}\n", key, GetValue(data[key]), (data[key] != null ? data[key].GetType().Name : "NULLTYPE"));
            }
            var text = sb.ToString();

            return text;
        }
        /// <summary>
        /// A row passes when every key of filterSet exists in it and that key's expression matches
        /// the field. An empty filterSet passes the row. Keys are checked in filterSet's
        /// enumeration order, and checking stops at the first failure. Because regex filters write
        /// groups into the row, a later key can test a field an earlier filter created, and the row
        /// keeps those writes even when it fails.
        /// </summary>
        public static bool Filter(this Dictionary<string, object> data, Dictionary<string, string> filterSet) {
            var keys = filterSet.Keys;
            var matched = true;
            foreach (var key in keys) {
                var filterValue = filterSet[key];
                // A filter key absent from the row fails it at once, even for a "!=" expression.
                if (!data.ContainsKey(key)) {
                    matched = false;
                    break;
                }
                var dataValue = data[key];
                // data[key] is read inside the loop, after earlier filters may have changed the
                // row.
                matched = CompareExpression(data, dataValue, filterValue);
                if (!matched) {
                    break;
                }

            }
            return matched;
        }
        /// <summary>
        /// Returns a new list holding the same row objects that pass, in their original order. The
        /// input list is not changed, although its rows may receive regex group fields.
        /// </summary>
        public static List<Dictionary<string, object>> Filter(this List<Dictionary<string, object>> data, Dictionary<string, string> filterSet) {
            var newList = new List<Dictionary<string, object>>();
            foreach (var dataRow in data) {
                var matched = dataRow.Filter(filterSet);
                if (matched) {
                    newList.Add(dataRow);
                }
            }
            return newList;
        }
        /// <summary>
        /// Sorts each row into matchedRows or unmatchedRows, appending to whatever they already
        /// contain. Passing null for either list drops those rows.
        /// </summary>
        public static void Filter(this List<Dictionary<string, object>> data, Dictionary<string, string> filterSet, List<Dictionary<string, object>> matchedRows, List<Dictionary<string, object>> unmatchedRows) {
            foreach (var dataRow in data) {
                var matched = dataRow.Filter(filterSet);
                if (matched) {
                    if (matchedRows != null) {
                        matchedRows.Add(dataRow);
                    }
                } else {
                    if (unmatchedRows != null) {
                        unmatchedRows.Add(dataRow);
                    }
                }
            }
        }
        /// <summary>
        /// A stored null comes back as "NULL" through GetValue, not as defaultValue; defaultValue
        /// applies only when the key is absent. DateTime values come back in GetValue's fixed
        /// layout.
        /// </summary>
        public static string FindValue(this Dictionary<string, object> data, string name, string defaultValue) {
            if (data.ContainsKey(name)) {
                return GetValue(data[name]);
            } else {
                return defaultValue;
            }
        }
        /// <summary>
        /// A missing key yields String.Empty as an object, while a key holding null yields null.
        /// </summary>
        public static object Get(this Dictionary<string, object> data, string fieldName) {
            return (data.ContainsKey(fieldName) ? data[fieldName] : String.Empty);
        }
        /// <summary>
        /// A key that holds null still yields null here, not defaultValue.
        /// </summary>
        public static object Get(this Dictionary<string, object> data, string fieldName, object defaultValue) {
            return (data.ContainsKey(fieldName) ? data[fieldName] : defaultValue);
        }
        /// <summary>
        /// The typed getters below follow one pattern: a missing key or a null value gives the
        /// default, and otherwise the value is unboxed. Unboxing needs the exact stored type, so an
        /// int stored under the key makes GetByte, GetInt64 or GetDouble throw InvalidCastException
        /// rather than converting.
        /// </summary>
        public static byte GetByte(this Dictionary<string, object> data, string fieldName, byte defaultValue = 0) {
            if (data.ContainsKey(fieldName)) {
                if (data[fieldName] == null) {
                    return defaultValue;
                }
                return ((byte)data[fieldName]);
            }
            return (defaultValue);
        }
        public static char GetChar(this Dictionary<string, object> data, string fieldName, char defaultValue = '\0') {
            if (data.ContainsKey(fieldName)) {
                if (data[fieldName] == null) {
                    return defaultValue;
                }
                return ((char)data[fieldName]);
            }
            return (defaultValue);
        }
        /// <summary>
        /// Without a default argument, DateTime.MinValue stands for both a missing key and a null
        /// value.
        /// </summary>
        public static DateTime GetDateTime(this Dictionary<string, object> data, string fieldName) {
            if (data.ContainsKey(fieldName)) {
                if (data[fieldName] == null) {
                    return DateTime.MinValue;
                }
                return ((DateTime)data[fieldName]);
            }
            return DateTime.MinValue;
        }
        public static DateTime GetDateTime(this Dictionary<string, object> data, string fieldName, DateTime defaultValue) {
            if (data.ContainsKey(fieldName)) {
                if (data[fieldName] == null) {
                    return defaultValue;
                }
                return ((DateTime)data[fieldName]);
            }
            return (defaultValue);
        }
        public static decimal GetDecimal(this Dictionary<string, object> data, string fieldName, decimal defaultValue = 0) {
            if (data.ContainsKey(fieldName)) {
                if (data[fieldName] == null) {
                    return defaultValue;
                }
                return ((decimal)data[fieldName]);
            }
            return (defaultValue);
        }
        public static double GetDouble(this Dictionary<string, object> data, string fieldName, double defaultValue = 0.0d) {
            if (data.ContainsKey(fieldName)) {
                if (data[fieldName] == null) {
                    return defaultValue;
                }
                return ((double)data[fieldName]);
            }
            return (defaultValue);
        }
        /// <summary>
        /// Guid.Empty stands for both a missing key and a null value, so a stored Guid.Empty cannot
        /// be told apart from either.
        /// </summary>
        public static Guid GetGuid(this Dictionary<string, object> data, string fieldName) {
            if (data.ContainsKey(fieldName)) {
                if (data[fieldName] == null) {
                    return Guid.Empty;
                }
                return ((Guid)data[fieldName]);
            }
            return Guid.Empty;
        }
        public static int GetInt32(this Dictionary<string, object> data, string fieldName, int defaultValue = 0) {
            if (data.ContainsKey(fieldName)) {
                if (data[fieldName] == null) {
                    return defaultValue;
                }
                return ((int)data[fieldName]);
            }
            return (defaultValue);
        }
        public static long GetInt64(this Dictionary<string, object> data, string fieldName, long defaultValue = 0L) {
            if (data.ContainsKey(fieldName)) {
                if (data[fieldName] == null) {
                    return defaultValue;
                }
                return ((long)data[fieldName]);
            }
            return (defaultValue);
        }
        public static float GetSingle(this Dictionary<string, object> data, string fieldName, float defaultValue = 0.0f) {
            if (data.ContainsKey(fieldName)) {
                if (data[fieldName] == null) {
                    return defaultValue;
                }
                return ((float)data[fieldName]);
            }
            return (defaultValue);
        }
        /// <summary>
        /// Unlike the numeric getters, any stored type works here because the value's ToString is
        /// used. A DateTime then follows the current culture's format, not GetValue's fixed layout.
        /// </summary>
        public static string GetString(this Dictionary<string, object> data, string fieldName, string defaultValue = "") {
            if (data.ContainsKey(fieldName)) {
                if (data[fieldName] == null) {
                    return defaultValue;
                }
                return data[fieldName].ToString();
            }
            return defaultValue;
        }
        /// <summary>
        /// Generic form for any key and value types. The null test only has effect when TR can hold
        /// null; a value-type TR always goes through ToString.
        /// </summary>
        public static string GetString<TK, TR>(this Dictionary<TK, TR> data, TK fieldName, string defaultValue) {
            if (data.ContainsKey(fieldName)) {
                if (data[fieldName] == null) {
                    return defaultValue;
                }
                return data[fieldName].ToString();
            }
            return defaultValue;
        }
        public static uint GetUInt32(this Dictionary<string, object> data, string fieldName, uint defaultValue = 0) {
            if (data.ContainsKey(fieldName)) {
                if (data[fieldName] == null) {
                    return defaultValue;
                }

                return ((uint)data[fieldName]);
            }

            return (defaultValue);
        }
        public static ulong GetUInt64(this Dictionary<string, object> data, string fieldName, ulong defaultValue = 0) {
            if (data.ContainsKey(fieldName)) {
                if (data[fieldName] == null) {
                    return defaultValue;
                }
                return ((ulong)data[fieldName]);
            }
            return (defaultValue);
        }

        /// <summary>
        /// Formats a value for display: DateTime as "yyyy/MM/dd HH:mm:ss" (where '/' and ':' are
        /// the culture's separators), null as "NULL", and every other value through ToString. The
        /// switch compares the type's short name.
        /// </summary>
        public static string GetValue(object data) {
            if (data != null) {
                switch (data.GetType().Name) {
                    case "DateTime":
                        return ((DateTime)data).ToString("yyyy/MM/dd HH:mm:ss");
                    default:
                        return data.ToString();
                }
            }
            return "NULL";
        }
        /// <summary>
        /// These three overloads forward to the four-argument Resolve with no extra data or the
        /// given flag. Because the receiver is a Dictionary&lt;string, object&gt;, the call binds
        /// to the Dictionary overload rather than the IDictionary one. Without the flag, an unknown
        /// placeholder keeps its name.
        /// </summary>
        public static string Resolve(this Dictionary<string, object> data, string inputText) {
            return Resolve(data, inputText, null, false);
        }
        public static string Resolve(this Dictionary<string, object> data, string inputText, bool replaceUnknownWithEmptyString) {
            return Resolve(data, inputText, null, replaceUnknownWithEmptyString);
        }
        public static string Resolve(this Dictionary<string, object> data, string inputText, Dictionary<string, object> instanceData) {
            return Resolve(data, inputText, instanceData, false);
        }
        /// <summary>
        /// Replaces ${NAME} and ${NAME:template} placeholders in inputText, scanning one character
        /// at a time. Names are looked up in obj, then extraData, then the environment, where an
        /// empty variable counts as absent. A scalar with no template becomes its ToString text.
        /// With a template it goes through String.Format, so the template needs {0}:
        /// "${PRICE:{0:F2}}" with PRICE 12.5 gives "12.50" under a culture using '.'. An unknown
        /// name becomes the bare expression, "${X}" turning into "X", or "" when
        /// replaceUnknownWithEmptyString is set.
        /// </summary>
        public static string Resolve(this System.Collections.IDictionary obj, string inputText, Dictionary<string, object> extraData, bool replaceUnknownWithEmptyString) {
            var charArray = inputText.ToCharArray();
            var output = new StringBuilder();
            var outputIndex = 0;
            var startIndex = 0;
            var endIndex = 0;
            var previousChar = ' ';
            var depth = 0;
            while (outputIndex < charArray.Length) {
                // The '$' was already copied when it was read, so it is removed from output once
                // the following '{' shows that a placeholder starts.
                if (charArray[outputIndex] == '{' && previousChar == '$') {
                    output.Remove(output.Length - 1, 1);
                    startIndex = outputIndex - 1;
                    endIndex = 0;
                    // Nested braces raise depth, so the closing brace of an inner format item such
                    // as {0:F2} does not end the placeholder. If no closing brace is found,
                    // nothing more is copied, so the '$' and the rest of the text are left out of
                    // the output.
                    while (outputIndex < charArray.Length - 1) {
                        outputIndex++;
                        if (charArray[outputIndex] == '{') {
                            depth++;
                        } else if (charArray[outputIndex] == '}' && depth > 0) {
                            depth--;
                        } else if (charArray[outputIndex] == '}' && depth == 0) {
                            endIndex = outputIndex;
                            break;
                        }
                    }
                    if (endIndex != 0) {
                        // The expression is the text strictly between "${" and the matching
                        // closing brace.
                        var propertyExpression = new string(charArray, startIndex + 2, endIndex - startIndex - 2);
                        var propertyName = "";
                        var fieldTemplate = "";
                        var resultValue = "";
                        object propertyValue = null;
                        // The first colon splits name from template, so a name cannot contain ':'
                        // while the template can, as in {0:F2}.
                        var colonIndex = propertyExpression.IndexOf(':');
                        if (colonIndex >= 0) {
                            propertyName = propertyExpression.Substring(0, colonIndex);
                            fieldTemplate = propertyExpression.Substring(colonIndex + 1);
                        } else {
                            propertyName = propertyExpression;
                        }
                        if (obj.Contains(propertyName)) {
                            propertyValue = obj[propertyName];
                        } else if (extraData != null && extraData.ContainsKey(propertyName)) {
                            propertyValue = extraData[propertyName];
                        } else {
                            // Environment variables are consulted only after both dictionaries
                            // miss.
                            var environmentValue = Environment.GetEnvironmentVariable(propertyName);
                            if (!String.IsNullOrEmpty(environmentValue)) {
                                propertyValue = environmentValue;
                            }
                        }
                        if (propertyValue != null) {

                            // Strings are IEnumerable of char, so they are excluded here and
                            // formatted as scalars.
                            if ((propertyValue is System.Collections.IEnumerable) && (!(propertyValue is String))) {
                                // A collection is rendered only through an "@@@...@@@" template.
                                // The text between the first two markers is passed with each item
                                // to FillTemplate, and the results are concatenated in enumeration
                                // order. A collection without such a template produces an empty
                                // string, and a missing closing marker throws.
                                if (fieldTemplate.StartsWith("@@@")) {
                                    var index = fieldTemplate.IndexOf("@@@", 3);
                                    if (index < 0) {
                                        throw new Exception("ERROR_MISSING_END_MARKER");
                                    }
                                    // For "${ITEMS:@@@<li>${N}</li>@@@}" the brace counting keeps
                                    // the inner ${N} inside the expression, and this step keeps
                                    // "<li>${N}</li>"; any text after the closing marker is
                                    // discarded.
                                    fieldTemplate = fieldTemplate.Substring(3, index - 3);
                                    foreach (var item in (propertyValue as System.Collections.IEnumerable)) {
                                        resultValue += item.FillTemplate(fieldTemplate, extraData, replaceUnknownWithEmptyString);
                                    }
                                }
                            } else {
                                // String.Format throws FormatException when the template's braces
                                // cannot be parsed, and the exception propagates out of Resolve.
                                resultValue = (fieldTemplate == "" ? propertyValue.ToString() : String.Format(fieldTemplate, propertyValue));
                            }
                        } else {
                            resultValue = (replaceUnknownWithEmptyString ? "" : propertyExpression);
                        }
                        output.Append(resultValue);
                    }
                } else {
                    output.Append(charArray[outputIndex]);
                }
                previousChar = charArray[outputIndex];
                ++outputIndex;
            }
            return output.ToString();
        }
        /// <summary>
        /// A string-replacement variant without nesting, templates or collections. It finds each
        /// "${", takes the text up to the next '}' as the key, and replaces every occurrence of
        /// that placeholder at once. Lookup order differs from Resolve: instanceData first, then
        /// data, then non-empty environment variables. Values go through GetValue, so null prints
        /// "NULL". An unknown placeholder stays intact unless replaceUnknownWithEmptyString removes
        /// it, and a null input returns "".
        /// </summary>
        public static string Resolve2(this Dictionary<string, object> data, string inputText, Dictionary<string, object> instanceData, bool replaceUnknownWithEmptyString) {
            int startIndex = 0;
            if (inputText == null) {
                inputText = "";
            }

            do {
                int index = inputText.IndexOf("${", startIndex);
                if (index == -1) {
                    break;
                }
                // The next search starts one past the found "${", so an unknown placeholder left
                // in place is not found again.
                startIndex = index + 1;
                // The key ends at the first '}', so braces cannot nest. With no '}' left, the loop
                // stops and the rest of the text is returned as is.
                var endIndex = inputText.IndexOf("}", index);
                if (endIndex == -1) {
                    break;
                }
                var splitInput = inputText.Substring(index, endIndex - index + 1);
                var key = splitInput.Substring(2, (splitInput.Length - 3));
                var replacement = "";
                if (instanceData != null && instanceData.ContainsKey(key)) {
                    replacement = GetValue(instanceData[key]);
                    inputText = inputText.Replace(splitInput, replacement);
                } else if (data.ContainsKey(key)) {
                    replacement = GetValue(data[key]);
                    inputText = inputText.Replace(splitInput, replacement);
                } else {
                    var environmentValue = Environment.GetEnvironmentVariable(key);
                    if (!String.IsNullOrEmpty(environmentValue)) {
                        replacement = environmentValue;
                        inputText = inputText.Replace(splitInput, replacement);
                    } else {
                        if (replaceUnknownWithEmptyString) {
                            inputText = inputText.Replace(splitInput, "");
                        }
                    }
                }
            } while (startIndex < inputText.Length);
            return inputText;
        }
        /// <summary>
        /// Same algorithm as the IDictionary overload above, with lookups through ContainsKey on
        /// the generic dictionary. The shorter Resolve overloads and ResolveAll land here.
        /// </summary>
        public static string Resolve(this Dictionary<string, object> obj, string inputText, Dictionary<string, object> extraData, bool replaceUnknownWithEmptyString) {
            var charArray = inputText.ToCharArray();
            var output = new StringBuilder();
            var outputIndex = 0;
            var startIndex = 0;
            var endIndex = 0;
            var previousChar = ' ';
            var depth = 0;
            while (outputIndex < charArray.Length) {
                if (charArray[outputIndex] == '{' && previousChar == '$') {
                    output.Remove(output.Length - 1, 1);
                    startIndex = outputIndex - 1;
                    endIndex = 0;
                    while (outputIndex < charArray.Length - 1) {
                        outputIndex++;
                        if (charArray[outputIndex] == '{') {
                            depth++;
                        } else if (charArray[outputIndex] == '}' && depth > 0) {
                            depth--;
                        } else if (charArray[outputIndex] == '}' && depth == 0) {
                            endIndex = outputIndex;
                            break;
                        }
                    }
                    if (endIndex != 0) {
                        var propertyExpression = new string(charArray, startIndex + 2, endIndex - startIndex - 2);
                        var propertyName = "";
                        var fieldTemplate = "";
                        var resultValue = "";
                        object propertyValue = null;
                        var colonIndex = propertyExpression.IndexOf(':');
                        if (colonIndex >= 0) {
                            propertyName = propertyExpression.Substring(0, colonIndex);
                            fieldTemplate = propertyExpression.Substring(colonIndex + 1);
                        } else {
                            propertyName = propertyExpression;
                        }
                        if (obj.ContainsKey(propertyName)) {
                            propertyValue = obj[propertyName];
                        } else if (extraData != null && extraData.ContainsKey(propertyName)) {
                            propertyValue = extraData[propertyName];
                        } else {
                            var environmentValue = Environment.GetEnvironmentVariable(propertyName);
                            if (!String.IsNullOrEmpty(environmentValue)) {
                                propertyValue = environmentValue;
                            }
                        }
                        if (propertyValue != null) {

                            if ((propertyValue is System.Collections.IEnumerable) && (!(propertyValue is String))) {
                                if (fieldTemplate.StartsWith("@@@")) {
                                    var index = fieldTemplate.IndexOf("@@@", 3);
                                    if (index < 0) {
                                        throw new Exception("ERROR_MISSING_END_MARKER");
                                    }
                                    fieldTemplate = fieldTemplate.Substring(3, index - 3);
                                    foreach (var item in (propertyValue as System.Collections.IEnumerable)) {
                                        resultValue += item.FillTemplate(fieldTemplate, extraData, replaceUnknownWithEmptyString);
                                    }
                                }
                            } else {
                                resultValue = (fieldTemplate == "" ? propertyValue.ToString() : String.Format(fieldTemplate, propertyValue));
                            }
                        } else {
                            resultValue = (replaceUnknownWithEmptyString ? "" : propertyExpression);
                        }
                        output.Append(resultValue);
                    }
                } else {
                    output.Append(charArray[outputIndex]);
                }
                previousChar = charArray[outputIndex];
                ++outputIndex;
            }
            return output.ToString();
        }
        /// <summary>
        /// Resolves placeholders inside the dictionary's own string values against the dictionary
        /// itself, so A = "${B}-x" with B = "1" becomes "1-x". A pass repeats while the previous
        /// pass found any value containing "${". Since Resolve also rewrites unknown names, a pass
        /// normally removes each "${" it sees, and a further pass matters when substituted text
        /// brings in new placeholders. The counter allows at most 51 passes.
        /// </summary>
        public static void ResolveAll(this Dictionary<string, object> data) {
            var resolved = false;
            var tryCount = 0;
            do {
                resolved = false;
                // Keys are copied at the start of each pass so that writes through the indexer do
                // not disturb the enumeration. Values resolved earlier in a pass are already
                // visible to later keys in the same pass.
                var keys = data.Keys.ToList();
                foreach (var key in keys) {
                    var value = data[key];
                    if (value is string) {
                        var text = (string)value;
                        // Only string values containing "${" are rewritten; values of other types
                        // are left as they are.
                        if (text.IndexOf("${") >= 0) {
                            var newText = DictionaryExtensions.Resolve(data, text, null, false);
                            data[key] = newText;
                            resolved = true;
                        }
                    }
                }
            } while (resolved && tryCount++ < 50);
        }
        /// <summary>
        /// Writes "KEY=value" pairs in default sorted key order, separated by delimiter, with each
        /// value text passed through Escape. DateTime values use the fixed "yyyy/MM/dd HH:mm:ss"
        /// layout, and null becomes "" through Convert.ToString.
        /// </summary>
        public static string ToDelimitedString(this Dictionary<string, object> data, string delimiter) {
            StringBuilder result = new StringBuilder();
            var keys = data.Keys.OrderBy(a => a);
            foreach (var key in keys) {
                var value = data[key];

                if (value is DateTime) {
                    result.AppendFormat("{0}={1}", key, ((DateTime)value).ToString("yyyy/MM/dd HH:mm:ss").Escape());
                } else {
                    result.AppendFormat("{0}={1}", key, (Convert.ToString(value).Escape()));
                }
                result.Append(delimiter);
            }
            // Drops the delimiter appended after the last pair. An empty dictionary leaves the
            // builder empty, so this check skips the removal.
            if (result.Length >= delimiter.Length) {
                result.Remove(result.Length - delimiter.Length, delimiter.Length);
            }
            return result.ToString();
        }
        /// <summary>
        /// Same as ToDelimitedString, but keeps only keys in which the case-insensitive pattern
        /// finds a match anywhere. Anchoring it, as in "^DATE_", selects by prefix and picks the
        /// DATE_ fields that AddTimeFields writes.
        /// </summary>
        public static string ToDelimitedString(this Dictionary<string, object> data, string delimiter, string pattern) {
            StringBuilder result = new StringBuilder();
            Regex regex = new Regex(pattern, RegexOptions.IgnoreCase);
            var keys = data.Keys.OrderBy(a => a);
            foreach (var key in keys) {
                if (!regex.IsMatch(key)) {
                    continue;
                }

                var value = data[key];

                if (value is DateTime) {
                    result.AppendFormat("{0}={1}", key, ((DateTime)value).ToString("yyyy/MM/dd HH:mm:ss").Escape());
                } else {
                    result.AppendFormat("{0}={1}", key, (Convert.ToString(value).Escape()));
                }
                result.Append(delimiter);
            }
            if (result.Length >= delimiter.Length) {
                result.Remove(result.Length - delimiter.Length, delimiter.Length);
            }
            return result.ToString();
        }
        /// <summary>
        /// Builds a DataTable whose columns are the first row's keys in sorted order, all typed as
        /// string. Keys that appear only in later rows get no column, and a row lacking a column's
        /// key gets "". An empty list yields a table with the given name and no columns.
        /// </summary>
        public static DataTable ToDataTable(this List<Dictionary<string, object>> data, string tableName = "TABLE") {
            var table = new DataTable(tableName);
            if (data.Count > 0) {
                var dataRow = data[0];
                var keys = dataRow.Keys.OrderBy(a => a).ToList();
                foreach (var key in keys) {
                    DataColumn column = new DataColumn {
                        ColumnName = key,
                        DataType = typeof(string)
                    };
                    table.Columns.Add(column);
                }
                foreach (var row in data) {
                    var newRow = table.NewRow();
                    foreach (DataColumn column in table.Columns) {
                        if (row.ContainsKey(column.ColumnName)) {
                            // Convert.ToString turns null into "" and formats numbers and dates
                            // with the current culture.
                            var cellValue = Convert.ToString(row[column.ColumnName]);
                            newRow[column.ColumnName] = cellValue;
                        } else {
                            newRow[column.ColumnName] = "";
                        }
                    }
                    table.Rows.Add(newRow);
                }
            }
            return table;
        }
    }
}
