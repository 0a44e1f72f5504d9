using System.Windows;
using System.Diagnostics;
using System.Text;

namespace Thinktecture.UIAnnotations
{
    /// <summary>
    /// Entries are written as "&lt;id&gt;: &lt;message&gt;", with id's integer value as the event
    /// id.
    /// </summary>
    internal static class TraceHelpers
    {
        /// <summary>
        /// Traces the information.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="id">The id.</param>
        /// <param name="message">The message.</param>
        /// <param name="args">The args.</param>
        public static void TraceInformation(TraceSource source, TraceId id, string message, params object[] args)
        {
            // message and args follow string.Format rules; a placeholder without a matching
            // argument raises FormatException. With message "{0} items" and args 3 the text is
            // "<id>: 3 items".
            StringBuilder builder = new StringBuilder(id.ToString()).Append(": ").AppendFormat(message, args);
            source.TraceEvent(TraceEventType.Information, (int)id, builder.ToString());
        }

        /// <summary>
        /// Traces the warning.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="id">The id.</param>
        /// <param name="message">The message.</param>
        /// <param name="args">The args.</param>
        public static void TraceWarning(TraceSource source, TraceId id, string message, params object[] args)
        {
            // Same text layout as TraceInformation, logged at Warning level.
            StringBuilder builder = new StringBuilder(id.ToString()).Append(": ").AppendFormat(message, args);
            source.TraceEvent(TraceEventType.Warning, (int)id, builder.ToString());
        }

        /// <summary>
        /// Gets the name of the element.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <returns></returns>
        public static string GetElementName(object obj)
        {
            // Never returns null: null input yields "(null)", and anything without a usable Name
            // falls back to ToString.
            if (obj == null)
            {
                return "(null)";
            }

            string name = null;

            FrameworkElement element = obj as FrameworkElement;
            if (element != null)
            {
                name = element.Name;
            }

            // Covers non-elements as well as elements whose Name is empty.
            if (string.IsNullOrEmpty(name))
            {
                name = obj.ToString();
            }

            return name;
        }
    }
}
