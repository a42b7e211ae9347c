using System.Configuration;

namespace IxriLin.CustomConfig
{
    /// <summary>
    /// The web.config section &lt;IxriLinTargets&gt; that binds events to handlers:
    /// &lt;events&gt;&lt;add uniqueName="" handler="" strongName="" eventType="" /&gt;&lt;/events&gt;.
    /// </summary>
    public class IxriLinTargets : ConfigurationSection
    {
        /// <summary>
        /// The section, or null when web.config has none.
        /// </summary>
        internal static IxriLinTargets GetConfiguration()
        {
            return ConfigurationManager.GetSection("IxriLinTargets") as IxriLinTargets;
        }

        [ConfigurationProperty("events")]
        public EventElementCollection Events
        {
            get { return (EventElementCollection)this["events"]; }
        }
    }
}
