/*
 * Static helpers around NLog. They create loggers named after the calling code, pass the global
 * log threshold through, turn any object into a readable string for log messages, and log an
 * exception together with the contents of an aggregate.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using NLog;
using WelteLio.Utils.JsonSerialization;

namespace WelteLio.Utils
{
    public static class LogHelper
    {
        /// <summary>
        /// Set to Trace by the static constructor. Nothing in this class reads it.
        /// </summary>
        public static LogLevel MethodInfoLogLevel { get; set; }
        public static LogLevel GlobalThreshold
        {
            get { return LogManager.GlobalThreshold; }
            set { LogManager.GlobalThreshold = value; }
        }

        static LogHelper()
        {
            MethodInfoLogLevel = LogLevel.Trace;
        }

        public static Logger GetDefaultLogger()
        {
            // StackFrame(1) is the method that called this helper, so the logger is named after
            // that caller's assembly. This is the same name GetCurrentAssemblyLogger gives.
            return LogManager.GetLogger(new StackFrame(1).GetMethod().DeclaringType.Assembly.GetName().Name);
        }

        public static Logger GetCurrentTypeLogger()
        {
            // The logger is named after the caller's full type name, for example Ns.Outer+Inner
            // for a nested type.
            return LogManager.GetLogger(new StackFrame(1).GetMethod().DeclaringType.FullName);
        }

        public static Logger GetCurrentNamespaceLogger()
        {
            return LogManager.GetLogger(new StackFrame(1).GetMethod().DeclaringType.Namespace);
        }

        public static Logger GetCurrentAssemblyLogger()
        {
            return LogManager.GetLogger(new StackFrame(1).GetMethod().DeclaringType.Assembly.GetName().Name);
        }

        /// <summary>
        /// Produces the runtime type name, a colon and the JSON form of the object. If
        /// serialization throws, nothing from it has been appended yet. The public non-indexed
        /// properties are then listed instead, for example "Ns.Point: X=1, Y=2", with null values
        /// shown as null.
        /// </summary>
        public static string ToVerboseString(this object instance)
        {
            if(instance == null)
                return "<null>";

            var type = instance.GetType();
            var builder = new StringBuilder(type.ToString(), 512);
            builder.Append(": ");

            try
            {
                builder.Append(DefaultJsonSerializer.SerializeToString(instance));
            }
            catch
            {
                var first = true;
                foreach (var property in type.GetProperties(BindingFlags.FlattenHierarchy | BindingFlags.Instance | BindingFlags.Public))
                {
                    // Indexers need arguments to be read, so they are left out of the fallback
                    // listing.
                    if (property.GetIndexParameters().Length == 0)
                    {
                        var value = property.GetValue(instance, null);
                        if (!first)
                            builder.Append(", ");
                        builder.Append(property.Name).Append("=").Append(value ?? "null");
                        first = false;
                    }
                }
            }

            return builder.ToString();
        }
   
        /// <summary>
        /// Logs the exception, then each inner exception of an AggregateException.
        /// </summary>
        public static void LogExceptionDetails(Logger log, Exception exception)
        {
            log.ErrorException(exception.Message, exception);

            // Flatten unwraps nested aggregates, so the exceptions inside them are logged one by
            // one after the aggregate itself.
            var aggregate = exception as AggregateException;
            if (aggregate != null)
                foreach (var inner in aggregate.Flatten().InnerExceptions)
                    log.ErrorException(inner.Message, inner);
        }
    }
}
