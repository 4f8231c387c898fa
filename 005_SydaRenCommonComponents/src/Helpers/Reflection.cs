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
                    // Only properties whose first custom attribute is a FieldAttribute take part
                    // in parsing.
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
        /// <param name="deleimiter"></param>
        public static T DelimitedStringToClass<T>(string input, char deleimiter)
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

                // Offsets come from the attribute widths alone, so this works exactly like the
                // fixed-width parse and the delimiter argument is never read.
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

        /// <summary>
        /// Convert a delimited string with named parameters to the given object
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="input"></param>
        /// <param name="deleimiter"></param>
        public static T NamedParamStringToClass<T>(string input, char deleimiter)
        {
            T output = Activator.CreateInstance<T>();

            try
            {
                // Lower-casing the whole input lets names match case-insensitively, but string
                // values are stored in lower case too.
                input = input.ToLower();
                var parameters = input.Split(new char[] { deleimiter }, StringSplitOptions.RemoveEmptyEntries);
                PropertyInfo[] properties = typeof(T).GetProperties();
                object value = "";

                foreach (string parameter in parameters)
                {
                    // A token is matched against property names in full, and the same token is
                    // then passed on as the value.
                    PropertyInfo p = properties.FirstOrDefault(c => c.Name.ToLower() == parameter);
                    if (p != null)
                    {
                        value = ConvertDataType(p, parameter);
                        p.SetValue(output, value, null);
                    }
                }
            }
            catch (Exception ex)
            {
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
            // Picks the conversion from the last dotted part of the type name. Nullable and other
            // generic types fall through to the default and get the raw string.
            switch (property.PropertyType.ToString().Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault().ToLower())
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
                    // For a non-string property, SetValue with a string throws, which the callers
                    // swallow.
                    return value;

            }
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Only the first custom attribute is inspected; if it is a different attribute type, the
        /// cast throws instead of returning null.
        /// </summary>
        public static Attributes.FieldAttribute GetPropertyAttribute(PropertyInfo pInfo)
        {
            Attributes.FieldAttribute attribute = null;
            var attributes = pInfo.GetCustomAttributes(true);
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
