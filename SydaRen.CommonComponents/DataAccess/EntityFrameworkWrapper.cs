/*
 * Wraps an exception caught from a data operation in EFException and sorts it into a constraint
 * category by searching the text of the whole exception chain. The constructor lowercases the text
 * from GetFullMessage, which joins every Message down the InnerException chain, and tests it for
 * keywords, so a keyword in any nested exception counts. The overriding properties pass straight
 * through to the base Exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SydaRen.CommonComponents.Helpers;

namespace SydaRen.CommonComponents.DataAccess
{
    /// <summary>
    /// Common Error handling classes for EntityFramework operations.
    /// </summary>
    public class EntityFrameworkWrapper
    {
        /// <summary>
        /// A custom Exception class wraps Entity Framework classes
        /// </summary>
        [Serializable]
        public class EFException : Exception
        {
            public enum ExceptionType
            {
                ForeignKey,
                Unique,
                Primary,
                Unknown,
            }

            /// <summary>
            /// ex must not be null, because the base constructor call reads ex.Message before the
            /// body runs.
            /// </summary>
            public EFException(Exception ex) : base(ex.Message, ex)
            {
                this.Type = ExceptionType.Unknown;

                // Lowercasing makes the keyword search case-insensitive, so "Violation of UNIQUE
                // KEY constraint" matches "unique" and yields Unique.
                string msg = ex.GetFullMessage().ToLower();

                // The order of the tests decides ties: a text containing both "unique" and
                // "foreign" is classed as Unique, and one containing both "primary" and "unique"
                // is also Unique.
                if (msg.Contains("unique"))
                {
                    this.Type = ExceptionType.Unique;
                }
                else if (msg.Contains("foreign") || msg.Contains("reference"))
                {
                    this.Type = ExceptionType.ForeignKey;
                }
                else if (msg.Contains("primary"))
                {
                    this.Type = ExceptionType.Primary;
                }
                else
                {
                    this.Type = ExceptionType.Unknown;
                }
            }

            /// <summary>
            /// The setter is public, so a caller can overwrite the category the constructor chose.
            /// </summary>
            public EFException.ExceptionType Type { get; set; }

            public override System.Collections.IDictionary Data
            {
                get
                {
                    return base.Data;
                }
            }

            public override string HelpLink
            {
                get
                {
                    return base.HelpLink;
                }
                set
                {
                    base.HelpLink = value;
                }
            }

            /// <summary>
            /// The wrapped exception's message; the exception itself is the InnerException.
            /// </summary>
            public override string Message
            {
                get
                {
                    return base.Message;
                }
            }

            public override string Source
            {
                get
                {
                    return base.Source;
                }
                set
                {
                    base.Source = value;
                }
            }

            public override string StackTrace
            {
                get
                {
                    return base.StackTrace;
                }
            }
        }
    }
}
