/*
 * Builds an NLog configuration from an XML string that loads the extension assembly and writes
 * ${utctime}, ${smartcallsite} and the message, joined by '|', to a memory target. It logs one
 * line and checks each field.
 */
using System;
using System.Xml;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace BackEnd.Tests
{
    public class NLogRendererTests
    {
        [Fact]
        public void ConfiguredLayoutWritesUtcTimeAndCallSite()
        {
            var xml = @"<nlog><extensions><add assembly=""WelteLio.NLog.Extensions""/></extensions>
                <targets><target name=""m"" type=""Memory"" layout=""${utctime}|${smartcallsite}|${message}""/></targets>
                <rules><logger name=""*"" minlevel=""Trace"" writeTo=""m""/></rules></nlog>";
            var config = XmlLoggingConfiguration.CreateFromXmlString(xml);
            using (var factory = new LogFactory(config))
            {
                var before = DateTime.UtcNow;
                factory.GetLogger("test").Info("hello");
                // The memory target is read straight after logging, so the factory is flushed
                // first.
                factory.Flush();

                var parts = ((MemoryTarget)config.FindTargetByName("m")).Logs[0].Split('|');
                // AssumeUniversal together with AdjustToUniversal reads the text as UTC and
                // returns a UTC DateTime. That value must lie within one second of the window
                // around the log call.
                var time = DateTime.ParseExact(parts[0], "yyyy-MM-dd HH:mm:ss.ffff'Z'", null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
                Assert.InRange(time, before.AddSeconds(-1), DateTime.UtcNow.AddSeconds(1));
                // The call site is rendered as the full type name, a dot, then the method name.
                Assert.Equal(typeof(NLogRendererTests).FullName + "." + nameof(ConfiguredLayoutWritesUtcTimeAndCallSite), parts[1]);
                Assert.Equal("hello", parts[2]);
            }
        }
    }
}
