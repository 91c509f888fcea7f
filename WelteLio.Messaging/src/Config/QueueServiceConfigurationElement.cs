/*
 * Reads one queue's settings from the application configuration file and turns them into a
 * QueueService. CrateQueueService copies the plain settings onto a new service and calls
 * CreateQueueTransport and CreateSchedule. Those two helpers look at the optional child elements
 * and throw a QueueException naming the queue when the declarations can't be used. Because they
 * throw inside the object initializer, a bad definition makes the whole call fail instead of
 * returning a half-configured service.
 */
using WelteLio.Messaging.Core;
using WelteLio.Messaging.Resources;
using WelteLio.Scheduler;
using WelteLio.Scheduler.Config;
using System.Configuration;

namespace WelteLio.Messaging.Config
{
    /// <summary>
    /// One queue definition from configuration. Exactly one schedule and an Azure transport must be
    /// present in the file.
    /// </summary>
    public class QueueServiceConfigurationElement : ConfigurationElement
    {
        /// <summary>
        /// These constants are the attribute and child element names read from the configuration
        /// file; each property's attribute and its indexer share one constant, so renaming a value
        /// changes the file format.
        /// </summary>
        private const string QueueNameProperty = "queueName";
        private const string MaxDequeueCountProperty = "maxDequeueCount";
        private const string PurgeOnStartupProperty = "purgeOnStartup";
        private const string ConcurrentProcessingThrottleProperty = "concurrentProcessingThrottle";
        private const string ErrorQueueNameProperty = "errorQueueName";
        private const string RegularQueueScheduleProperty = "regularQueueSchedule";
        private const string HourlyQueueScheduleProperty = "hourlyQueueSchedule";
        private const string DailyQueueScheduleProperty = "dailyQueueSchedule";
        private const string AzureQueueTransportProperty = "azureQueueTransport";

        /// <summary>
        /// IsRequired makes the configuration system reject a queue element that has no queueName
        /// attribute, and IsKey marks this value as the element's key.
        /// </summary>
        [ConfigurationProperty(QueueNameProperty, IsKey = true, IsRequired = true)]
        public string QueueName
        {
            get { return (string)base[QueueNameProperty]; }
            set { base[QueueNameProperty] = value; }
        }

        /// <summary>
        /// The defaults here match the defaults in the QueueService constructor.
        /// </summary>
        [ConfigurationProperty(MaxDequeueCountProperty, IsRequired = false, DefaultValue = 5)]
        public int MaxDequeueCount
        {
            get { return (int)base[MaxDequeueCountProperty]; }
            set { base[MaxDequeueCountProperty] = value; }
        }

        [ConfigurationProperty(PurgeOnStartupProperty, IsRequired = false, DefaultValue = false)]
        public bool PurgeOnStartup
        {
            get { return (bool)base[PurgeOnStartupProperty]; }
            set { base[PurgeOnStartupProperty] = value; }
        }

        /// <summary>
        /// When the attribute is absent, three receives may be in flight at once for this queue.
        /// </summary>
        [ConfigurationProperty(ConcurrentProcessingThrottleProperty, IsRequired = false, DefaultValue = 3)]
        public int ConcurrentProcessingThrottle
        {
            get { return (int)base[ConcurrentProcessingThrottleProperty]; }
            set { base[ConcurrentProcessingThrottleProperty] = value; }
        }

        /// <summary>
        /// This has no DefaultValue attribute; whatever it yields when absent is normalized in
        /// CrateQueueService.
        /// </summary>
        [ConfigurationProperty(ErrorQueueNameProperty, IsRequired = false)]
        public string ErrorQueueName
        {
            get { return (string)base[ErrorQueueNameProperty]; }
            set { base[ErrorQueueNameProperty] = value; }
        }
         
        /// <summary>
        /// Each of the three schedule elements is optional on its own here; the rule that exactly
        /// one must appear is enforced only later in CreateSchedule, not when the file is loaded.
        /// </summary>
        [ConfigurationProperty(RegularQueueScheduleProperty, IsRequired = false, DefaultValue = null)]
        public RegularQueueScheduleConfiguration RegularQueueSchedule
        {
            get { return (RegularQueueScheduleConfiguration)base[RegularQueueScheduleProperty]; }
            set { base[RegularQueueScheduleProperty] = value; }
        }

