/*
 * Holds the relay's tunable settings in one process-wide instance and applies them to the three
 * relay queues on a bus. The constructor sets the defaults. The chainable Configure methods can
 * overwrite them, or ConfigureQueuesFromFile can overwrite them in one step from a
 * configuration-file section. ConfigureQueues then registers the immediate, lazy and very lazy
 * queues and the handlers of this assembly. While handling messages, the send handlers read Config
 * for the SMTP client factory, the message composer and MaximumOperationalDequeueCount, so setup
 * and message handling share one object.
 */
using System;
using WelteLio.Messaging;
using WelteLio.Messaging.Core;
using WelteLio.Messaging.Providers;
using WelteLio.Scheduler;
using WelteLio.Utils;

namespace WelteLio.Email.Relay
{
    public class EmailRelayConfig
    {
        /// <summary>
        /// Every read returns the same instance, held by the nested class below.
        /// </summary>
        public static EmailRelayConfig Config
        {
            get { return NestedRelayConfiguration.Nested; }
        }

        /// <summary>
        /// Supplies the SmtpClient used for each send; the handlers dispose the client after use.
        /// </summary>
        public QueueMessaging.ISmtpClientFactory SmtpClientFactory { get; set; }

        public IMailMessageComposer MailMessageComposer { get; set; }
        /// <summary>
        /// Unlike every other property here, this one is not assigned by the constructor below.
        /// </summary>
        public IAzureMessageSerializer QueueMessageSerializer { get; set; }
        public ILorrafenSchedule ImmediateQueueSchedule { get; set; }
        public ILorrafenSchedule LazyQueueSchedule { get; set; }
        public ILorrafenSchedule VeryLazyQueueSchedule { get; set; }
        /// <summary>
        /// Dequeue count at which a handler stops retrying on its own queue and then either moves
        /// the email on or gives up; the queues themselves allow one dequeue more.
        /// </summary>
        public int MaximumOperationalDequeueCount { get; set; }
        public int ImmediateQueueConcurrencyThrottle { get; set; }
        public int LazyQueueConcurrencyThrottle { get; set; }
        public int VeryLazyQueueConcurrencyThrottle { get; set; }
        /// <summary>
        /// Base invisibility period: the lazy and very lazy queues use it unchanged, and the
        /// immediate queue uses half of it.
        /// </summary>
        public TimeSpan MessageInvisibleTime { get; set; }

        public EmailRelayConfig()
        {
            // Composition runs before the defaults below, so a new instance holds these values for
            // every property assigned here, whatever composition set.
            ExtensionManager.ComposePartsFor(this);

            MaximumOperationalDequeueCount = 3;

            MessageInvisibleTime = TimeSpan.FromHours(1);

            ImmediateQueueConcurrencyThrottle = 5;
            LazyQueueConcurrencyThrottle = 3;
            VeryLazyQueueConcurrencyThrottle = 3;

            // Immediate queue: first poll interval 5 minutes, an increment of 1 minute and a
            // maximum idle wait of 10 minutes.
            ImmediateQueueSchedule = new RegularQueueSchedule
            {
                InitialPollInterval = TimeSpan.FromMinutes(5),
                PollIntervalIncrement = TimeSpan.FromMinutes(1),
                MaximumWaitTimeWhenIdle = TimeSpan.FromMinutes(10)
            };

            // Lazy queue: hourly schedule with interval 4, at minute 0.
            LazyQueueSchedule = new HourlySchedule
            {
                Interval = 4,
                Minute = 0
            };

            // Very lazy queue: daily schedule with interval 1, at hour 6.
            VeryLazyQueueSchedule = new DailySchedule
            {
                Interval = 1,
                Hour = 6
            };

            SmtpClientFactory = new QueueMessaging.DefaultSmtpClientFactory();
            MailMessageComposer = new MailMessageComposer();
        }

        public EmailRelayConfig Configure(MailMessageComposer composer)
        {
            MailMessageComposer = composer;
            return this;
        }

        /// <summary>
        /// This overload sets only the immediate queue's schedule; the other two queues have their
        /// own named methods. Like every Configure method, it stores the value without checking and
        /// returns this for chaining.
        /// </summary>
        public EmailRelayConfig Configure(ILorrafenSchedule schedule)
        {
            ImmediateQueueSchedule = schedule;
            return this;
        }

        public EmailRelayConfig Configure(QueueMessaging.ISmtpClientFactory smtpClientFactory)
        {
            SmtpClientFactory = smtpClientFactory;
            return this;
        }

        public EmailRelayConfig ConfigureLazyQueueSchedule(ILorrafenSchedule schedule)
        {
            LazyQueueSchedule = schedule;
            return this;
        }

        public EmailRelayConfig ConfigureVeryLazyQueueSchedule(ILorrafenSchedule schedule)
        {
            VeryLazyQueueSchedule = schedule;
            return this;
        }

        public EmailRelayConfig ConfigureMaximumOperationalDequeueCount(int value)
        {
            MaximumOperationalDequeueCount = value;
            return this;
        }

        public EmailRelayConfig ConfigureMessageInvisibleTime(TimeSpan value)
        {
            MessageInvisibleTime = value;
            return this;
        }

        public EmailRelayConfig ConfigureImmediateQueueConcurrencyThrottle(int value)
        {
            ImmediateQueueConcurrencyThrottle = value;
            return this;
        }

        public EmailRelayConfig ConfigureLazyQueueConcurrencyThrottle(int value)
        {
            LazyQueueConcurrencyThrottle = value;
            return this;
        }

