/*
 * Runs a bounded work queue. Producers call AddItem, and one dispatcher task hands each taken item
 * to one of a fixed number of consumer slots, each running the supplied delegate on its own task.
 * Call StartConsumer once, then AddingCompleted when no more items will come, then WaitToFinish.
 * WaitToFinish blocks until the queue has drained and every slot task has ended. Failures while
 * taking or processing items are logged, and the dispatcher keeps looping.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace PrinoVex.Web.Common
{
    public class ProducerConsumer<T>
    {
        /// <summary>
        /// Because this static field sits in a generic class, it is initialized once per closed
        /// type, such as ProducerConsumer&lt;string&gt;.
        /// </summary>
        private static readonly ILog Logger = Helper.GetLogger("ProducerConsumer", "ProducerConsumerLogger");


        public delegate void ConsumerFunction(T Item);

        private readonly string Name;

        /// <summary>
        /// The collection is bounded to Consumers items, so AddItem blocks once that many items
        /// wait untaken. For example, with 3 consumers a fourth pending Add waits for the
        /// dispatcher's next Take.
        /// </summary>
        private readonly BlockingCollection<T> ProducerItemCollection;
        private readonly int Consumers;
        /// <summary>
        /// There is one task per consumer slot. A completed task marks its slot as free for the
        /// next item.
        /// </summary>
        private readonly Task[] ConsumerTasks;
        /// <summary>
        /// Signaled means no work is pending. The event is created signaled, so WaitToFinish
        /// returns at once if nothing was ever started or added.
        /// </summary>
        private readonly ManualResetEvent WaitToFinishManualReset;
        private readonly ConsumerFunction ConsumerFunctionToInvoke;

        public readonly ConcurrentQueue<Error> ErrorQueue;      

        public void WriteLog(Exception ExceptionObj, LogInformation logInformation, bool IsError = true)
        {
            if (IsError)
            {
                logInformation.WriteErrorLog(ExceptionObj, Logger);
            }
            else
            {
                logInformation.WriteInfoLog(Logger);
            }

        }


        public ProducerConsumer(string Name, int Consumers, ConsumerFunction ConsumerFunctionToInvoke)
        {
            this.Name = Name;
            // Zero or negative consumer counts are rejected before any state is created.
            if (Consumers < 1)
            {
                throw new Exception("Consumers should be > 0");
            }
            if (ConsumerFunctionToInvoke == null)
            {
                throw new Exception("Consumers cannot be null");
            }
            this.Consumers = Consumers;
            ConsumerTasks = new Task[Consumers];
            this.ConsumerFunctionToInvoke = ConsumerFunctionToInvoke;
            ErrorQueue = new ConcurrentQueue<Error>();
            ProducerItemCollection = new BlockingCollection<T>(Consumers);
            WaitToFinishManualReset = new ManualResetEvent(true);           
        }

        public void StartConsumer()
        {
            for (int i = 0; i < Consumers; i++)
            {
                // These empty placeholder tasks finish immediately, so the dispatcher sees every
                // slot as free on its first pass and never finds a null entry in ConsumerTasks.
                ConsumerTasks[i] = new Task(() => { });
                ConsumerTasks[i].Start();
            }
            // Clears the signal as AddItem does, so WaitToFinish blocks from here on until the
            // queue is completed and drained; no placeholder item is queued.
            WaitToFinishManualReset.Reset();
            // The dispatcher runs on its own task, so StartConsumer returns right after logging.
            ProcessConsumer();
            WriteLog(default(Exception),
                     new LogInformation
                     {
                         FunctionName = Name + " -> ProducerConsumer-> StartConsumer",
                         Message = Consumers + " Consumer Started"
                     },
                     false);
        }

        private void ProcessConsumer()
        {
            Task ProcessConsumerTask = new Task(() =>
            {
                try
                {
                    // Loops until CompleteAdding has been called and every item has been taken.
                    // Before that, an empty collection only makes Take block.
                    while (ProducerItemCollection.IsCompleted == false)
                    {
                        try
                        {
                            // Scans the slots in order and refills each finished one with the next
                            // item. The scan stops early once the collection completes.
                            for (int i = 0; i < Consumers && !ProducerItemCollection.IsCompleted; i++)
                            {
                                Task ConsumerTask = ConsumerTasks[i];
                                if (ConsumerTask.IsCompleted)
                                {
                                    T TaskToProcess = default(T);
                                    try
                                    {
                                        // Blocks until an item arrives. Once adding is complete
                                        // and nothing is left, it throws
                                        // InvalidOperationException, which is logged below.
                                        TaskToProcess = ProducerItemCollection.Take();
                                    }
                                    catch (Exception ex)
                                    {
                                        WriteLog(ex,
                                  new LogInformation
                                  {
                                      FunctionName = Name + " -> ProcessConsumer -> Error taking Item, Collection Completed : " + ProducerItemCollection.IsCompleted.ToString() + ", Count : " + ProducerItemCollection.Count.ToString(),
                                      Message = "Error Processing Queue"
                                  });
                                        // When the collection is completed, continue moves on, and
                                        // the loop condition then ends the scan.
                                        if (ProducerItemCollection.IsCompleted)
                                        {
                                            continue;
                                        }
                                    }
                                    // Null items are skipped; for value types the check is
                                    // always true.
                                    if (TaskToProcess != null)
                                    {
                                        // TaskToProcess is declared inside the loop body, so each
                                        // task captures its own item. Declaring it outside the
                                        // loop would make all tasks share one variable.
                                        ConsumerTask = new Task(() =>
                                        {
                                            try
                                            {
                                                ConsumerFunctionToInvoke(TaskToProcess);
                                            }
                                            catch (Exception ex)
                                            {
                                                WriteLog(ex,
                                             new LogInformation
                                             {
                                                 FunctionName = Name + " -> ProcessConsumer -> Error Processing Item, Collection Completed : " + ProducerItemCollection.IsCompleted.ToString() + ", Count : " + ProducerItemCollection.Count.ToString(),
                                                 Message = "Error Processing Queue"
                                             });
                                            }
                                        });
                                        ConsumerTasks[i] = ConsumerTask;
                                        ConsumerTask.Start();
                                    }
                                }
                            }
                            // Waits until at least one slot task has finished, so the scan does
                            // not spin while all slots are busy. It returns at once if some slot
                            // is already done.
                            Task.WaitAny(ConsumerTasks);
                        }
                        catch (Exception ex)
                        {
                            WriteLog(ex,
                                   new LogInformation
                                   {
                                       FunctionName = Name + " -> ProcessConsumer -> Error Processing collection , Collection Completed : " + ProducerItemCollection.IsCompleted.ToString() + ", Count : " + ProducerItemCollection.Count.ToString(),
                                       Message = "Error Processing Queue"
                                   });
                        }
                    }
                    // After the collection finishes, waits for the last running items before
                    // releasing WaitToFinish callers.
                    Task.WaitAll(ConsumerTasks);
                    WaitToFinishManualReset.Set();
                }
                catch (Exception ex)
                {
                    WriteLog(ex,
                        new LogInformation
                        {
                            FunctionName = Name + " -> ProcessConsumer",
                            Message = "Error Processing Queue"
                        });
                }
            });          

            ProcessConsumerTask.Start();

        }

        public void AddItem(T Item)
        {
            // Clearing the signal before the add keeps WaitToFinish blocking until the dispatcher
            // sets it after draining.
            WaitToFinishManualReset.Reset();
            ProducerItemCollection.Add(Item);
        }

        public void AddingCompleted()
        {           
            // After this call, Add throws, and the dispatcher leaves its loop once the remaining
            // items are taken.
            ProducerItemCollection.CompleteAdding();
        }

        public void WaitToFinish()
        {
            // Only the dispatcher sets the signal, and only after AddingCompleted. Once items have
            // been added or consumers started, calling this without AddingCompleted waits
            // indefinitely.
            WaitToFinishManualReset.WaitOne();
        }

        
    }
}
