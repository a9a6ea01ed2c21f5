using System;
using System.Text;

namespace Dorveren.Cloud.Printing.Utils
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The message of the exception followed by those of its inner exceptions, outermost first.
        /// </summary>
        public static string GetAllMessages(this Exception exception)
        {
            StringBuilder messages = new StringBuilder();
            for (Exception e = exception; e != null; e = e.InnerException)
            {
                if (messages.Length > 0)
                {
                    messages.Append(" --> ");
                }
                messages.Append(e.Message);
            }
            return messages.ToString();
        }
    }
}
