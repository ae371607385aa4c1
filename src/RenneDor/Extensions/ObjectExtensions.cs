/*
 * Reflection-based helpers for converting a value to a type given by its short name, filling text
 * templates from an object's properties, and looking up per-type default values.
 * ConvertToDesiredType falls back to the name-keyed default table whenever a conversion fails, so
 * a supported name must appear both in its switch and in that table. FillTemplate parses
 * "${name:format}" blocks with brace nesting and calls itself for each list item, while
 * FillTemplateSimple does plain search-and-replace and renders values through GetValue. Both
 * resolve a name from a public property of the object, an extra dictionary, or an environment
 * variable, but in different order.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

#endregion

namespace MelleRix.RenneDor.Extensions {
    public static class ObjectExtensions {
        /// <summary>
        /// Converts with System.Convert keyed on the target's short type name; any conversion
        /// failure yields that type's default instead of an exception. Example: (12.7, "Int32")
        /// gives 13 through Convert's rounding, while ("12.7", "Int32") throws FormatException
        /// internally and returns 0; (300, "Byte") overflows and also returns 0.
        /// </summary>
        public static object ConvertToDesiredType(this object data,
                                                  string typeName)
        {
            // This runs outside the try, so a null data throws here rather than falling back to a
            // default.
            string actualType = data.GetType().Name;
            // Compares short names only (no namespace), so an input already of the target type is
            // returned unchanged, not copied.
            if (actualType == typeName)
                return data;

            try {
                switch (typeName) {
                    case "String":
                        return data.ToString();
                    case "Boolean":
                        return Convert.ToBoolean(data);
                    case "Byte":
                        return Convert.ToByte(data);
                    case "Int16":
                        return Convert.ToInt16(data);
                    case "UInt16":
                        return Convert.ToUInt16(data);
                    case "Int32":
                        return Convert.ToInt32(data);
                    case "Int64":
                        return Convert.ToInt64(data);
                    case "UInt32":
                        return Convert.ToUInt32(data);
                    case "UInt64":
                        return Convert.ToUInt64(data);
                    case "Double":
                        return Convert.ToDouble(data);
                    case "Single":
                        return Convert.ToSingle(data);
                    case "Decimal":
                        return Convert.ToDecimal(data);
                    case "Guid":
                        // Only a string input works here; any other type fails the cast, which is
                        // caught and turns into Guid.Empty.
                        return new Guid((string) data);

                    case "DateTime":
                        return Convert.ToDateTime(data);
                    default:
                        break;
                }
            }
            catch (Exception) {
                // Do nothing
            }

            // A typeName that is not in the switch reaches here too, and GetDefaultValueOfObject
            // throws for names missing from its table.
            return GetDefaultValueOfObject(typeName);
        }

        public static string FillTemplate(this object obj,
                                          string templateText)
        {
            return (FillTemplate(obj, templateText, null, true));
        }

        public static string FillTemplate(this object obj,
                                          string templateText,
                                          bool replaceUnknownWithEmptyString)
        {
            return (FillTemplate(obj, templateText, null,
                                 replaceUnknownWithEmptyString));
        }

        public static string FillTemplate(this object obj,
                                          string templateText,
                                          Dictionary<string, object> extraData)
        {
            return (FillTemplate(obj, templateText, extraData, true));
        }

        /// <summary>
        /// Scans once, copying literal characters and replacing each "${...}" block with its
        /// resolved value; nested braces are balanced so a block can carry a composite format such
        /// as "${Total:{0:N2}}".
        /// </summary>
        public static string FillTemplate(this object obj,
                                          string templateText,
                                          Dictionary<string, object> extraData,
                                          bool replaceUnknownWithEmptyString)
        {
            char[] templateChars = templateText.ToCharArray();


            // Do a single pass over the string, loading up the string builder as we go so that we have the template output

            var sb = new StringBuilder();
            int i = 0;
            int templateStart = 0;
            int templateEnd = 0;
            // Starts as a space so a '{' at position 0 is treated as a literal.
            char prevChar = ' ';

            while (i < templateChars.Length) {
                if (templateChars[i] == '{' && prevChar == '$') {
                    // found the start of the template.  Strip off the last "$" in the string builder (cos it's not part of the output yet).
                    // from this point on is template format and is not directly added to the string builder yet.
                    sb.Remove(sb.Length - 1, 1);
                    // Points at the '$', so the block's inner text begins two characters later.
                    templateStart = i - 1;

                    // Found the start of a template section. Find the end of the section.
                    templateEnd = 0;
                    long depth = 0;
                    // Stops at the last character; if no balancing '}' is found, i is left at the
                    // end and everything from "${" onward is dropped from the output.
                    while (i < templateChars.Length - 1) {
                        i++;
                        if (templateChars[i] == '{') {
                            depth++;
                        }
                        else if (templateChars[i] == '}' && depth > 0) {
                            depth--;
                        }
                        else if (templateChars[i] == '}' && depth == 0) {
                            templateEnd = i;
                            break;
                        }
                    }

                    // If the template is not properly terminated then skip the block
                    if (templateEnd != 0) {
                        // OK. found the template block so lets process it.  The format is "${xxxx:yyyy}"
                        // where xxxx == property from the object, yyyy == a .net format string to be applied to the value (and also then used in the String.Format method),
                        // or a template quoted in triple @'s if the value is a list, i.e. each item is formatted with it and the results concatenated.

                        string templateData = new string(templateChars,
                                                         templateStart + 2,
                                                         templateEnd - templateStart - 2);
                        string propName = "";
                        string propFormat = "";
                        string resultValue = "";
                        object data = null;

                        // Splits on the first colon only, so the format may contain colons:
                        // "Total:{0:N2}" gives name "Total" and format "{0:N2}", and a value of
                        // 3.5 renders as "3.50".
                        int seperatorIndex = templateData.IndexOf(':');
                        if (seperatorIndex >= 0) {
                            propName = templateData.Substring(0, seperatorIndex);
                            propFormat = templateData.Substring(seperatorIndex + 1);
                        }
                        else {
                            propName = templateData;
                        }

                        // Look up the property on the semi-specified object (or on the extra property dictionary)
                        PropertyInfo prop = obj.GetType().GetProperty(propName);
                        // A property that exists but holds null stops the lookup here, so
                        // extraData and the environment are not consulted and the name counts as
                        // unknown.
                        if (prop != null) {
                            data = prop.GetValue(obj);
                        }
                        else if (extraData != null && extraData.ContainsKey(propName)) {
                            data = extraData[propName];
                        }
                        else {
                            // If we cannot find the property then lets try and find an environment variable with that name.
                            string s = Environment.GetEnvironmentVariable(propName);
                            // An empty environment variable is treated the same as a missing one.
                            if (!string.IsNullOrEmpty(s)) {
                                data = s;
                            }
                        }


                        // At this point the data should have been loaded with the property value
                        // so lets apply the format to it (or concatenated the templates if the values is a list).
                        if (data != null) {
                            // Strings are excluded because they are IEnumerable; a list whose
                            // format does not start with "@@@" renders as nothing.
                            if ((data is IEnumerable) && (!(data is string))) {
                                // Need to handle list detail
                                // list templates have to be quoted in triple @'s to prevent collision with the end of the property template
                                // i.e. ${propname:@@@..template..@@@}


                                if (propFormat.StartsWith("@@@")) {
                                    // Example: format "@@@<${Id}>@@@" finds the closing marker at
                                    // index 10, so the item template is "<${Id}>"; anything after
                                    // the closing marker is ignored.
                                    int templateEndNdx = propFormat.IndexOf("@@@", 3);
                                    if (templateEndNdx < 0) {
                                        throw new Exception("ERROR_MISSING_END_MARKER");
                                    }

                                    propFormat = propFormat.Substring(3, templateEndNdx - 3);

                                    // Each item becomes the object for a recursive fill with the
                                    // same extraData and flag, and the outputs are concatenated
                                    // with no separator.
                                    foreach (object item in (IEnumerable) data) {
                                        resultValue += FillTemplate(item, propFormat, extraData,
                                                                    replaceUnknownWithEmptyString);
                                    }
                                }
                            }
                            else {
                                // A format is used as a string.Format pattern, so it needs a
                                // "{0...}" item to show the value; a plain "N2" would be output
                                // literally.
                                resultValue = propFormat == ""
                                                  ? data.ToString()
                                                  : string.Format(propFormat, data);
                            }
                        }
                        else {
                            // When unknowns are kept, the inner text without "${" and "}" is
                            // output, so "${Missing}" becomes "Missing".
                            resultValue = replaceUnknownWithEmptyString
                                              ? ""
                                              : templateData;
                        }

                        sb.Append(resultValue);
                    }
                }
                else {
                    sb.Append(templateChars[i]);
                }

                // After a block, prevChar is the closing '}', so the next character cannot start a
                // block unless it is a new "$" followed by "{".
                prevChar = templateChars[i];
                i++;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Repeatedly finds the next "${", takes text up to the first following '}' (no nesting or
        /// format part), and substitutes every occurrence of that placeholder in the whole text at
        /// once. Here extraData is checked before the object's property, the reverse of
        /// FillTemplate.
        /// </summary>
        public static string FillTemplateSimple(this object obj,
                                                string templateText,
                                                Dictionary<string, object> extraData,
                                                bool replaceUnknownWithEmptyString)
        {
            // ${placeholderName}
            int ndx = 0;
            // A null template is treated as empty and returns "".
            templateText = templateText ?? "";
            do {
                int placeHolderNameStart = templateText.IndexOf("${", ndx);
                if (placeHolderNameStart == -1) {
                    break;
                }

                // Resumes one past the '$' so an unresolved placeholder left in place is not found
                // again.
                ndx = placeHolderNameStart + 1;
                int placeHolderNameEnd = templateText.IndexOf("}", placeHolderNameStart);
                if (placeHolderNameEnd == -1) {
                    break; // no more templates
                }

                string placeHolderName = templateText.Substring(placeHolderNameStart,
                                                                placeHolderNameEnd - placeHolderNameStart + 1);
                // Strips the two-character "${" and the trailing '}' from the matched placeholder.
                string placeHolderNameNoMarkers = placeHolderName.Substring(2, placeHolderName.Length - 3);
                string s = "";
                PropertyInfo info = obj.GetType().GetProperty(placeHolderNameNoMarkers);

                // Look up the property on the semi-specified object (or on the extra property dictionary)

                object val = null;
                if (info != null) {
                    val = info.GetValue(obj);
                }

                // A key present with a null value still wins and renders as "NULL" through
                // GetValue.
                if (extraData != null && extraData.ContainsKey(placeHolderNameNoMarkers)) {
                    s = GetValue(extraData[placeHolderNameNoMarkers]);
                    // Replace substitutes all occurrences, so repeated placeholders are resolved
                    // in one step.
                    templateText = templateText.Replace(placeHolderName, s);
                }
                else if (val != null) {
                    s = GetValue(val);
                    templateText = templateText.Replace(placeHolderName, s);
                }
                else {
                    string env = Environment.GetEnvironmentVariable(placeHolderNameNoMarkers);
                    if (!string.IsNullOrEmpty(env)) {
                        s = env;
                        templateText = templateText.Replace(placeHolderName, s);
                    }
                    else {
                        // With the flag off, the placeholder text stays in the output unchanged.
                        if (replaceUnknownWithEmptyString) {
                            templateText = templateText.Replace(placeHolderName, "");
                        }
                    }
                }
            } while (ndx < templateText.Length);
            return templateText;
        }


        /// <summary>
        /// Default values keyed by Type, used by GetDefaultValue and GetDefaultValueOfObject(Type).
        /// </summary>
        static readonly Dictionary<Type, object> _defaultValues = new Dictionary<Type, object>();

        /// <summary>
        /// Same defaults keyed by Type.Name, the short names ConvertToDesiredType switches on.
        /// </summary>
        static readonly Dictionary<string, object> _defaultValuesByName = new Dictionary<string, object>();

        static ObjectExtensions()
        {
            _defaultValues[typeof(string)] = "";
            _defaultValues[typeof(bool)] = false;
            _defaultValues[typeof(int)] = 0;
            _defaultValues[typeof(long)] = (long) 0;
            _defaultValues[typeof(short)] = (short) 0;
            _defaultValues[typeof(byte)] = (byte) 0;
            _defaultValues[typeof(uint)] = (uint) 0;
            _defaultValues[typeof(ushort)] = (ushort) 0;
            _defaultValues[typeof(ulong)] = (ulong) 0;
            _defaultValues[typeof(double)] = 0.0;
            _defaultValues[typeof(float)] = (float) 0;
            _defaultValues[typeof(decimal)] = (decimal) 0;
            _defaultValues[typeof(Guid)] = Guid.Empty;
            _defaultValues[typeof(DateTime)] = new DateTime(1980, 1, 1);

            _defaultValuesByName["String"] = "";
            _defaultValuesByName["Boolean"] = false;
            _defaultValuesByName["Int32"] = 0;
            _defaultValuesByName["Int64"] = (long) 0;
            _defaultValuesByName["Int16"] = (short) 0;
            _defaultValuesByName["Byte"] = (byte) 0;
            _defaultValuesByName["UInt32"] = (uint) 0;
            _defaultValuesByName["UInt16"] = (ushort) 0;
            _defaultValuesByName["UInt64"] = (ulong) 0;
            _defaultValuesByName["Double"] = 0.0;
            _defaultValuesByName["Single"] = (float) 0;
            _defaultValuesByName["Decimal"] = (decimal) 0;
            _defaultValuesByName["Guid"] = Guid.Empty;
            _defaultValuesByName["DateTime"] = new DateTime(1980, 1, 1);
        }

        /// <summary>
        /// Looks up by the runtime type; an unlisted type raises KeyNotFoundException, which is
        /// rethrown as an Exception naming the type.
        /// </summary>
        public static object GetDefaultValue(this object data)
        {
            try {
                return GetDefaultValueOfObject(data.GetType());
            }
            catch (Exception) {
                throw new Exception(string.Format("Cannot get default value for type {0}", data.GetType().Name));
            }
        }

        /// <summary>
        /// Ignores anything from the first colon on, so "Int32:N0" looks up "Int32"; an unknown or
        /// null name throws an Exception with a message instead of KeyNotFoundException.
        /// </summary>
        public static object GetDefaultValueOfObject(this string dataType)
        {
            try {
                int seperatorNdx = dataType.IndexOf(":");
                if (seperatorNdx >= 0) {
                    dataType = dataType.Substring(0, seperatorNdx);
                }

                return _defaultValuesByName[dataType];
            }
            catch (Exception) {
                throw new Exception(string.Format("Cannot get default value for type {0}", dataType));
            }
        }

        /// <summary>
        /// Indexes the table directly, so an unlisted Type throws KeyNotFoundException.
        /// </summary>
        public static object GetDefaultValueOfObject(this Type dataType)
        {
            return _defaultValues[dataType];
        }

     
        /// <summary>
        /// Renders null as the literal "NULL" and DateTime in a fixed year-first 24-hour layout;
        /// everything else uses ToString.
        /// </summary>
        public static string GetValue(object data)
        {
            if (data == null) {
                return "NULL";
            }

            switch (data.GetType().Name) {
                case "DateTime":
                    return ((DateTime) data).ToString("yyyy/MM/dd HH:mm:ss");
                default:
                    return data.ToString();
            }
        }

    }
}
