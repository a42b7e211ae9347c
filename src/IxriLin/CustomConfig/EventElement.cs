using System.Configuration;

namespace IxriLin.CustomConfig
{
    /// <summary>
    /// Binds the event EventType of the unique name UniqueName to the public method Handler of
    /// the type StrongName (an assembly-qualified type name).
    /// </summary>
    public class EventElement : ConfigurationElement
    {
        [ConfigurationProperty("uniqueName")]
        public string UniqueName
        {
            get { return (string)this["uniqueName"]; }
        }

        [ConfigurationProperty("handler")]
        public string Handler
        {
            get { return (string)this["handler"]; }
        }

        [ConfigurationProperty("strongName", IsRequired = true)]
        public string StrongName
        {
            get { return (string)this["strongName"]; }
        }

        [ConfigurationProperty("eventType", IsRequired = true)]
        public EventTypes EventType
        {
            get { return (EventTypes)this["eventType"]; }
        }
    }
}
