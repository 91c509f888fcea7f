/*
 * Reads messages from one named queue through a transport and passes each one to the handler type
 * that the bus service resolves for its body. Run loops until Stop is set. Each time round it
 * takes a throttle slot, queues Receive on the thread pool, and waits for Receive to signal that
 * its read has finished. The semaphore limits how many handlers run at once, and the event keeps a
 * single read in flight. An empty read makes Run back off through the schedule. A failed message
 * is moved to the error queue, deleted, skipped or only logged, depending on its dequeue count and
 * the exception type.
 */
using System;
using System.Threading;
using WelteLio.Messaging.Resources;
using WelteLio.Scheduler;
using WelteLio.Utils;
using WelteLio.Utils.PerformanceCounters;
using NLog;
using System.Reflection;

namespace WelteLio.Messaging.Core
{
    public class QueueService
    {
        protected static readonly Logger Log = LogHelper.GetCurrentAssemblyLogger();

        private int _concurrentProcessingThrottle;

        /// <summary>
        /// Volatile, so the Run loop sees a Stop that another thread sets.
        /// </summary>
        private volatile bool _stop;

        protected internal QueueService(BusService service, string queueName)
        {
            Service = service;
            // Defaults are five dequeues before a message is removed and three handlers at once;
            // the throttle setter also creates the semaphore.
            MaxDequeueCount = 5;
            QueueName = queueName;
            ConcurrentProcessingThrottle = 3;
            ReceiveProcessedEvent = new AutoResetEvent(false);
            QueueSchedule = new RegularQueueSchedule();
            QueueStatistics = new QueueStatistics(QueueName);
        }

        public string QueueName { get; private set; }

        public ILorrafenSchedule QueueSchedule { get; set; }

        public bool PurgeOnStartup { get; set; }

        public string ErrorQueueName { get; set; }

        public int MaxDequeueCount { get; set; }

        public IQueueTransport Transport { get; set; }

        public int ConcurrentProcessingThrottle
        {
            get
            {
                return _concurrentProcessingThrottle;
            }

            set
            {
                _concurrentProcessingThrottle = value;
                // Each set replaces the semaphore with a new one whose slots are all free; slots
                // taken from the previous semaphore are not carried over.
                ThrottleSemaphore = new SemaphoreSlim(value);
            }
        }

        public bool Stop
        {
            get
            {
                return _stop;
            }

            set
            {
                _stop = value;
            }
        }

        /// <summary>
        /// Receive sets this on a pool thread, and Run reads it after the event has fired; Run
        /// resets it before every read.
        /// </summary>
        protected bool DelayNextPeek { get; set; }

        protected AutoResetEvent ReceiveProcessedEvent { get; private set; }

        protected SemaphoreSlim ThrottleSemaphore { get; private set; }

        protected QueueStatistics QueueStatistics { get; private set; }

        protected BusService Service { get; private set; }

        protected internal void Run()
        {
            StartingQueueProcessing();

            while (!Stop)
            {
                try
                {
                    // Blocks while ConcurrentProcessingThrottle handlers hold slots; with the
                    // default of 3, a fourth read waits until one of them calls Release.
                    ThrottleSemaphore.Wait();

                    DelayNextPeek = false;

                    ThreadPool.QueueUserWorkItem(Receive);

                    // Receive fires the event as soon as it knows whether a message arrived,
                    // before handling it, so the next read can start while the handler is still
                    // running.
                    ReceiveProcessedEvent.WaitOne();
                }
                catch (Exception e)
                {
                    Log.ErrorException(string.Empty, e);
                }

                // True only after an empty read or a failure before any message was received.
                if (DelayNextPeek)
                    DelayNextPeekWhenThereIsNoMessage();
            }
        }

