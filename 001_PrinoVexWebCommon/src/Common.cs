/*
 * Defines error records that carry a code, the caught exception and an HTTP status, with static
 * helpers that walk nested ProviderException chains to find the underlying API error and decide
 * whether processing should stop. It also maps enum members to strings given by
 * EnumStringAttribute. It builds query text from Filter trees, where a composite filter joins the
 * text of its children and pushes its FilterType down to them so the whole tree renders in one
 * syntax. Date values for such queries are rendered either through a format string or as epoch
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace PrinoVex.Web.Common
{
    #region ENUMS

    /// <summary>
    /// Facility Tags for Error Identification
    /// </summary>
    public sealed class EnumStringAttribute : System.Attribute
    {  
        /// <summary>
        /// Value Constructor to be used in Enum for WebStandardProvider unique
        /// </summary>
        /// <param name="Value"></param>
        public EnumStringAttribute(string Value) { this.Value = Value; }

        /// <summary>
        /// Value representation for each Enum Value
        /// </summary>
        public readonly string Value;
    }

    #endregion

    #region HELPER CLASSES

    /// <summary>
    /// Error Class for Error Handling Concept in WebStandardProvider
    /// </summary>
    public class Error
    {
        /// <summary>
        /// Unique Error ID  in GUID to identify each Eror Instance
        /// </summary>
        public long ErrorID { get; private set; }

        /// <summary>
        /// Original Exception Caught in WebStandardProvider
        /// </summary>
        public readonly Exception ErrorException;

        /// <summary>
        /// UserDefinedErrorCode as ErrorCode 
        /// </summary>
        public readonly ErrorCode ErrorCode;

        /// <summary>
        /// Stored Datetime as DateTime.Now for Error Occurance
        /// </summary>
        public readonly DateTime ErrorDateTime;

        /// <summary>
        /// Serialized State of Captured Exception
        /// </summary>
        public string ErrorExceptionJson;

        /// <summary>
        /// Captured Error from HTTP Responese based on Standard HTTP Protocols
        /// </summary>
        public int HTTPErrorCode;

        /// <summary>
        /// Stores Message Associated with Error in case ErrorExecption is null or more reable Information
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Constructor to be used when ErrorException is not a legit exception and rather human understandable from Protocol Exception
        /// </summary>
        /// <param name="ErrorCode"></param>
        public Error(ErrorCode ErrorCode)
        {
            // HTTPErrorCode stays -1 until a caller stores a captured status.
            HTTPErrorCode = -1;
            // The first four bytes of a new GUID are read as an unsigned 32-bit value, so the ID
            // is never negative and fits well inside the long.
            this.ErrorID = BitConverter.ToUInt32(Guid.NewGuid().ToByteArray(), 0);
            this.ErrorCode = ErrorCode;
            this.ErrorException = null;
        }

        /// <summary>
        /// Default Constructor to be used when Any Exception is supposed to be associated with Error
        /// </summary>
        /// <param name="ErrorCode"></param>
        /// <param name="ErrorException"></param>
        public Error(ErrorCode ErrorCode, Exception ErrorException) : this (ErrorCode)
        {
            // Runs after the one-argument constructor, replacing its null exception and stamping
            // the current local time; errors built with only a code keep the default DateTime.
            this.ErrorException = ErrorException;
            this.ErrorDateTime = DateTime.Now;
        }

        /// <summary>
        /// Looks for the API error nested in ErrorObj's exception, not in ErrorObj itself, and
        /// returns true when that error means processing should stop: a code in the fixed list
        /// below, a request-execution failure message, a calendar usage limit, or a NotFound for a
        /// missing user site. When no nested API error exists it returns false with ToReturnError
        /// null; otherwise ToReturnError gets a fresh Error with the found code and exception, plus
        /// a new ID and timestamp.
        /// </summary>
        public static bool ValidateErrorToDisContinue(Error ErrorObj, out Error ToReturnError)
        {
            ToReturnError = null;
            ErrorObj = GetAPIError(ErrorObj.ErrorException);
            if (ErrorObj == null)
                return false;
            if (((ErrorObj.ErrorCode == ErrorCode.DailyLimitExceed) || (ErrorObj.ErrorCode == ErrorCode.InvalidCredentials)
               || (ErrorObj.ErrorCode == ErrorCode.PaymentRequired) || (ErrorObj.ErrorCode == ErrorCode.ServiceUnavailable)
               || (ErrorObj.ErrorCode == ErrorCode.Unauthorized) || (ErrorObj.ErrorCode == ErrorCode.MailBoxIsFull) || 
               (ErrorObj.ErrorCode == ErrorCode.DemoLimitCross)))
            {
                ToReturnError = new Error(ErrorObj.ErrorCode, ErrorObj.ErrorException);
                return true;
            }
            // This message test is made whatever the code, so any API error whose exception text
            // holds this phrase stops processing.
            if (ErrorObj.ErrorException != null && ErrorObj.ErrorException.Message.Contains("Execution of request failed:"))
            {
                ToReturnError = new Error(ErrorObj.ErrorCode, ErrorObj.ErrorException);
                return true;
            }

            // Both the code and the message must match; a CalendarUsageLimitExceed with other text
            // falls through and does not stop processing.
            if ((ErrorObj.ErrorCode == ErrorCode.CalendarUsageLimitExceed && ErrorObj.ErrorException != null) &&
                ErrorObj.ErrorException.Message.Contains("Calendar usage limits exceeded"))
            {
                ToReturnError = new Error(ErrorObj.ErrorCode, ErrorObj.ErrorException);
                return true;
            }

            if ((ErrorObj.ErrorException != null && ErrorObj.ErrorCode == ErrorCode.NotFound && 
                    ErrorObj.ErrorException.Message.Contains("User's mysite not found")))
            {
                ToReturnError = new Error(ErrorObj.ErrorCode, ErrorObj.ErrorException);
                return true;
            }

            // Reached only for errors that do not stop processing; the caller still receives a
            // copy of the API error together with false.
            if (ErrorObj != null)
                ToReturnError = new Error(ErrorObj.ErrorCode, ErrorObj.ErrorException);
      
            return false;
        }

        /// <summary>
        /// Method to recursively check if the Base Exception for OneDrive or GraphAPI Provider Contains the Same COde as passed in Parameter or Not.
        /// </summary>
        /// <param name="ErrorCode">ErrorCode to be Matched for Exception</param>
        /// <param name="Error">Error Object in which ErrorException to be Checked</param>
        /// <returns></returns>
        public static bool ErrorCodeIs(ErrorCode ErrorCode,Error Error)
        {
            // Checks the given error first, then follows the Error carried by a ProviderException
            // one level per call, until a match or a link that is not a ProviderException; a null
            // Error gives false.
            if (Error != null)
            {
                if (Error.ErrorCode == ErrorCode)
                    return true;
                if (Error.ErrorException is ProviderException)
                {
                    ProviderException ProviderException = (ProviderException)Error.ErrorException;
                    return ErrorCodeIs(ErrorCode, ProviderException.Error);
                }
            }
            return false;
        }

        /// <summary>
        /// Gets Base Exception for Error from OneDrive and GraphAPI Outlook Error API
        /// </summary>
        /// <param name="exception">Exception Being Thrown through OneRrive and GraphAPI Library in Error Occurance</param>
        /// <returns></returns>
        public static Error GetAPIError(Exception exception)
        {
            // Walks the exception chain. A ProviderException whose message equals the name of
            // APIInvokeFailed ends the walk with its own Error. Other ProviderExceptions continue
            // into the exception stored in their Error, and any other exception continues into
            // InnerException. Reaching null at any point returns null, so a chain with no such
            // marker yields no API error.
            if (exception == null)
                return null;
            if (exception is ProviderException)
            {
                ProviderException ProviderException = (ProviderException)exception;
                if (ProviderException.Message == ErrorCode.APIInvokeFailed.ToString())
                    return ProviderException.Error;
                // The null-conditional covers a ProviderException with no Error, which then ends
                // the walk with null.
                return GetAPIError(ProviderException.Error?.ErrorException);
            }
            return GetAPIError(exception.InnerException);
        }

        /// <summary>
        /// Gets Base Exception for Error from OneDrive and GraphAPI Outlook Error API
        /// </summary>
        /// <param name="Error">Error whose ErrorException is Being Checked</param>
        /// <returns></returns>
        public static Error GetAPIError(Error Error)
        {
            // Entry point from an Error: null in gives null out, otherwise the search starts at
            // its exception.
            if (Error != null)
            {
                return GetAPIError(Error.ErrorException);
            }
            return null;
        }


    }

    #endregion

    #region EXTENSIONS

    /// <summary>
    /// Extesion Class to Handle Enum File Generation
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Method to extract String from Enum for Enums marked with EnumStringAttribute
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string GetEnumString(this Enum value)
        {
            // GetField with the member name returns null when the value has no single named
            // member, such as an undefined number, and the method then gives null; a named member
            // without EnumStringAttribute gives an empty string instead.
            FieldInfo Field = value.GetType().GetField(value.ToString());
            if (Field == null)
                return null;
            EnumStringAttribute Attribute = (EnumStringAttribute)Field.GetCustomAttribute(typeof(EnumStringAttribute));
            if(Attribute==null)
                return string.Empty;
            return Attribute.Value;
        }
    }

    #endregion

    #region GENERAL CLASSES
    /// <summary>
    /// A Filter is either a leaf with Name, Operator and Value, or a composite with a conjunction
    /// and child filters; GetQuery tells them apart by whether Filters holds any items.
    /// </summary>
    public class Filter
    {
        public readonly string Name;
        public readonly Operators Operator;
        public readonly string Value;

        public readonly Conjunction ConjunctionValue;
        public readonly List<Filter> Filters;

        private FilterType m_FilterType;
        public FilterType FilterType
        {
            get
            {
                return m_FilterType;
            }
            // Setting the type recurses through the children's setters, so one assignment on the
            // root retypes every filter beneath it.
            set
            {
                m_FilterType = value;
                if (Filters != null)
                {
                    foreach (var Filter in Filters)
                    {
                        Filter.FilterType = FilterType;
                    }
                }
            }
        }

        public Filter(string Name, Operators Operator, string Value) : this(FilterType.Basic, Name, Operator, Value)
        {
        }

        public Filter(FilterType FilterType, string Name, Operators Operator, string Value)
        {
            this.FilterType = FilterType;
            this.Name = Name;
            this.Operator = Operator;
            this.Value = Value;
        }

        public Filter(Conjunction ConjunctionValue, List<Filter> Filters) : this(ConjunctionValue, FilterType.Advance, Filters)
        {

        }

        /// <summary>
        /// Filters must be assigned before FilterType so that the setter sees the children and
        /// retypes them; swapping the two lines would leave the children in their own types.
        /// </summary>
        public Filter(Conjunction ConjunctionValue, FilterType FilterType, List<Filter> Filters)
        {
            this.ConjunctionValue = ConjunctionValue;
            this.Filters = Filters;
            this.FilterType = FilterType;
        }

        /// <summary>
        /// Example: an AND composite of leaves (a, Equal, 1) and (b, Greaterthan, 2) renders as
        /// And(eq(a,1),gt(b,2)) when Advance, as (a eq 1 and b gt 2) when Microsoft, and as (a = 1
        /// and b &gt; 2) when Google or PreFix; a Basic leaf (a, Equal, 1) gives a=1. Values are
        /// inserted as given, with no quoting.
        /// </summary>
        public string GetQuery()
        {
            string Query = null;
            string OperatorVal = null;
            switch (FilterType)
            {
                case FilterType.Basic:
                    {
                        OperatorVal = GetOperator(FilterType.Basic, Operator);
                        Query = Name + OperatorVal + Value;
                    }
                    break;

                case FilterType.Advance:
                    {
                        // An Advance filter with a null or empty child list is rendered as a leaf
                        // in function form, operator(name,value).
                        if (Filters != null && Filters.Count > 0)
                        {
                            string QueryVal = "";
                            switch (ConjunctionValue)
                            {
                                case Conjunction.AND:
                                    OperatorVal = "And";
                                    break;

                                case Conjunction.OR:
                                    OperatorVal = "Or";
                                    break;
                            }
                            Query = OperatorVal + "(";
                            foreach (Filter ChildFilter in Filters)
                            {
                                // The comma goes before every child but the first; a child
                                // rendering to empty text does not count, so the next one gets no
                                // comma.
                                if (!string.IsNullOrEmpty(QueryVal))
                                {
                                    QueryVal += ",";
                                }
                                QueryVal += ChildFilter.GetQuery();
                            }
                            Query = Query + QueryVal + ")";
                        }
                        else
                        {
                            OperatorVal = GetOperator(FilterType.Advance, Operator);
                            Query = OperatorVal + "(" + Name + "," + Value + ")";
                        }
                    }
                    break;

                case FilterType.Microsoft:
                case FilterType.Google:
                case FilterType.PreFix:
                    {
                        // Composite text here is infix with lower-case conjunctions inside one
                        // pair of parentheses; nested composites add their own parentheses, so
                        // grouping is kept.
                        if (Filters != null && Filters.Count > 0)
                        {
                            string MicrosoftQueryVal = "";
                            switch (ConjunctionValue)
                            {
                                case Conjunction.AND:
                                    OperatorVal = "and";
                                    break;

                                case Conjunction.OR:
                                    OperatorVal = "or";
                                    break;
                            }
                            Query = "(";
                            foreach (Filter ChildFilter in Filters)
                            {
                                if (!string.IsNullOrEmpty(MicrosoftQueryVal))
                                {
                                    MicrosoftQueryVal = MicrosoftQueryVal + " " + OperatorVal + " ";
                                }
                                MicrosoftQueryVal += ChildFilter.GetQuery();
                            }
                            Query = Query + MicrosoftQueryVal + ")";
                        }
                        else
                        {
                            // Leaf operators are looked up with this filter's own type, so
                            // Microsoft leaves get word operators such as eq while Google and
                            // PreFix leaves get symbols.
                            OperatorVal = GetOperator(FilterType, Operator);
                            Query = Name + " " + OperatorVal + " " + Value;
                        }
                    }

                    break;
            }

            // A FilterType not handled above returns null.
            return Query;
        }

        public static string GetDateFiledValue(string DateTimeFormate, DateTime Field)
        {
            // The literal EPOCH selects epoch seconds from Helper; any other value, including
            // null, is passed to DateTime.ToString, where null gives the default format for the
            // current culture.
            if (DateTimeFormate!=null && DateTimeFormate == "EPOCH")
            {
                return Helper.GetEpochSecondsFromDatetime(Field).ToString();
            }
            return Field.ToString(DateTimeFormate);
        }

        /// <summary>
        /// Basic, Google and PreFix use symbols, while Advance and Microsoft use two-letter words;
        /// In has a symbol form only, and any unmapped type or operator gives an empty string.
        /// </summary>
        public static string GetOperator(FilterType FilterType, Operators Operator)
        {
            switch(FilterType)
            {
                case FilterType.Basic:
                case FilterType.Google:
                case FilterType.PreFix:
                    switch(Operator)
                    {
                        case Operators.Equal: return "=";
                        case Operators.Lessthan: return "<";
                        case Operators.LessthanEqual: return "<=";
                        case Operators.Greaterthan: return ">";
                        case Operators.GreaterthanEqual: return ">=";
                        case Operators.NotEqual: return "!=";
                        case Operators.In: return " in ";
                    }
                    break;

                case FilterType.Advance:
                case FilterType.Microsoft:
                    switch (Operator)
                    {
                        case Operators.Equal: return "eq";
                        case Operators.NotEqual: return "ne";
                        case Operators.Lessthan: return "lt";
                        case Operators.LessthanEqual: return "le";
                        case Operators.Greaterthan: return "gt";
                        case Operators.GreaterthanEqual: return "ge";
                    }
                    break;  
            }
            return "";
        }
    }

    #endregion
}
