using System;
using System.Text;

namespace PartyAIOverhaulCommands
{
    public static class Utils
    {
        // The message and stack trace of the exception and of each inner one, outermost first.
        public static string FlattenException(Exception exception)
        {
            StringBuilder sb = new StringBuilder();
            while (exception != null)
            {
                sb.AppendLine(exception.Message);
                sb.AppendLine(exception.StackTrace);
                exception = exception.InnerException;
            }
            return sb.ToString();
        }
    }
}
