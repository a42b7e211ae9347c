/*
 * Creates EventElement entries for the events list of the IxriLinTargets section and gives each
 * one a key for lookup and duplicate detection.
 */
using System.Configuration;

namespace IxriLin.CustomConfig
{
    public class EventElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new EventElement();
        }

        /// <summary>
        /// One element per unique name and event type.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            // The event type is appended by its enum name, so uniqueName "chat" gives "chat." plus
            // that name.
            return ((EventElement)element).UniqueName + "." + ((EventElement)element).EventType;
        }
    }
}
