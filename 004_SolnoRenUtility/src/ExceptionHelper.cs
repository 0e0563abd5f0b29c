/*
 * Builds one readable text from an exception's message and stack trace, each under its own label.
 */
using System;
using System.Windows;

namespace SolnoRen.Utility
{
    public class ExceptionHelper 
    {
        public static string GetExceptionString(Exception ex)
        {
            string result = "";

            if (!String.IsNullOrEmpty(ex.Message))
            {
                result = "Exception Message:  " + ex.Message;
            }
            if (!String.IsNullOrEmpty(ex.StackTrace))
            {
                // The newline goes in only after a message, so a trace-only result starts with its
                // label, and both empty gives "".
                if (result.Length > 0)
                {
                    result += Environment.NewLine;
                }
                result += "Exception Stack Trace:  " + ex.StackTrace;
            }
            return result;
        }
    }
}
