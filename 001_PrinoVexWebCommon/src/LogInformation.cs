/*
 * Builds multi-line log4net entries from the public context fields and, for failures, from an
 * exception and its chain of inner exceptions. Callers fill in the fields and then call one of the
 * three Write methods with their logger. Each Write method builds the text through
 * PrepareBasicLogInfo, which PrepareExceptionLogInfo may extend, and passes the StringBuilder to
 * the logger. Every Write method swallows any exception, so logging never throws into the caller.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace PrinoVex.Web.Common
{
    public class LogInformation
    {
        /// <summary>
        /// These are context fields. Null or empty ones are left out of the entry, except Message,
        /// which always adds a line that is blank when Message is unset.
        /// </summary>
        public string UserEmailID;
        public string WorkLoadType;
        public string FunctionName;
        public string ItemID;
        public string Message;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WriteErrorLog(Exception ExceptionObj, ILog Logger)
        {
            // The empty catch silently drops any failure of the logger or of the message build, so
            // a logging problem cannot disturb the calling code.
            try
            {
                Logger.Error(PrepareExceptionLogInfo(ExceptionObj, Logger));
            }
            catch
            { }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WriteWarningLog(Exception ExceptionObj, ILog Logger)
        {
            try
            {
                Logger.Warn(PrepareExceptionLogInfo(ExceptionObj, Logger));
            }
            catch
            { }
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WriteInfoLog(ILog Logger)
        {
            try
            {
                Logger.Info(PrepareBasicLogInfo());
            }
            catch
            { }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private StringBuilder PrepareBasicLogInfo()
        {
            StringBuilder Log = new StringBuilder(1024);

            // The entry starts with an empty line, so every field that follows begins on a fresh
            // line.
            Log.AppendLine("");

            if (!string.IsNullOrEmpty(UserEmailID))
            {
                Log.AppendLine(FormatField("EmailID", UserEmailID));
            }

            if (!string.IsNullOrEmpty(WorkLoadType))
            {
                Log.AppendLine(FormatField("Type", WorkLoadType));
            }

            if (!string.IsNullOrEmpty(FunctionName))
            {
                Log.AppendLine(FormatField("FName", FunctionName));
            }

            if (!string.IsNullOrEmpty(ItemID))
            {
                Log.AppendLine(FormatField("ItemID", ItemID));
            }

           
            // Unlike the fields above, Msg is appended unconditionally. An empty Message yields an
            // empty line, because FormatField returns an empty string.
            Log.AppendLine(FormatField("Msg", Message));           
            

            return Log;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        private StringBuilder PrepareExceptionLogInfo(Exception ExceptionObj, ILog Logger)
        {
            StringBuilder Log = new StringBuilder();

            try
            {
                // The basic block is built first. If a later step throws, the catch below returns
                // it with whatever exception lines were already appended.
                Log = PrepareBasicLogInfo();
                if (ExceptionObj != null)
                {
                    // Only the first inner exception of an AggregateException is reported, and its
                    // siblings are not written.
                    if (ExceptionObj is AggregateException)
                    {
                        ExceptionObj = ((AggregateException)ExceptionObj).InnerException;
                    }

                    string DetailMessage = GetDetailsErrorMessage(ExceptionObj);
                    // The error code is appended when the exception carries one. For example, a
                    // ProviderException with message "Timeout" whose Error has ErrorCode text X
                    // gives "Timeout, X".
                    DetailMessage = (DetailMessage == null) ? ExceptionObj.Message :
                                                              ExceptionObj.Message + ", " + DetailMessage;
                    // The detail line is written only when Message itself is non-empty, so an
                    // error code on its own is not logged.
                    if (!string.IsNullOrEmpty(ExceptionObj.Message))
                    {
                        // Newlines become ", " so the exception text stays on one log line.
                        Log.AppendLine(FormatField("ExcMsg", DetailMessage.Replace(System.Environment.NewLine, ", ")));
                    }
                    if (!string.IsNullOrEmpty(ExceptionObj.StackTrace))
                    {
                        Log.AppendLine(FormatField("Stack", ExceptionObj.StackTrace?.Replace(System.Environment.NewLine, ", ")));
                    }


                    // Walks the InnerException chain and indents each level by one more tab. The
                    // first inner exception's lines get one extra tab, the next two, and so on.
                    Exception InnerException = GetInnerException(ExceptionObj);
                    string TabSpace = "\t";
                    while (InnerException != null)
                    {
                        Log.AppendLine("");
                        DetailMessage = GetDetailsErrorMessage(InnerException);
                        DetailMessage = (DetailMessage == null) ? InnerException.Message :
                                                                  InnerException.Message + ", " + DetailMessage;

                        if (!string.IsNullOrEmpty(InnerException.Message))
                        {
                            Log.AppendLine(TabSpace + FormatField("ExcMsg", DetailMessage.Replace(System.Environment.NewLine, ", ")));
                        }
                        if (!string.IsNullOrEmpty(InnerException.StackTrace))
                        {
                            Log.AppendLine(TabSpace + FormatField("Stack", InnerException.StackTrace?.Replace(System.Environment.NewLine, ", ")));
                        }


                        InnerException = GetInnerException(InnerException);
                        // An AggregateException found in the chain is replaced by its first inner
                        // exception before the next pass, matching the top-level handling.
                        if (InnerException is AggregateException)
                        {
                            InnerException = ((AggregateException)InnerException).InnerException;
                        }
                        TabSpace += "\t";
                    }
                }
            }
            catch
            { }
           
            return Log;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string FormatField(string Name, string Value)
        {
            if (!string.IsNullOrEmpty(Value))
            {
                // Pads the name, left-aligned, to eight characters after a tab and trims the
                // value. For example, ("Type", " Mail ") gives "\tType    : Mail". A null or empty
                // value returns an empty string.
                return string.Format("\t{0,-8}", Name) + ": " + Value.Trim();
            }
            else
                return "";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetDetailsErrorMessage(Exception ExceptionObj)
        {

            // Reflection looks for a public field named Error on the runtime type, which
            // ProviderException and its subclasses have. Other exception types return null and add
            // no code.
            if (ExceptionObj.GetType().GetField("Error") != null)
            {
                Error Error = (Error)ExceptionObj.GetType().GetField("Error").GetValue(ExceptionObj);
                if (Error == null)
                {
                    return null;
                }
                else
                {
                    return Error.ErrorCode.ToString();
                }
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private Exception GetInnerException(Exception ExceptionObj)
        {
            return ExceptionObj.InnerException;
        }
    }
}
