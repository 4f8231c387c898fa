using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SydaRen.CommonComponents.Helpers
{
    /// <summary>
    /// Maps fixed-width text onto objects, using FieldAttribute for the order and width of each
    /// field.
    /// </summary>
    public class Reflection
    {
        #region Non-Attribute
        /// <summary>
        /// Convert An array of Delimited strings to the given type object array
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="input"></param>
        /// <returns></returns>
        public static T[] StringToClass<T>(string[] input)
        {
            List<T> result = new List<T>();
            foreach (string s in input)
            {
                // The per-line overload swallows its own errors, so a bad line yields a partly
                // filled object and never an exception.
                result.Add(StringToClass<T>(s));
            }

            return result.ToArray();
        }

        /// <summary>
        /// Convert A Delimited string to the given object
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="input"></param>
        public static T StringToClass<T>(string input)
        {
            // T needs a public parameterless constructor; the call fails outside the try block if
            // it does not.
            T output = Activator.CreateInstance<T>();

            try
            {
                // Get All Properties of T
                PropertyInfo[] pi = typeof(T).GetProperties();
                List<CustomPropertyInfo> properties = new List<CustomPropertyInfo>();

                // If the Property has an Attribute Add it to the list
                foreach (PropertyInfo property in pi)
                {
                    // Only properties with a FieldAttribute take part in parsing.
                    var attr = GetPropertyAttribute(property);
                    if (attr != null)
                        properties.Add(new CustomPropertyInfo() { PropertyInfo = property, AttributeValue = attr });
                }

                // Fields are cut from the text in ascending Order, not in declaration order.
                properties = properties.OrderBy(property => property.AttributeValue.Order).ToList();

                int startIndex = 0;
                object objectValue = "";
                foreach (var property in properties)
                {
                    // Get The Actual Data for the Property
                    objectValue = ConvertDataType(property.PropertyInfo, input.Substring(startIndex, property.AttributeValue.Length));
                    property.PropertyInfo.SetValue(output, objectValue, null);
                    startIndex += property.AttributeValue.Length;
                }
            }
            catch (Exception ex)
            {
            }

            return output;
        }
        #endregion

        #region Attribute
        /// <summary>
        /// Convert a Delimited string to the given object
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="input"></param>
        /// <param name="delimiter"></param>
        public static T DelimitedStringToClass<T>(string input, char delimiter)
        {
            T output = Activator.CreateInstance<T>();

            try
            {
                // Get All Properties of T
                PropertyInfo[] pi = typeof(T).GetProperties();
                List<CustomPropertyInfo> properties = new List<CustomPropertyInfo>();

                // If the Property has an Attribute Add it to the list
                foreach (PropertyInfo property in pi)
                {
                    var attr = GetPropertyAttribute(property);
                    if (attr != null)
                        properties.Add(new CustomPropertyInfo() { PropertyInfo = property, AttributeValue = attr });
                }

                properties = properties.OrderBy(property => property.AttributeValue.Order).ToList();

                // The fields are split at the delimiter and taken in Order; the widths are not
                // used.
                var values = input.Split(delimiter);
                int startIndex = 0;
                object objectValue = "";
                foreach (var property in properties)
                {
                    // Get The Actual Data for the Property
                    objectValue = ConvertDataType(property.PropertyInfo, values[startIndex]);
                    property.PropertyInfo.SetValue(output, objectValue, null);
                    startIndex += 1;
                }
            }
            catch (Exception)
            {
                throw;
            }

            return output;
        }

        /// <summary>
        /// Convert a delimited string with named parameters to the given object
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="input"></param>
        /// <param name="delimiter"></param>
        public static T NamedParamStringToClass<T>(string input, char delimiter)
        {
            T output = Activator.CreateInstance<T>();

            try
            {
                var parameters = input.Split(new char[] { delimiter }, StringSplitOptions.RemoveEmptyEntries);
                PropertyInfo[] properties = typeof(T).GetProperties();
                object value = "";

                foreach (string parameter in parameters)
                {
                    // Each token is a name and a value joined by '='; the name is matched against
                    // property names regardless of case, and the value is kept as it is.
                    var nameValue = parameter.Split(new char[] { '=' }, 2);
                    PropertyInfo p = properties.FirstOrDefault(c => c.Name.ToLower() == nameValue[0].ToLower());
                    if (p != null)
                    {
                        value = ConvertDataType(p, nameValue[1]);
                        p.SetValue(output, value, null);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            return output;
        }

        /// <summary>
        /// Tries to Convert String to a given property's data type.
        /// </summary>
        /// <param name="property"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private static object ConvertDataType(PropertyInfo property, string value)
        {
            // Picks the conversion from the last dotted part of the type name; a nullable type is
            // converted as its underlying type.
            switch ((Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType).ToString().Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault().ToLower())
            {
                case "byte":
                    return Convert.ToByte(value);
                case "int16":
                    return Convert.ToInt16(value);
                case "int32":
                    return Convert.ToInt32(value);
                case "int64":
                    return Convert.ToInt64(value);
                case "uint16":
                    return Convert.ToUInt16(value);
                case "uint32":
                    return Convert.ToUInt32(value);
                case "uint64":
                    return Convert.ToUInt64(value);
                case "single":
                    return Convert.ToSingle(value);
                case "double":
                    return Convert.ToDouble(value);
                case "decimal":
                    return Convert.ToDecimal(value);
                case "boolean":
                    return Convert.ToBoolean(value);

                default:
                    // For a non-string property, SetValue with a string throws, which StringToClass
                    // swallows and the other parsers pass on.
                    return value;

            }
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Returns the property's FieldAttribute, whatever other attributes it carries, or null.
        /// </summary>
        public static Attributes.FieldAttribute GetPropertyAttribute(PropertyInfo pInfo)
        {
            Attributes.FieldAttribute attribute = null;
            var attributes = pInfo.GetCustomAttributes(typeof(Attributes.FieldAttribute), true);
            if (attributes != null && attributes.Length > 0)
                attribute = (Attributes.FieldAttribute)attributes[0];

            return attribute;
        }
        #endregion
    }

    #region Property Info Class
    /// <summary>
    /// Pairs a property with its FieldAttribute so the list can be sorted by Order.
    /// </summary>
    public class CustomPropertyInfo
    {
        public Attributes.FieldAttribute AttributeValue { get; set; }
        public PropertyInfo PropertyInfo { get; set; }
    }
    #endregion
}
