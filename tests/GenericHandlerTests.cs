/*
 * Checks which argument GenericHandler passes to its command from OnCompleted: the event's sender
 * when the handler was built with a null parameter, and the given parameter otherwise. It also
 * checks that nothing runs while CanExecute returns false.
 */
using System;
using System.Windows.Input;
using Thinktecture.UIAnnotations.Behaviors;
using Xunit;

namespace Thinktecture.UIAnnotations.Tests
{
    public class GenericHandlerTests
    {
        private class RecordingCommand : ICommand
        {
            public bool Allowed = true;
            public object Executed;
            public int Count;

            /// <summary>
            /// The event is never raised here, so empty accessors are enough.
            /// </summary>
            public event EventHandler CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object parameter) { return Allowed; }
            public void Execute(object parameter) { Executed = parameter; Count++; }
        }

        [Fact]
        public void OnCompleted_RunsTheCommandWithTheSenderOrTheGivenParameter()
        {
            var sender = new object();

            var withoutParameter = new RecordingCommand();
            new GenericHandler<EventArgs>(withoutParameter, null).OnCompleted(sender, EventArgs.Empty);
            Assert.Same(sender, withoutParameter.Executed);

            var withParameter = new RecordingCommand();
            new GenericHandler<EventArgs>(withParameter, "given").OnCompleted(sender, EventArgs.Empty);
            Assert.Equal("given", withParameter.Executed);
        }

        [Fact]
        public void OnCompleted_DoesNotRunTheCommandWhenCanExecuteSaysNo()
        {
            var command = new RecordingCommand { Allowed = false };
            new GenericHandler<EventArgs>(command, "given").OnCompleted(new object(), EventArgs.Empty);
            // Count, not Executed, shows whether Execute ran at all.
            Assert.Equal(0, command.Count);
        }
    }
}
