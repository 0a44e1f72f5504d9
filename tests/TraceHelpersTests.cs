/*
 * Checks that TraceHelpers.TraceWarning sends one Warning event to the source's listeners. The
 * event id is the TraceId's value, and the message is the id's name, a colon and the formatted
 * text, with braces inside an argument passed through unchanged.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Xunit;

namespace Thinktecture.UIAnnotations.Tests
{
    public class TraceHelpersTests
    {
        private class RecordingListener : TraceListener
        {
            public readonly List<string> Messages = new List<string>();
            public readonly List<int> Ids = new List<int>();

            /// <summary>
            /// Only this TraceEvent overload records, so the asserts pass only if the warning
            /// arrives here with its text already formatted.
            /// </summary>
            public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
            {
                Ids.Add(id);
                Messages.Add(eventType + " " + message);
            }
            public override void Write(string message) { }
            public override void WriteLine(string message) { }
        }

        [Fact]
        public void TraceWarning_WritesIdAndFormattedMessage_AlsoWhenAnArgHoldsABrace()
        {
            var listener = new RecordingListener();
            var source = new TraceSource("TraceHelpersTests", SourceLevels.All);
            // Removing the default listener leaves the recorder as the only one, and
            // SourceLevels.All lets warnings through the switch.
            source.Listeners.Clear();
            source.Listeners.Add(listener);

            TraceHelpers.TraceWarning(source, TraceId.Annotations_GetTextBox, "Can't find editor in \"{0}\"", "a {b} c");

            Assert.Equal(new[] { "Warning Annotations_GetTextBox: Can't find editor in \"a {b} c\"" }, listener.Messages);
            Assert.Equal(new[] { (int)TraceId.Annotations_GetTextBox }, listener.Ids);
        }
    }
}