        public EmailRelayConfig ConfigureVeryLazyQueueConcurrencyThrottle(int value)
        {
            VeryLazyQueueConcurrencyThrottle = value;
            return this;
        }

        /// <summary>
        /// Registers the three queues with the same error-queue, dequeue-limit and purge settings;
        /// they differ only in schedule, throttle and invisibility time. The lambdas capture this
        /// instance, so they read the properties when the bus invokes them, not when this method
        /// runs. A null errorQueue becomes the queue's ErrorQueueName as is.
        /// </summary>
        public void ConfigureQueues(BusService busService, string errorQueue = null)
        {
            busService.AddAzureQueue(QueueMessaging.EmailRelayQueues.ImmediateQueue, (queue, transport) =>
                                                        {
                                                            queue.ErrorQueueName = errorQueue;
                                                            queue.QueueSchedule = ImmediateQueueSchedule;
                                                            // Set one above the handlers' threshold. With the
                                                            // default 3, a handler moves the email on at its
                                                            // third dequeue and the queue limit is 4, so the
                                                            // handler's own check acts before the queue limit is
                                                            // reached.
                                                            queue.MaxDequeueCount = MaximumOperationalDequeueCount + 1;
                                                            queue.ConcurrentProcessingThrottle = ImmediateQueueConcurrencyThrottle;
                                                            queue.PurgeOnStartup = false;
                                                            // The immediate queue hides a dequeued message for
                                                            // half the configured time: the default 1 hour gives
                                                            // 30 minutes.
                                                            transport.MessageInvisibleTime = TimeSpan.FromMilliseconds(MessageInvisibleTime.TotalMilliseconds/2);
                                                        });
            busService.AddAzureQueue(QueueMessaging.EmailRelayQueues.LazyQueue, (queue, transport) =>
                                                   {
                                                       queue.ErrorQueueName = errorQueue;
                                                       queue.MaxDequeueCount = MaximumOperationalDequeueCount + 1;
                                                       queue.ConcurrentProcessingThrottle = LazyQueueConcurrencyThrottle;
                                                       queue.PurgeOnStartup = false;
                                                       queue.QueueSchedule = LazyQueueSchedule;
                                                       transport.MessageInvisibleTime = MessageInvisibleTime;
                                                   });
            busService.AddAzureQueue(QueueMessaging.EmailRelayQueues.VeryLazyQueue, (queue, transport) =>
                                                       {
                                                           queue.ErrorQueueName = errorQueue;
                                                           queue.MaxDequeueCount = MaximumOperationalDequeueCount + 1;
                                                           queue.ConcurrentProcessingThrottle = VeryLazyQueueConcurrencyThrottle;
                                                           queue.PurgeOnStartup = false;
                                                           queue.QueueSchedule = VeryLazyQueueSchedule;
                                                           transport.MessageInvisibleTime = MessageInvisibleTime;
                                                       });
            // Registers the message handlers of this assembly, which holds the send handlers.
            busService.RegisterHandlers(typeof (EmailRelayConfig).Assembly);
        }

        public void ConfigureQueuesFromFile(BusService busService)
        {
            ConfigureQueuesFromFile(busService, EmailRelayFileConfiguration.DefaultSectionName);
        }

        /// <summary>
        /// Replaces the schedules, dequeue count, throttles and invisibility time with the
        /// section's values, then calls ConfigureQueues. The SMTP client factory and the message
        /// composer keep their current values.
        /// </summary>
        public void ConfigureQueuesFromFile(BusService busService, string sectionName)
        {
            var fileConfiguration = EmailRelayFileConfiguration.GetSection(sectionName);

            // GetSection yields null when the section is absent or of another type.
            if (fileConfiguration == null)
                throw new QueueException(string.Format(Resources.Text.config_section_0_not_found, sectionName));

            string errorQueueName = null;
            // A blank or whitespace error queue name is treated as no error queue.
            if (!string.IsNullOrWhiteSpace(fileConfiguration.ErrorQueue))
                errorQueueName = fileConfiguration.ErrorQueue;

            // CreateSchedule on each element builds the schedule object; the element types make
            // the immediate schedule regular, the lazy one hourly and the very lazy one daily.
            ImmediateQueueSchedule = fileConfiguration.ImmediateQueueSchedule.CreateSchedule();
            LazyQueueSchedule = fileConfiguration.LazyQueueSchedule.CreateSchedule();
            VeryLazyQueueSchedule = fileConfiguration.VeryLazyQueueSchedule.CreateSchedule();

            MaximumOperationalDequeueCount = fileConfiguration.MaximumOperationalDequeueCount;

            ImmediateQueueConcurrencyThrottle = fileConfiguration.ImmediateQueueConcurrencyThrottle;
            LazyQueueConcurrencyThrottle = fileConfiguration.LazyQueueConcurrencyThrottle;
            VeryLazyQueueConcurrencyThrottle = fileConfiguration.VeryLazyQueueConcurrencyThrottle;

            MessageInvisibleTime = fileConfiguration.MessageInvisibleTime;

            ConfigureQueues(busService, errorQueueName);
        }

        /// <summary>
        /// Its static constructor runs once, on the first read of Nested, so the shared instance is
        /// built lazily and only once.
        /// </summary>
        private static class NestedRelayConfiguration
        {
            internal static EmailRelayConfig Nested { get; private set; }

            static NestedRelayConfiguration()
            {
                Nested = new EmailRelayConfig();
            }
        }
    }
}
