/*
 * Runs the queue bus end to end. A shared fixture starts one bus service with handlers for the
 * test messages. Tests send messages with BusClient. The handlers record each text in static
 * concurrent queues, and the tests poll those queues through Wait.For until the expected state
 * appears. OrderHandler picks its behaviour from the message text, so each test's outcome depends
 * on the exact strings it sends. The record queues are only appended to here, so every test uses
 * texts that no other test sends.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Castle.MicroKernel.Registration;
using Microsoft.WindowsAzure.StorageClient;
using WelteLio.CastleWidsorTypeProvider;
using WelteLio.Messaging;
using WelteLio.Messaging.Core;
using WelteLio.Storage;
using Xunit;

namespace BackEnd.Tests
{
    [QueueName("testorders")]
    public class OrderMessage : MessageBase
    {
        public string Text { get; set; }

        /// <summary>
        /// Reached for the "give up" text, the only one for which the handler throws
        /// DontBotherAgainException. Recording the text lets the skip test confirm that the cleanup
        /// ran.
        /// </summary>
        public override void CleanAfterException(DontBotherAgainException e)
        {
            MessagingTests.Cleaned.Enqueue(Text);
        }
    }

    /// <summary>
    /// Has no QueueName attribute: the configuration maps it to its queue.
    /// </summary>
    public class MappedMessage : MessageBase
    {
        public string Text { get; set; }
    }

    public class OrderHandler : IMessageHandler<OrderMessage>
    {
        public void Handle(OrderMessage message)
        {
            // Every delivery is recorded before any throw, so Seen counts attempts while Handled
            // counts only deliveries that ran to the end.
            MessagingTests.Seen.Enqueue(message.Text);
            // Seen already holds the current delivery, so a count of 1 means this is the first
            // attempt and it is skipped. The second delivery counts 2 and goes on to Handled.
            if (message.Text == "skip once" && MessagingTests.Seen.Count(t => t == "skip once") == 1)
                throw new SkipMessageThisTimeException("not yet");
            if (message.Text == "give up")
                throw new DontBotherAgainException("never");
            // Unlike the two bus exceptions above, this one fails every attempt, which is what
            // pushes the message past its dequeue limit in the error-queue test.
            if (message.Text == "always fails")
                throw new InvalidOperationException("broken");
            MessagingTests.Handled.Enqueue(message.Text);
        }
    }

    public class MappedHandler : IMessageHandler<MappedMessage>
    {
        public void Handle(MappedMessage message)
        {
            MessagingTests.Handled.Enqueue(message.Text);
        }
    }

    /// <summary>
    /// One bus service for the queues of the tests' configuration, started as the worker starts it.
    /// </summary>
    public class BusFixture : IDisposable
    {
        /// <summary>
        /// IBus is registered as transient in the default container before the service is built, so
        /// each resolve yields a new BusClient. Queues come from the configuration file, and the
        /// email relay adds its queues to the same service. The handlers registered are the two
        /// test handlers plus all handlers in the backup assembly, which the table backup tests
        /// send to. Start comes last, once everything is registered.
        /// </summary>
        public BusFixture()
        {
            PerformanceCountersInstaller.CreateCustomCounters(false);
            DefaultTypeProvider.Default.Container.Register(Component.For<IBus>().ImplementedBy<BusClient>().LifestyleTransient());
            Service = new BusService().ConfigureQueuesFromFile();
            WelteLio.Email.Relay.EmailRelayConfig.Config.ConfigureQueuesFromFile(Service);
            Service.RegisterHandler<OrderHandler>().RegisterHandler<MappedHandler>()
                .RegisterHandlers(typeof(WelteLio.Backup.BackupHandlersAssemblyMarker).Assembly);
            Service.Start();
        }

        public BusService Service { get; private set; }

        public void Dispose()
        {
            // Runs once, after the last test of the "bus" collection.
            Service.TryStop();
        }
    }

    public static class Wait
    {
        /// <summary>
        /// Checks the condition, and while it is false sleeps 50 ms and checks again. Once 30
        /// seconds have passed, the Assert fails the test instead. A condition that is already true
        /// returns at once; one that becomes true after 120 ms is evaluated about four times.
        /// </summary>
        public static void For(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Returns only a reference. GetQueueReference does not create the queue, so tests that
        /// need it call CreateIfNotExist themselves.
        /// </summary>
        public static CloudQueue Queue(string name)
        {
            var account = AzureStorageAccountFactory.Create();
            return new CloudQueueClient(account.QueueEndpoint.ToString(), account.Credentials).GetQueueReference(name);
        }
    }

    /// <summary>
    /// Every class marked [Collection("bus")] shares one BusFixture, built before the first of
    /// those tests and disposed after the last.
    /// </summary>
    [CollectionDefinition("bus")]
    public class BusCollection : ICollectionFixture<BusFixture>
    {
    }

    [Collection("bus")]
    public class MessagingTests
    {
        public static readonly ConcurrentQueue<string> Seen = new ConcurrentQueue<string>();
        public static readonly ConcurrentQueue<string> Handled = new ConcurrentQueue<string>();
        public static readonly ConcurrentQueue<string> Cleaned = new ConcurrentQueue<string>();

        private static void WaitFor(Func<bool> condition)
        {
            Wait.For(condition);
        }

        private static CloudQueue Queue(string name)
        {
            return Wait.Queue(name);
        }

        private static bool IsEmpty(string queue)
        {
            // The 1 ms visibility timeout hides a dequeued message only briefly, so the running
            // bus still receives it. A null result means the queue was empty at that moment.
            var message = Queue(queue).GetMessage(TimeSpan.FromMilliseconds(1));
            return message == null;
        }

        [Fact]
        public void SentMessageReachesItsHandlerAndIsDeleted()
        {
            // The mapped message has no QueueName attribute, so it can only arrive if the
            // configuration file routes its type.
            new BusClient().Send(new OrderMessage { Text = "plain" }, new MappedMessage { Text = "mapped" });

            WaitFor(() => Handled.Contains("plain") && Handled.Contains("mapped"));
            // An empty queue after handling shows that handled messages are deleted, not just
            // hidden.
            WaitFor(() => IsEmpty("testorders"));
        }

        [Fact]
        public void SkippedMessageComesBackAndGivenUpMessageIsCleanedAndDeleted()
        {
            new BusClient().Send(new OrderMessage { Text = "skip once" }, new OrderMessage { Text = "give up" });

            WaitFor(() => Handled.Contains("skip once"));
            // Exactly two attempts: the first was skipped and the second was handled.
            Assert.Equal(2, Seen.Count(t => t == "skip once"));
            WaitFor(() => Cleaned.Contains("give up"));
            // Gives a redelivery one second to appear. Seen still holding "give up" once then
            // shows the message was deleted, not retried.
            Thread.Sleep(1000);
            Assert.Equal(1, Seen.Count(t => t == "give up"));
        }

        [Fact]
        public void MessagePastMaxDequeueCountMovesToTheErrorQueue()
        {
            new BusClient().Send(new OrderMessage { Text = "always fails" });

            CloudQueueMessage moved = null;
            // The assignment inside the lambda keeps the dequeued message for the asserts. Its 30
            // second visibility keeps it out of other readers' way meanwhile.
            WaitFor(() => (moved = Queue("testerrors").GetMessage(TimeSpan.FromSeconds(30))) != null);
            // The handler ran exactly twice before the message was moved to testerrors.
            Assert.Equal(2, Seen.Count(t => t == "always fails"));
            Assert.Contains("always fails", System.Text.Encoding.UTF8.GetString(moved.AsBytes));
        }

        [Fact]
        public void LargeBodyTravelsThroughAPayloadBlob()
        {
            var random = new Random(7);
            // Random.Next excludes its upper bound, so the 200000 characters range from '!' to
            // '}'. The seed makes the text the same on every run.
            var text = new string(Enumerable.Range(0, 200000).Select(i => (char)random.Next('!', '~')).ToArray());
            var serializer = new WelteLio.Messaging.Providers.SmartAzureMessageSerializer();
            var pointer = serializer.ToCloudQueueMessage(new TransportMessage { Body = new OrderMessage { Text = text } }, "testorders");
            // The body is too large to travel inline, so the queue message carries a blob path
            // under message-payload/testorders/ instead.
            Assert.Contains("message-payload/testorders/", System.Text.Encoding.UTF8.GetString(pointer.AsBytes));
            // Deletes the payload blob this probe created, so that it does not stay behind and
            // fail the empty-container check at the end.
            serializer.Cleanup(serializer.FromCloudQueueMessage(pointer));
            new BusClient().Send(new OrderMessage { Text = text });

            WaitFor(() => Handled.Contains(text));
            // A handled message's payload blob is removed too, so the container ends up empty.
            WaitFor(() => !new BlobStorageProvider().FlatBlobList("message-payload").Any());
        }
    }
}

namespace BackEnd.Tests
{
    [QueueName("testnews")]
    public class NewsMessage : MessageBase
    {
        public string Text { get; set; }
    }

    public class PublishingTests
    {
        [Fact]
        public void PublishSendsOneCopyToEachSubscribedEndpoint()
        {
            // Each queue is created, cleared of earlier runs, and subscribed by the message type's
            // assembly-qualified name. testnewsc is then unsubscribed, so it must receive nothing.
            var subscriptions = new WelteLio.Messaging.Publishing.SubscriptionService();
            foreach (var name in new[] { "testnewsa", "testnewsb", "testnewsc" })
            {
                Wait.Queue(name).CreateIfNotExist();
                Wait.Queue(name).Clear();
                subscriptions.Subscribe(typeof(NewsMessage).AssemblyQualifiedName, name);
            }
            subscriptions.Unsubscribe(typeof(NewsMessage).AssemblyQualifiedName, "testnewsc");

            new BusClient().Publish(new NewsMessage { Text = "extra" });

            foreach (var name in new[] { "testnewsa", "testnewsb" })
            {
                // The one minute visibility hides the copy, so the second GetMessage can only
                // return a further copy. Null there proves exactly one copy arrived.
                var copy = Wait.Queue(name).GetMessage(TimeSpan.FromMinutes(1));
                Assert.Contains("extra", System.Text.Encoding.UTF8.GetString(copy.AsBytes));
                Assert.Null(Wait.Queue(name).GetMessage(TimeSpan.FromMinutes(1)));
            }
            Assert.Null(Wait.Queue("testnewsc").GetMessage(TimeSpan.FromMinutes(1)));
        }
    }
}
