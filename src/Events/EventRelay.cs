/*
 * Exposes StatusChanged as an event whose handlers are combined into the StatusChangedHandler
 * field, which can be invoked directly.
 */
using Messaging;

namespace Events {
    internal class EventRelay {
        internal MessageCallback StatusChangedHandler;

        internal event MessageCallback StatusChanged {
            add {
                StatusChangedHandler += value;
            }
            remove {
                StatusChangedHandler -= value;
            }
        }
    }
}
