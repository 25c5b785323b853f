/*
 * Static helpers shared by the providers: cutting the domain out of an address, turning a DateTime
 * into Unix seconds, building log4net file loggers and attaching warnings to an item. Only
 * GetLogger keeps state: each repository is set up on the first call for its name and reused after
 * that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Repository;

namespace PrinoVex.Web.Common
{
    public static class Helper
    {
        /// <summary>
        /// Held for the whole of GetLogger so that two threads cannot both miss the same repository
        /// name and both call CreateRepository. log4net refuses a name that is already defined.
        /// </summary>
        private static readonly object LoggerLock = new object();

        /// <summary>
        /// The part of the address after '@'.
        /// </summary>
        public static string GetDomainNameFromEmailAdress(string EmailAddress)
        {
            // With no '@', IndexOf gives -1 and the whole string is returned; "x@a@b" gives "a@b",
            // because only the first '@' counts.
            return EmailAddress.Substring(EmailAddress.IndexOf('@') + 1);
        }

        /// <summary>
        /// Whole seconds since 1970-01-01 UTC.
        /// </summary>
        public static long GetEpochSecondsFromDatetime(DateTime DateTimeValue)
        {
            // A DateTime of Unspecified kind is taken as local time. The cast drops fractions
            // toward zero, so 00:01:30.9 UTC on 1970-01-01 gives 90.
            return (long)(DateTimeValue.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds;
        }

        /// <summary>
        /// A logger of the repository Name, whose entries go to Logs/Name.log beside the program.
        /// </summary>
        public static ILog GetLogger(string Name, string LoggerName)
        {
            lock (LoggerLock)
            {
                ILoggerRepository Repository = LogManager.GetAllRepositories().FirstOrDefault(r => r.Name == Name);
                if (Repository == null)
                {
                    Repository = LogManager.CreateRepository(Name);
                    PatternLayout Layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
                    Layout.ActivateOptions();
                    // MinimalLock opens the file only around each write, so other processes can
                    // append to the same log.
                    FileAppender Appender = new FileAppender
                    {
                        File = Path.Combine(AppContext.BaseDirectory, "Logs", Name + ".log"),
                        AppendToFile = true,
                        LockingModel = new FileAppender.MinimalLock(),
                        Layout = Layout
                    };
                    Appender.ActivateOptions();
                    BasicConfigurator.Configure(Repository, Appender);
                }
                // Every logger of one repository writes to that repository's single file;
                // LoggerName only tells the loggers apart in the %logger field.
                return LogManager.GetLogger(Name, LoggerName);
            }
        }

        public static void AddWarningErrortoItem(ProviderItem Item, Error Error)
        {
            if (Error != null)
            {
                Item.WarningErrors.Add(Error);
            }
        }

        public static void AddWarningErrortoItem(ProviderItem Item, List<Error> Errors)
        {
            if (Errors != null)
            {
                Item.WarningErrors.AddRange(Errors);
            }
        }
    }
}
