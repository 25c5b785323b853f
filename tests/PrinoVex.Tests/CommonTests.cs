/*
 * Checks the shared helpers in PrinoVex.Web.Common directly, each test building its objects and
 * asserting on the results. The helpers covered are sign-in settings, certificate loading, the
 * cache, the event bus, query rendering, error triage, logging, naming, the work queue, the
 * resource pool, progress events and enum strings. Tests that depend on threads go through
 * Together, which releases a set of threads at once and collects whatever they throw. Event bus
 * tests take a fresh bus name from a new Guid, because GetInstance returns the same object for a
 * name it has seen before.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PrinoVex.Web.Common;
using Xunit;

namespace PrinoVex.Tests
{
    public class SignInSettingsTests
    {
        [Fact]
        public void ChainedSettersDeriveTheDomainAndSurviveJson()
        {
            // Setting the user id after the admin id leaves DomainName at the user's domain,
            // "second.test". Sync() is then expected to bring it back to the admin's "first.test".
            AuthenticationConfig Config = new AuthenticationConfig(default(AuthenticationType))
                .SetAdminID("admin@first.test")
                .SetUserID("user@second.test")
                .SetScope(new[] { "scope-a" })
                .SetApplicationName("App");
            Assert.Equal("second.test", Config.DomainName);
            Assert.Equal("user@second.test", Config.UserID);
            Assert.Equal("first.test", Config.Sync().DomainName);

            // Round trip through the JSON string; the asserts below show which fields survive it.
            AuthenticationConfig Copy = AuthenticationConfig.DeserializeFromJSonString(Config.SerializeToJSonString());

            Assert.Equal("App", Copy.ApplicationName);
            Assert.Equal(new[] { "scope-a" }, Copy.Scope);
            Assert.Equal("first.test", Copy.DomainName);
            // ExchangeServer was never set above, yet the copy reports EXCHANGE2013, so that value
            // comes from defaults that survive serialization.
            Assert.Equal(ExchangeServerVersion.EXCHANGE2013, Copy.ExchangeServer.ExchangeServerVersion);
            // The explicit user id is not serialized, so it falls back to the admin.
            Assert.Equal("admin@first.test", Copy.UserID);
        }

        [Fact]
        public void CertificateBytesComeFromContentOrPath()
        {
            byte[] Key = { 1, 2, 3, 250 };
            string Base64 = Convert.ToBase64String(Key);
            // GetTempFileName creates an empty file, which WriteAllBytes then overwrites with the
            // key bytes.
            string KeyPath = Path.GetTempFileName();
            File.WriteAllBytes(KeyPath, Key);

            Assert.Equal(Key, new CertificateFile { Content = Base64 }.GetBytes());
            // The same key behind a data-URL header must decode to the same bytes, so everything
            // up to the base64 payload is skipped.
            Assert.Equal(Key, new CertificateFile { Content = "data:application/x-pkcs12;base64," + Base64 }.GetBytes());
            CertificateFile FromPath = new CertificateFile { Path = KeyPath };
            // Loading from Path also fills Content with the base64 text of the file, as the next
            // assert checks.
            Assert.Equal(Key, FromPath.GetBytes());
            Assert.Equal(Base64, FromPath.Content);
            // A path that does not exist gives null instead of an exception.
            Assert.Null(new CertificateFile { Path = KeyPath + ".missing" }.GetBytes());
        }
    }

    public class CacheAndEventBusTests
    {
        [Fact]
        public void CacheEvictsTheLeastRecentlyUsedEntry()
        {
            // Capacity 2. Trace: add a and b, then read a, so b becomes the least recently used
            // entry. Adding c evicts b, while a and c remain.
            Cache<string, int> Cache = new Cache<string, int>(2);
            Cache.Add("a", 1);
            Cache.Add("b", 2);
            Assert.True(Cache.Retrieve("a", out int A));
            Cache.Add("c", 3);

            Assert.Equal(1, A);
            Assert.False(Cache.Retrieve("b", out _));
            Assert.True(Cache.Retrieve("a", out _));
            Assert.True(Cache.Retrieve("c", out int C));
            Assert.Equal(3, C);
        }

        [Fact]
        public void PayloadsReachSubscribersOfTheirTypeUntilUnsubscribed()
        {
            // A unique name keeps this bus apart from those used by other tests.
            string Name = Guid.NewGuid().ToString();
            EventBus Bus = EventBus.GetInstance(Name);
            // Delivery is awaited with a timeout instead of being read at once, so handlers write
            // into a thread-safe collection.
            BlockingCollection<string> Seen = new BlockingCollection<string>();
            Action<EventMessage<ScheduleEvent>> OnSchedule = m => Seen.Add("schedule " + m.Payload.ProjectID + " " + m.EventName);
            Action<EventMessage<MigrationEvent>> OnMigration = m => Seen.Add("migration " + m.Payload.ProjectName);
            Bus.Subscribe(OnSchedule);
            Bus.Subscribe(OnMigration);

            Bus.Publish("Changed", new ScheduleEvent("domain", 7, 1, default(ScheduleEventId)));
            // The first delivery is taken before unsubscribing, so it cannot be lost to the
            // unsubscribe.
            Assert.True(Seen.TryTake(out string First, 5000));
            Bus.Unsubscribe(OnSchedule);
            // ProjectID 8 must never arrive because OnSchedule is gone; only the MigrationEvent
            // handler should fire for the next publish.
            Bus.Publish("Changed", new ScheduleEvent("domain", 8, 1, default(ScheduleEventId)));
            Bus.Publish("Done", new MigrationEvent("project", default(NotificationTemplateId)));
            Assert.True(Seen.TryTake(out string Second, 5000));

            Assert.Equal("schedule 7 Changed", First);
            Assert.Equal("migration project", Second);
            // Nothing else may show up within 300 ms, which confirms the unsubscribed handler
            // stayed silent.
            Assert.False(Seen.TryTake(out _, 300));
            Assert.Same(Bus, EventBus.GetInstance(Name));
        }

        /// <summary>
        /// Runs Work on Threads threads released together; returns what any of them threw.
        /// </summary>
        private static List<Exception> Together(int Threads, Action<int> Work)
        {
            // The barrier holds every thread until all have started, which maximizes overlap
            // between the Work calls.
            Barrier Start = new Barrier(Threads);
            List<Exception> Failures = new List<Exception>();
            Thread[] Running = Enumerable.Range(0, Threads).Select(i => new Thread(() =>
            {
                // SignalAndWait sits inside the try, so a broken barrier is reported like any
                // other failure. Failures is a plain List, so adds are locked.
                try { Start.SignalAndWait(); Work(i); }
                catch (Exception Ex) { lock (Failures) Failures.Add(Ex); }
            }) { IsBackground = true }).ToArray();
            foreach (Thread Thread in Running) Thread.Start();
            // A thread still running after 30 s fails the test. IsBackground keeps such a thread
            // from holding the process open.
            foreach (Thread Thread in Running) Assert.True(Thread.Join(30000));
            return Failures;
        }

        [Fact]
        public void CacheKeepsItsEntriesUnderConcurrentUse()
        {
            // Capacity 4 with keys drawn from 0 to 7 forces constant evictions while the threads
            // race.
            Cache<int, int> Cache = new Cache<int, int>(4);
            List<Exception> Failures = Together(4, Worker =>
            {
                // Each worker is seeded with its own index, so runs repeat but threads pick
                // different keys.
                Random Random = new Random(Worker);
                for (int i = 0; i < 100000; i++)
                {
                    int Key = Random.Next(8);
                    // Even iterations write Key*10 and odd ones read. A miss is allowed because of
                    // evictions, but a hit returning another value means entries got mixed.
                    if (i % 2 == 0) Cache.Add(Key, Key * 10);
                    else if (Cache.Retrieve(Key, out int Value) && Value != Key * 10) throw new Exception("wrong value for " + Key);
                }
            });

            Assert.Empty(Failures);
        }

        [Fact]
        public void BusesAndSubscriptionsHoldUnderConcurrentCalls()
        {
            string[] Names = Enumerable.Range(0, 200).Select(i => Guid.NewGuid().ToString()).ToArray();
            EventBus[,] Got = new EventBus[4, Names.Length];
            EventBus Bus = EventBus.GetInstance(Guid.NewGuid().ToString());
            // Stepping all four threads through the same name on each round makes them call
            // GetInstance for a new name at the same moment.
            Barrier Step = new Barrier(4);
            List<Exception> Failures = Together(4, Worker =>
            {
                for (int i = 0; i < Names.Length; i++)
                {
                    // The timeout turns a stuck or failed partner into a TimeoutException instead
                    // of a hang.
                    if (!Step.SignalAndWait(5000)) throw new TimeoutException("another thread stopped");
                    Got[Worker, i] = EventBus.GetInstance(Names[i]);
                }
                for (int i = 0; i < 5000; i++)
                {
                    // Worker 0 only publishes, while the other three add and remove handlers on
                    // the same bus at the same time.
                    if (Worker == 0) { Bus.Publish("Tick", new MigrationEvent("project", default(NotificationTemplateId))); continue; }
                    // Each round makes a new delegate, so Unsubscribe removes exactly the handler
                    // that was just added.
                    Action<EventMessage<MigrationEvent>> Handler = m => { };
                    Bus.Subscribe(Handler);
                    Bus.Unsubscribe(Handler);
                }
            });

            Assert.Empty(Failures);
            for (int i = 0; i < Names.Length; i++)
            {
                // All four threads must have received the very same bus for each name.
                Assert.All(Enumerable.Range(0, 4), Worker => Assert.Same(Got[0, i], Got[Worker, i]));
            }
        }
    }

    public class QueryTests
    {
        /// <summary>
        /// Two filters with different operators, so each dialect shows both its equal and not-equal
        /// forms.
        /// </summary>
        private static List<Filter> Pair() => new List<Filter>
        {
            new Filter("a", Operators.Equal, "1"),
            new Filter("b", Operators.NotEqual, "2")
        };

        [Fact]
        public void FiltersRenderInEachDialect()
        {
            // A single filter with no dialect renders field, operator and value with no spaces.
            Assert.Equal("size>=10", new Filter("size", Operators.GreaterthanEqual, "10").GetQuery());
            Assert.Equal("name in x", new Filter("name", Operators.In, "x").GetQuery());
            // Without a FilterType the group renders in function style, e.g. And(eq(a,1),ne(b,2)).
            Assert.Equal("And(eq(a,1),ne(b,2))", new Filter(Conjunction.AND, Pair()).GetQuery());
            // Microsoft uses eq/ne, while Google and PreFix both render = and !=, all wrapped in
            // parentheses.
            Assert.Equal("(a eq 1 or b ne 2)", new Filter(Conjunction.OR, FilterType.Microsoft, Pair()).GetQuery());
            Assert.Equal("(a = 1 and b != 2)", new Filter(Conjunction.AND, FilterType.Google, Pair()).GetQuery());
            Assert.Equal("(a = 1 or b != 2)", new Filter(Conjunction.OR, FilterType.PreFix, Pair()).GetQuery());
        }

        [Fact]
        public void ProviderQueryJoinsTheDateWindowAndAFilter()
        {
            // A January 2020 date window on field "d", formatted as yyyy-MM-dd.
            ProviderQuery Query = new ProviderQuery
            {
                DateFieldName = "d",
                DateTimeFormate = "yyyy-MM-dd",
                From = new DateTime(2020, 1, 1),
                To = new DateTime(2020, 1, 31)
            };

            // The window becomes a ge/le pair in parentheses, joined to the filter with "and" and
            // wrapped once more.
            Assert.Equal("((d ge 2020-01-01 and d le 2020-01-31) and x eq 1)",
                Query.GetQuery(new Filter("x", Operators.Equal, "1"), FilterType.Microsoft));
            // With no filter, only the window is returned, in operator form.
            Assert.Equal("(d >= 2020-01-01 and d <= 2020-01-31)", Query.GetQuery(null, FilterType.PreFix));
            Query.To = null;
            Query.DateTimeFormate = "EPOCH";
            // With To cleared and the format set to EPOCH, only a lower bound remains, holding the
            // epoch seconds of From.
            Assert.Equal("d>=" + Helper.GetEpochSecondsFromDatetime(new DateTime(2020, 1, 1)), Query.GetQuery(null, FilterType.Basic));
            // From alone, with no field name or format, yields null.
            Assert.Null(new ProviderQuery { From = DateTime.Now }.GetQuery(null, FilterType.Google));
        }

        [Fact]
        public void SelectFieldsPutTheCallersFirst()
        {
            // Caller fields come first and the id field is appended after them.
            Assert.Equal("a,b,id", new ProviderQuery { SelectFields = new[] { "a", "b" } }.GetSelectFields("id"));
            // A ProviderSelect asks only for the id field, whatever id it was built with.
            Assert.Equal("id", new ProviderSelect("x").GetSelectFields("id"));
            // No select fields and an empty id field make GetSelectFields throw a plain Exception;
            // Assert.Throws demands that exact type.
            Assert.Throws<Exception>(() => new ProviderQuery().GetSelectFields(""));
        }
    }

    public class ErrorTriageTests
    {
        /// <summary>
        /// Builds the wrapper used for API failures: a ProviderException named after
        /// APIInvokeFailed, holding the given code and message.
        /// </summary>
        private static ProviderException ApiFailure(ErrorCode Code, string Message) =>
            new ProviderException(ErrorCode.APIInvokeFailed.ToString(), new Error(Code, new Exception(Message)));

        [Fact]
        public void AccountWideApiErrorsStopTheRun()
        {
            // The DailyLimitExceed failure sits three wrappers deep, yet it is found and returned
            // through Stop.
            Error Wrapped = new Error(ErrorCode.GeneralError, new ProviderException("Error writing", new Error(ErrorCode.Unknown, ApiFailure(ErrorCode.DailyLimitExceed, "quota"))));
            Assert.True(Error.ValidateErrorToDisContinue(Wrapped, out Error Stop));
            Assert.Equal(ErrorCode.DailyLimitExceed, Stop.ErrorCode);

            // NotFound stops the run only with the "User's mysite not found" message. Any other
            // NotFound continues, though the error is still handed back.
            Assert.True(Error.ValidateErrorToDisContinue(new Error(ErrorCode.Unknown, ApiFailure(ErrorCode.NotFound, "User's mysite not found")), out _));
            Assert.False(Error.ValidateErrorToDisContinue(new Error(ErrorCode.Unknown, ApiFailure(ErrorCode.NotFound, "no such item")), out Error GoOn));
            Assert.Equal(ErrorCode.NotFound, GoOn.ErrorCode);
            // An error with no API failure inside gives false and a null out value.
            Assert.False(Error.ValidateErrorToDisContinue(new Error(ErrorCode.Unknown, new Exception("plain")), out Error None));
            Assert.Null(None);
        }

        [Fact]
        public void ErrorChainsAreSearchedThroughProviderExceptions()
        {
            ProviderException Chain = new ProviderException("outer", new Error(ErrorCode.GeneralError, new ProviderException("inner", new Error(ErrorCode.ZP50000, new Exception("x")))));
            Assert.True(Error.ErrorCodeIs(ErrorCode.ZP50000, new Error(ErrorCode.Unknown, Chain)));
            Assert.False(Error.ErrorCodeIs(ErrorCode.NotFound, new Error(ErrorCode.Unknown, Chain)));
            // A null error matches no code.
            Assert.False(Error.ErrorCodeIs(ErrorCode.NotFound, null));

            // GetAPIError also looks through the InnerException of an ordinary Exception.
            Exception Plain = new Exception("wrapper", ApiFailure(ErrorCode.BadRequest_Code10002, "bad"));
            Assert.Equal(ErrorCode.BadRequest_Code10002, Error.GetAPIError(Plain).ErrorCode);
            Assert.Equal("bad", ApiFailure(ErrorCode.BadRequest_Code10002, "bad").InnerException.Message);
            // Chain holds ProviderExceptions but none built by ApiFailure, and for it GetAPIError
            // returns null.
            Assert.Null(Error.GetAPIError(Chain));
        }
    }

    public class LoggingAndNamingTests
    {
        [Fact]
        public void InfoAndErrorEntriesLandInTheLogFile()
        {
            // A unique name gives this test its own log file.
            string Name = "CommonTests" + Guid.NewGuid().ToString("N");
            log4net.ILog Logger = Helper.GetLogger(Name, "TestLogger");
            new LogInformation { UserEmailID = "user@x.test", FunctionName = "Job", Message = "started" }.WriteInfoLog(Logger);
            new LogInformation { ItemID = "item-1", Message = "failed" }
                .WriteErrorLog(new ProviderException("Write failed", new Error(ErrorCode.NotFound, new Exception("inner cause"))), Logger);

            // The file is read from a Logs folder under the test's base directory, named after the
            // logger.
            string Log = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Logs", Name + ".log"));

            Assert.Contains("INFO", Log);
            Assert.Contains("EmailID : user@x.test", Log);
            Assert.Contains("FName   : Job", Log);
            Assert.Contains("ERROR", Log);
            Assert.Contains("ItemID  : item-1", Log);
            // The exception line puts the message and the error code of its Error together.
            Assert.Contains("ExcMsg  : Write failed, NotFound", Log);
            // The inner exception is logged on its own line, indented with a tab.
            Assert.Contains("\tExcMsg  : inner cause", Log);
        }

        [Fact]
        public void NamesFollowTheFormatAndHashesAreMD5()
        {
            NamingConventionModel Model = new NamingConventionModel { Subject = "Hi", DateTimeValue = new DateTime(2021, 3, 4, 9, 5, 0), From = "a@x.test" };

            // Tokens are joined with underscores. Day, month and hour print without leading zeros
            // (4, 3, 9), and the unset CC renders as [null].
            Assert.Equal("Hi_4_3_2021_9_5_a@x.test_[null]", NamingConvention.PrepareName(Model, new[] { "Subject", "DD", "MM", "YYYY", "hh", "mm", "From", "CC" }));
            // The digest is expected as uppercase hex.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", NamingConvention.GetMD5("abc"));
        }
    }

    public class QueueAndContextTests
    {
        [Fact]
        public void EveryItemIsConsumedOnceEvenWhenOneThrows()
        {
            ConcurrentDictionary<int, int> Seen = new ConcurrentDictionary<int, int>();
            // Each call counts its item, and item 5 throws to show the queue keeps going after a
            // failure.
            ProducerConsumer<object> Queue = new ProducerConsumer<object>("test", 3, Item =>
            {
                Seen.AddOrUpdate((int)Item, 1, (k, v) => v + 1);
                if ((int)Item == 5) throw new InvalidOperationException("bad item");
            });
            // Consumers start before any item is added.
            Queue.StartConsumer();
            for (int i = 0; i < 20; i++)
            {
                Queue.AddItem(i);
            }
            // AddingCompleted must come before WaitToFinish, or the wait would have no end.
            Queue.AddingCompleted();

            // Waiting on a separate task with a 10 s limit fails the test instead of hanging it.
            Assert.True(Task(() => Queue.WaitToFinish()).Wait(10000));
            Assert.Equal(Enumerable.Range(0, 20), Seen.Keys.OrderBy(k => k));
            // Every key must have been seen exactly once, including item 5, which threw.
            Assert.All(Seen.Values, Count => Assert.Equal(1, Count));
        }

        /// <summary>
        /// Runs Work on the thread pool so the caller can wait on it with a timeout.
        /// </summary>
        private static System.Threading.Tasks.Task Task(Action Work) => System.Threading.Tasks.Task.Run(Work);

        [Fact]
        public void PoolHandsOutWhatWasAddedOrReturned()
        {
            ResourcePool<string> Pool = new ResourcePool<string>();
            Pool.Add("one");
            // The pool's only item is now out, so the next Get has to wait.
            string Taken = Pool.Get();
            System.Threading.Tasks.Task<string> Waiting = System.Threading.Tasks.Task.Run(() => Pool.Get());
            // After 200 ms the second Get must still be blocked.
            Assert.False(Waiting.Wait(200));
            // Returning the item wakes the waiting Get, which receives "one".
            Pool.Return(Taken);
            Assert.True(Waiting.Wait(5000));
            Assert.Equal("one", Waiting.Result);
        }

        [Fact]
        public void ProgressEventsReachTheirSubscribers()
        {
            List<object> Seen = new List<object>();
            ProviderUserContext User = new ProviderUserContext();
            ProviderResourceContext Resource = new ProviderResourceContext();
            // Raising the event with no subscribers and null data must not throw.
            User.RaiseOnProviderProgressEvent(this, null);
            User.OnProviderProgress += (Sender, Data) => Seen.Add(Data.EventData);
            Resource.OnProviderProgress += (Sender, Data) => Seen.Add(Data.UserEmaiID);

            User.RaiseOnProviderProgressEvent(this, new ProviderProgressEventData(default, "u@x.test", default, "user data"));
            // Each context delivers only to its own subscribers, so Seen gets one entry from each,
            // in raise order.
            Resource.RaiseOnProviderProgressEvent(this, new ProviderProgressEventData(default, "r@x.test", default, null));

            Assert.Equal(new object[] { "user data", "r@x.test" }, Seen);
        }

        private enum Sample
        {
            [EnumString("first-value")] First,
            Second
        }

        [Fact]
        public void EnumStringsAndWorkloadOptions()
        {
            // A value with the attribute returns its string. One without it returns "", and a
            // number outside the enum returns null.
            Assert.Equal("first-value", Sample.First.GetEnumString());
            Assert.Equal("", Sample.Second.GetEnumString());
            Assert.Null(((Sample)7).GetEnumString());
            // WorkLoadOptionsProps is expected to hold the user, group, team and site options, in
            // that order.
            Assert.Equal(Constants.UserWorkLoadOptions.Length + Constants.GroupWorkLoadOptions.Length +
                Constants.TeamWorkLoadOptions.Length + Constants.SiteWorkLoadOptions.Length, Constants.WorkLoadOptionsProps.Length);
            Assert.Equal("User", Constants.WorkLoadOptionsProps.First());
            Assert.Equal("SiteGenericListItem", Constants.WorkLoadOptionsProps.Last());
        }
    }
}