        protected void Receive(object state)
        {
            MessageHandlerContext context = null;
            var signalled = false;

            try
            {
                // This counter is updated only for messages that pass the dequeue check;
                // ProcessMessage catches its own exceptions, so failed handlers are updated too.
                AvgProcessingTimeCounter counter = QueueStatistics.OnGettingMessage();

                context = new MessageHandlerContext(QueueName);

                Transport.GetMessage(context);

                if (context.Message != null)
                {
                    QueueStatistics.OnReadMessage();

                    OnMessageReceived();
                    // Signalling before processing frees Run for the next read; signalled stops
                    // the catch block and the tail of this method from signalling a second time.
                    ReceiveProcessedEvent.Set();
                    signalled = true;

                    if (ValidateDequeueCount(context))
                    {
                        ProcessMessage(context);
                        counter.Update();
                    }

                    // The slot is returned only after handling finishes, which keeps concurrent
                    // handlers within the throttle.
                    ThrottleSemaphore.Release();
                    return;
                }
            }
            catch (Exception e)
            {
                try
                {
                    // A failure while reading may still leave a context with a high dequeue count,
                    // so the count is checked here to move such a message out; a received message
                    // was checked already. Any error from that check is swallowed so the original
                    // exception is still logged.
                    if (!signalled)
                        ValidateDequeueCount(context);
                    Log.ErrorException(string.Format(Text.in_the_queue_0, QueueName), e);
                }
                catch
                {
                    Log.ErrorException(string.Format(Text.in_the_queue_0, QueueName), e);
                }
            }

            // Reached only on an empty read or an exception; a received message returns earlier.
            // One that failed after it was received has signalled Run already: neither the event
            // nor the empty queue's back-off is set again for it.
            if (!signalled)
            {
                // This makes Run call DelayNextPeekWhenThereIsNoMessage before its next read.
                DelayNextPeek = true;
                ReceiveProcessedEvent.Set();
            }
            // Every path that skips the early return releases the slot here, exactly once.
            ThrottleSemaphore.Release();
        }

        protected virtual void StartingQueueProcessing()
        {
            // PurgeOnStartup applies only to the main queue; the error queue is created without
            // purging.
            Transport.EnsureQueueExist(QueueName, PurgeOnStartup);
            if (ErrorQueueName != null)
                Transport.EnsureQueueExist(ErrorQueueName, false);
            QueueSchedule.OnStarting(QueueName);
        }

        protected virtual void OnMessageReceived()
        {
            // Only a schedule that implements IQueueSchedule is told about received messages.
            var queueSchedule = QueueSchedule as IQueueSchedule;

            if (queueSchedule != null) queueSchedule.OnMessageReceived();
        }

        protected virtual void DelayNextPeekWhenThereIsNoMessage()
        {
            try
            {
                // An error from the schedule is logged so that the Run loop keeps going.
                QueueSchedule.DelayUntilNextTime();
            }
            catch (Exception e)
            {
                Log.ErrorException(string.Empty, e);
            }
        }

        protected virtual void ProcessMessage(MessageHandlerContext context)
        {
            try
            {
                // Handler code can reach the context through Current; the finally block clears it
                // again.
                MessageHandlerContext.Current = context;

                var message = context.Message.Body;

                var handlerType = Service.TryGetMessageHandlerTypeForMessage(message);
                if (handlerType == null)
                {
                    // A message that no handler can take goes to the error queue, or is deleted
                    // when no error queue is set.
                    TryRemoveToErrorQueueOrDelete(context, string.Format("Failed to find handler for {0}", message.GetType()));
                    return;
                }

                var handler = Service.MessagingTypeFactory.ResolveType(handlerType);

                // A handler that implements IDequeueCounter receives the dequeue count before
                // Handle is called.
                var dequeueCounter = handler as IDequeueCounter;
                if (dequeueCounter != null)
                    dequeueCounter.DequeueCount = context.DequeueCount;

                if (Log.IsDebugEnabled)
                    Log.Debug("Begin processing of message {0}", context.Message.ToVerboseString());

                // Handle is found by name and called through reflection, so anything it throws
                // arrives wrapped in TargetInvocationException; the TryGet methods below therefore
                // also look at InnerException.
                handlerType.GetMethod("Handle").Invoke(handler, new object[] {message});
                // The message is deleted only after Handle returns; after an exception it stays in
                // the queue unless HandleException deletes it.
                Transport.DeleteMessage(context);

                if (Log.IsDebugEnabled)
                    Log.Debug("End processing of message {0}", context.Message.ToVerboseString());
            }
            catch (Exception e)
            {
                HandleException(e, context);
            }
            finally
            {
                ReleaseResolved();
                MessageHandlerContext.Current = null;
            }
        }

        protected virtual bool ValidateDequeueCount(MessageHandlerContext context)
        {
            // The comparison is strictly greater: with MaxDequeueCount 5, a count of 6 is removed
            // and a count of 5 is still processed. A null context passes the check.
            if (context != null && context.DequeueCount > MaxDequeueCount)
            {
                TryRemoveToErrorQueueOrDelete(context, "dequeue count reached max at " + context.DequeueCount);
                return false;
            }

            return true;
        }

