using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using NLog;
using NLog.Config;
using NLog.Internal;
using NLog.LayoutRenderers;

namespace WelteLio.NLog.Extensions
{
    /// <summary>
    /// Registers the renderer so layouts can use ${smartcallsite}; it reads the call site from each
    /// log event.
    /// </summary>
    [LayoutRenderer(LayoutRendererFormatString)]
    public class SmartCallSiteRenderer : LayoutRenderer, IUsesStackTrace
    {
        public const string LayoutRendererFormatString = "smartcallsite";
        public const string OriginalUserStackFrameKey = "$originalUserStackFrame";

        private static readonly Assembly NLogAssembly = typeof(Logger).Assembly;

        private static StackFrame GetUserStackFrame(LogEventInfo logEvent)
        {
            var contextDictionary = logEvent.Properties;
            // A frame stored under this key overrides every other source, so wrappers can pass on
            // the caller they captured.
            if (contextDictionary.ContainsKey(OriginalUserStackFrameKey))
                return (StackFrame) contextDictionary[OriginalUserStackFrameKey]; // This can reference a previous user frame.

            // Zero means no user frame was recorded for this event, so the stack is walked here.
            if (logEvent.UserStackFrameNumber == 0) // If nobody thru we have a user frame.
            {
                var index = 0;
                var stacktrace = new StackTrace(); // Look all the frames.
                for (var frameCt = 0; frameCt < stacktrace.FrameCount; frameCt++)
                {
                    var frame = stacktrace.GetFrame(frameCt);
                    var method = frame.GetMethod(); // Get the method the frame is referring to.

                    var declaringType = method.DeclaringType;
                    // Frames from NLog or Logger move the index past themselves; the first other
                    // frame after them ends the walk.
                    if ((declaringType.Assembly == NLogAssembly) || (declaringType == typeof(Logger)))
                        index = frameCt + 1; // It's the current index plus 1!
                    else if (index != 0) // A user frame!
                        break;
                }
                // The frame is rebuilt from the current stack by index; with no NLog frame found
                // the index stays 0, which is this method itself.
                return new StackFrame(index);
            }
            return logEvent.UserStackFrame; // Return what has been there - who cares if it is 0
        }

        public StackTraceUsage StackTraceUsage
        {
            // Need this to ensure stack trace testType is valid.
            get { return StackTraceUsage.WithoutSource; }
        }

        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            var frame = GetUserStackFrame(logEvent);

            var method = frame.GetMethod();
            builder.Append(method.DeclaringType.FullName).Append(".").Append(method.Name);
        }
    }
}