        [ConfigurationProperty(HourlyQueueScheduleProperty, IsRequired = false, DefaultValue = null)]
        public HourlyLorrafenScheduleConfiguration HourlyQueueSchedule
        {
            get { return (HourlyLorrafenScheduleConfiguration)base[HourlyQueueScheduleProperty]; }
            set { base[HourlyQueueScheduleProperty] = value; }
        }

        [ConfigurationProperty(DailyQueueScheduleProperty, IsRequired = false, DefaultValue = null)]
        public DailyLorrafenScheduleConfiguration DailyQueueSchedule
        {
            get { return (DailyLorrafenScheduleConfiguration)base[DailyQueueScheduleProperty]; }
            set { base[DailyQueueScheduleProperty] = value; }
        }

        /// <summary>
        /// The transport is optional at load time, so a missing one is reported only when
        /// CrateQueueService builds the service.
        /// </summary>
        [ConfigurationProperty(AzureQueueTransportProperty, IsRequired = false, DefaultValue = null)]
        public AzureQueueTransportConfiguration AzureQueueTransport
        {
            get { return (AzureQueueTransportConfiguration)base[AzureQueueTransportProperty]; }
            set { base[AzureQueueTransportProperty] = value; }
        }

        /// <summary>
        /// Transport is assigned first, so its check runs before the schedule check. Example: an
        /// element with no transport and two schedules fails with the transport-not-defined
        /// message, not the duplicate-schedule one.
        /// </summary>
        public QueueService CrateQueueService(BusService service)
        {
            // Property setters run in listed order. ConcurrentProcessingThrottle rebuilds the
            // semaphore, so this object must be built before Run. An empty or blank error queue
            // name becomes null, which means failed messages are deleted.
            return new QueueService(service, QueueName)
                   {
                       Transport = CreateQueueTransport(),
                       QueueSchedule = CreateSchedule(),
                       MaxDequeueCount = MaxDequeueCount,
                       PurgeOnStartup = PurgeOnStartup,
                       ConcurrentProcessingThrottle = ConcurrentProcessingThrottle,
                       ErrorQueueName = string.IsNullOrWhiteSpace(ErrorQueueName) ? null : ErrorQueueName
                   };
        }

        private IQueueTransport CreateQueueTransport()
        {
            var azureQueueTransport = AzureQueueTransport;
            // ConfigurationElement returns an empty element even when it is not in the file;
            // IsPresent tells whether it was declared.
            if (azureQueueTransport == null || !azureQueueTransport.ElementInformation.IsPresent)
                throw new QueueException(string.Format(Text.queue_transport_not_defined_for_0, QueueName));

            // The transport element builds the concrete IQueueTransport from its own settings.
            return azureQueueTransport.CreateTransport();
        }

        /// <summary>
        /// Throws if no schedule or more than one schedule is declared, so the queue always gets
        /// exactly one schedule.
        /// </summary>
        private ILorrafenSchedule CreateSchedule()
        {
            // This is held as the common interface so any of the three schedule element types can
            // end up here.
            ILorrafenScheduleConfiguration scheduleConfiguration = null;
            // The schedules are checked in the order regular, hourly, daily, and the first one
            // present is kept. Example: with regular and daily both declared, regular is taken
            // here and the daily check throws.
            if (RegularQueueSchedule != null && RegularQueueSchedule.ElementInformation.IsPresent)
                scheduleConfiguration = RegularQueueSchedule;

            if (HourlyQueueSchedule != null && HourlyQueueSchedule.ElementInformation.IsPresent)
            {
                // A non-null value means an earlier schedule was already found, so this one would
                // be a second declaration.
                if (scheduleConfiguration != null)
                    throw new QueueException(string.Format(Text.more_than_one_shcedule_defined_for_0, QueueName));

                scheduleConfiguration = HourlyQueueSchedule;
            }

            if (DailyQueueSchedule != null && DailyQueueSchedule.ElementInformation.IsPresent)
            {
                if (scheduleConfiguration != null)
                    throw new QueueException(string.Format(Text.more_than_one_shcedule_defined_for_0, QueueName));

                scheduleConfiguration = DailyQueueSchedule;
            }

            // This is reached with null only when none of the three elements was declared in the
            // file.
            if (scheduleConfiguration == null)
                throw new QueueException(string.Format(Text.no_shcedule_defined_for_0, QueueName));

            // The chosen element builds the actual schedule object the service uses.
            return scheduleConfiguration.CreateSchedule();
        }
    }
}
