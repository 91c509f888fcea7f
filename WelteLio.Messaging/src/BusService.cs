/*
 * Holds the bus setup. It keeps a list of queue services, filled from a configuration section or
 * by AddQueue calls, and a map from each message type to its single handler type. Each handler
 * registration also passes the handler type to MessagingTypeFactory, so that factory must be set,
 * by import or by Configure, before any Register call. Start then runs each queue service's Run on
 * its own background thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using System.Threading;
using WelteLio.Messaging.Config;
using WelteLio.Messaging.Core;
using WelteLio.Messaging.Resources;
using WelteLio.Messaging.Providers;
using WelteLio.Utils;

namespace WelteLio.Messaging
{
	public class BusService
	{
		/// <summary>
		/// The nested class's static constructor runs on first access, so the shared instance is
		/// built lazily; the public constructor still allows other instances.
		/// </summary>
		public static BusService Service { get { return NestedBusService.Nested; } }
		private static class NestedBusService
		{
			internal static BusService Nested { get; private set; }
			static NestedBusService() { Nested = new BusService(); }
		}

		private readonly List<QueueService> _queueServices = new List<QueueService>();
		private readonly List<Thread> _workerThreads = new List<Thread>();
		/// <summary>
		/// Keyed by exact message type; Add throws on a second handler for the same message type.
		/// </summary>
		private readonly Dictionary<Type, Type> _handlers = new Dictionary<Type, Type>();

		public BusService()
		{
			this.ComposePartsFor();
		}

		#region Properties

		[Import]
		public IMessagingTypeFactory MessagingTypeFactory { get; private set; }

		public ICollection<QueueService> QueueServices
		{
			get { return _queueServices; }
		}

		#endregion

		public BusService Configure(IMessagingTypeFactory messagingTypeFactory)
		{
			MessagingTypeFactory = messagingTypeFactory;
			return this;
		}

		public BusService ConfigureQueuesFromFile(string sectionName)
		{
			var config = BusServiceConfiguration.GetSection(sectionName);
			// A missing section fails at once, before any queue is added.
			if (config == null)
				throw new QueueException(string.Format(Resources.Text.config_section_0_not_found, sectionName));

			foreach (var queueName in config.Queues.AllKeys)
				_queueServices.Add(config.Queues[queueName].CrateQueueService(this));

			return this;
		}

		public BusService ConfigureQueuesFromFile()
		{
			return ConfigureQueuesFromFile(BusServiceConfiguration.DefaultSectionName);
		}

		public BusService AddQueue<TTransport>(string queueName, Func<TTransport> createTransport, Action<QueueService> with) where TTransport : IQueueTransport
		{
			// with runs after Transport is set and before the queue joins the list.
			var queueService = new QueueService(this, queueName){Transport = createTransport.Invoke()};
			with.Invoke(queueService);
			_queueServices.Add(queueService);
			return this;
		}

		public BusService AddQueue<TTransport>(string queueName, Action<QueueService, TTransport> with) where TTransport : IQueueTransport, new()
		{
			var queueService = new QueueService(this, queueName){Transport = new TTransport()};
			// The cast holds because Transport was just set to a new TTransport.
			with.Invoke(queueService, (TTransport) queueService.Transport);
			_queueServices.Add(queueService);
			return this;
		}

		public BusService AddAzureQueue(string queueName, Action<QueueService, AzureQueueTransport> with)
		{
			// Uses the parameterless-constructor overload, so AzureQueueTransport is built with
			// new().
			return AddQueue(queueName, with);
		}
		
		public BusService RegisterHandlers(Assembly assembly)
        {
            var types = assembly.GetTypes();
            foreach (var type in types)
			{
				// Interfaces also report IsAbstract, so they are skipped too.
				if (type.IsAbstract)
					continue;

				var messageType = GetMessageTypeFromMessageHandler(type);
            	if (messageType == null)
                    continue;
				_handlers.Add(messageType, type);
				MessagingTypeFactory.RegisterType(type);
            }
			return this;
        }
        
        public BusService RegisterHandler<T>()
        {
            return RegisterHandler(typeof (T));
        }

		public BusService RegisterHandler(Type handlerType)
		{
			if (handlerType.IsAbstract)
				throw new QueueException(string.Format("The handler {0} cannot be an abstract type", handlerType));
			
			var messageType = GetMessageTypeFromMessageHandler(handlerType);
			if(messageType == null)
				throw new QueueException(string.Format("The handler {0} must implement IMessageHandler<> interface", handlerType));
			
			_handlers.Add(messageType, handlerType);
			MessagingTypeFactory.RegisterType(handlerType);

			return this;
		}

		public Type TryGetMessageHandlerTypeForMessage(object messageInstance)
        {
        	if (messageInstance == null)
        		return null;

            Type handlerType;
            // The lookup uses the exact runtime type, so an instance of a subclass of a registered
            // message type finds no handler.
            return _handlers.TryGetValue(messageInstance.GetType(), out handlerType) ? handlerType : null;
        }

        /// <summary>
        /// Returns the message type a handler handles, or null. For a class implementing
        /// IMessageHandler&lt;OrderPlaced&gt;, that interface has one argument, OrderPlaced, which
        /// is an IMessage, and IMessageHandler&lt;OrderPlaced&gt; is assignable from the class, so
        /// OrderPlaced is returned. If several interfaces qualify, only the first in GetInterfaces
        /// order counts.
        /// </summary>
        public static Type GetMessageTypeFromMessageHandler(Type type)
        {
        	var interfaces = type.GetInterfaces();
        	foreach (var i in interfaces)
        	{
        		if(!i.IsGenericType)
					continue;
        		
				var arguments = i.GetGenericArguments();
				if(arguments.Length != 1)
					continue;

				if(!typeof(IMessage).IsAssignableFrom(arguments[0]))
					continue;

        		var genericMessageHandlerType = typeof (IMessageHandler<>).MakeGenericType(new[] {arguments[0]});
        		if(!genericMessageHandlerType.IsAssignableFrom(type))
        			continue;

				return arguments[0];
			}

        	return null;
        }
		
		public void Start()
		{
			QueueStatistics.ServiceStartedAt = DateTime.UtcNow;

			foreach (var workerThread in from queueService in QueueServices
										 select new Thread(queueService.Run){IsBackground = true})
			{
				_workerThreads.Add(workerThread);
				workerThread.Start();
			}
		}

		public void TryStop()
		{
			// Only sets each flag; it does not wait for the worker threads, which may still be
			// running when it returns.
			foreach (var queueService in _queueServices)
				queueService.Stop = true;
		}
	}
}
