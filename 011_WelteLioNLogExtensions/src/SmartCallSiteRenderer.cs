using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using NLog;
using NLog.LayoutRenderers;

namespace WelteLio.NLog.Extensions
{
    /// <summary>
    /// Registers the renderer so layouts can use ${smartcallsite}; it reads the call site from each
    /// log event.
    /// </summary>
    [LayoutRenderer(LayoutRendererFormatString, UsingLogEventInfo = true)]
    public class SmartCallSiteRenderer : LayoutRenderer
    {
        public const string LayoutRendererFormatString = "smartcallsite";
        public const string OriginalUserStackFrameKey = "$originalUserStackFrame";

        private static readonly Assembly NLogAssembly = typeof(Logger).Assembly;

        protected override int GetEstimatedBufferSize(LogEventInfo logEvent)
        {
            return 200;
        }

        private static StackFrame GetUserStackFrame(LogEventInfo logEvent)
        {
            var contextDictionary = logEvent.Context;
            // A frame stored under this key overrides every other source, so wrappers can pass on
            // the caller they captured.
            if (contextDictionary.Contains(OriginalUserStackFrameKey))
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

        protected override int NeedsStackTrace()
        {
            // Need this to ensure stack trace testType is valid.
            return 2;
        }

        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            var frame = GetUserStackFrame(logEvent);

            var sb = builder;
            // With padding set, the name is built in a scratch builder so padding applies to the
            // whole name at once.
            if (Padding != 0) // Are we padding?
                sb = new StringBuilder(); // Construct a new temp if needed.
                 
            var method = frame.GetMethod();
            sb.Append(method.DeclaringType.FullName).Append(".").Append(method.Name);
            if (Padding != 0)
                builder.Append(ApplyPadding(sb.ToString()));
        }
    }
}
