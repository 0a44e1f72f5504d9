/*
 * Adapter whose OnCompleted can be attached as an event handler, running a command when the event
 * fires.
 */
using System.Windows.Input;

namespace Thinktecture.UIAnnotations.Behaviors
{
    public class GenericHandler<TEventArgs>
    {
        private ICommand _command;
        private object _commandParams;

        public GenericHandler(ICommand command, object commandParams)
        {
            _command = command;
            _commandParams=commandParams;
        }

        public void OnCompleted(object sender, TEventArgs e)
        {
            // Without explicit parameters, the event sender becomes the command parameter.
            var commandParams = _commandParams == null ? sender : _commandParams;
            if (_command.CanExecute(commandParams))
            {
                _command.Execute(commandParams);
            }
        }
    }
}