        protected virtual void HandleException(Exception e, MessageHandlerContext context)
        {
            IMessage body = null;
            TransportMessage transportMessage = null;

            if (context != null)
            {
                transportMessage = context.Message;
                if (context.Message != null)
                    body = context.Message.Body;
            }

            var skipMessageEx = TryGetSkipMessageThisTimeException(e);

            if (skipMessageEx != null)
            {
                // A skipped message is counted and logged but not deleted.
                QueueStatistics.OnSkippingMessage();
                if (Log.IsDebugEnabled)
                    Log.Debug("Skipping {0} with reason: {1}", transportMessage.ToVerboseString(), string.IsNullOrWhiteSpace(skipMessageEx.Message) ? "<not defined>" : skipMessageEx.Message);
            }
            else
            {
                QueueStatistics.OnFailingMessage();

                // A DontBotherAgainException runs the body's cleanup hook and then deletes the
                // message; an error in the cleanup is logged and the delete still happens.
                var dontBotherAgainException = TryGetDontBotherAgainException(e);
                if (dontBotherAgainException != null)
                {
                    Log.ErrorException(string.Format("Message {0} won't be processed again", transportMessage.ToVerboseString()), e);
                    try
                    {
                        var cleanAfterExceptionMessage = body as ICleanAfterExceptionMessage;
                        if (cleanAfterExceptionMessage != null)
                            cleanAfterExceptionMessage.CleanAfterException(dontBotherAgainException);

                    }
                    catch (Exception cleanupException)
                    {
                        Log.ErrorException(string.Format("Failed to clean after previos exception for message {0}", transportMessage.ToVerboseString()), cleanupException);
                    }
                    Transport.DeleteMessage(context);
                }
                else
                {
                    // Any other exception is only logged, so the message is neither deleted nor
                    // moved.
                    Log.ErrorException(string.Format("Exception for message {0}", transportMessage.ToVerboseString()), e);
                }
            }
        }

        protected SkipMessageThisTimeException TryGetSkipMessageThisTimeException(Exception e)
        {
            if (e == null) return null;

            // Matches the exact type only, so subclasses do not count, and looks one level down,
            // as for the TargetInvocationException that Invoke throws.
            if (e.GetType() == typeof(SkipMessageThisTimeException))
                return (SkipMessageThisTimeException)e;

            if (e.InnerException == null)
                return null;

            return e.InnerException.GetType() == typeof (SkipMessageThisTimeException)
                       ? (SkipMessageThisTimeException) e.InnerException
                       : null;
        }

        protected DontBotherAgainException TryGetDontBotherAgainException(Exception e)
        {
            if (e == null) return null;

            if (e.GetType() == typeof(DontBotherAgainException))
                return (DontBotherAgainException)e;

            if (e.InnerException == null)
                return null;

            return e.InnerException.GetType() == typeof(DontBotherAgainException)
                       ? (DontBotherAgainException)e.InnerException
                       : null;
        }

        protected internal void TryRemoveToErrorQueueOrDelete(MessageHandlerContext context, string reason)
        {
            // The message counts as failed even if the move below fails.
            QueueStatistics.OnFailingMessage();

            if (ErrorQueueName != null)
            {
                if (Log.IsWarnEnabled)
                    Log.Warn("Message {0} in queue {1} will be moved to the error queue {2} with the reason: {3}", context.Message.ToVerboseString(), QueueName, ErrorQueueName, reason);

                try
                {
                    // A failed move is logged, and the delete below still runs, so the message
                    // leaves this queue either way.
                    Transport.MoveToQueue(context, ErrorQueueName);
                }
                catch (Exception e)
                {
                    Log.ErrorException(string.Format("Message {0}", context.Message.ToVerboseString()), e);
                }
            }
            else if (Log.IsWarnEnabled)
                Log.Warn("Message {0} in queue {1} will be delete from the queue with the reason: {2}", context.Message.ToVerboseString(), QueueName, reason);  
            
            Transport.DeleteMessage(context);
        }

        protected void ReleaseResolved()
        {
            try
            {
                // Cleanup runs after every message whether it succeeded or failed; its errors are
                // logged so processing continues.
                Service.MessagingTypeFactory.CleanResolvedTypes();
            }
            catch (Exception e)
            {
                Log.ErrorException(string.Empty, e);
            }
        }
    }
}
