using System;

namespace SydaRen.CommonComponents.Helpers
{
    /// <summary>
    /// Extension methods for Exception.
    /// </summary>
    public static class ExceptionExt
    {
        /// <summary>
        /// This extention method returns all error messages of a chained exception.
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        public static string GetFullMessage(this Exception ex)
        {
            // Each message in the chain ends with " |", so "A" with inner "B" gives "A |B |". A
            // null ex throws on the first read.
            string message = "";
            do
            {
                message += String.Format("{0} |", ex.Message);
                ex = ex.InnerException;
            }
            while (ex != null);

            return message;
        }
    }
}
