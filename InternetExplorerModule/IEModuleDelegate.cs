/*
 * Holds a multicast list of string handlers and remembers the last value fired, exposing them as a
 * COM event source. Handlers join through the event, the + and - operators or the Add/Remove
 * methods, and the EventCondition passed decides whether the change also fires right away, to that
 * handler alone or to the whole list. TriggerEvent records the text and invokes the list, and a
 * script object set through ScriptCallbackObject is hooked in as a handler that calls its default
 * member by reflection. One static lock guards the list, the last value and reads of the script
 * object for every instance.
 */
using System;
using System.Runtime.InteropServices;

namespace InternetExplorerModule
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IModuleEvents))]
    public class IEModuleDelegate : IModuleEvents_Event
    {
        #region implementation instance

        private object _object;
        #endregion

        #region general events

        /// <summary>
        /// Static, so all instances share this one lock, not just this object.
        /// </summary>
        private static object sync = new object();
        private PluginDelegate handlerList;
        /// <summary>
        /// The last text passed to TriggerEvent, and null until the first one; the two-argument
        /// Add/Remove overloads hand it on, so a handler added with FireToCurrentSubscriber at once
        /// receives the latest value.
        /// </summary>
        private string valuetoFired = null;

        public event PluginDelegate PluginEvent
        {
            // FireToNoSubscriber means subscribing through the event never fires anything.
            add { AddEventHandler(value, EventCondition.FireToNoSubscriber); }
            remove { RemoveEventHandler(value, EventCondition.FireToNoSubscriber); }
        }

        #endregion

        #region constructors
        public IEModuleDelegate()
        {
            valuetoFired = null;
        }

        /// <summary>
        /// Delegates are immutable, so sharing the list reference is enough: later combines on the
        /// copy build new delegates and leave the source's list unchanged.
        /// </summary>
        public IEModuleDelegate(IEModuleDelegate other)
        {
            if (other == null)
            {
                handlerList = null;
                valuetoFired = null;
            }
            else
            {
                handlerList = other.handlerList;
                valuetoFired = other.valuetoFired;
            }
        }

        #endregion
        #region public methods

        /// <summary>
        /// Returns a new instance and leaves del as it was; a null del yields an instance whose
        /// list holds only the handler.
        /// </summary>
        public static IEModuleDelegate operator +(IEModuleDelegate del, PluginDelegate handler)
        {
            IEModuleDelegate temp = new IEModuleDelegate(del);
            temp.AddEventHandler(handler, EventCondition.FireToNoSubscriber);
            return temp;
        }

        public static IEModuleDelegate operator -(IEModuleDelegate del, PluginDelegate handler)
        {
            IEModuleDelegate temp = new IEModuleDelegate(del);
            temp.RemoveEventHandler(handler, EventCondition.FireToNoSubscriber);
            return temp;
        }

        /// <summary>
        /// The last value is read under the lock, but the lock is released before the overload
        /// below may fire handlers.
        /// </summary>
        public void AddEventHandler(PluginDelegate handlerObj, EventCondition condition)
        {
            string valuetoFiredCopy;
            lock (sync)
            {
                valuetoFiredCopy = valuetoFired;
            }
            AddEventHandler(handlerObj, condition, valuetoFiredCopy);
        }

        public void RemoveEventHandler(PluginDelegate handlerObj, EventCondition condition)
        {
            string valuetoFiredCopy;
            lock (sync)
            {
                valuetoFiredCopy = valuetoFired;
            }
            RemoveEventHandler(handlerObj, condition, valuetoFiredCopy);
        }

        #region internal use only methods

        /// <summary>
        /// The list is updated under the lock, and firing happens only after it is released. With
        /// FireToAllSubscribers the new handler is already in the list, so it is called too, and
        /// TriggerEvent stores valueToFire again as the last value.
        /// </summary>
        public void AddEventHandler(PluginDelegate handler, EventCondition condition, string valueToFire)
        {
            lock (sync)
            {
                if (handlerList != null)
                {
                    handlerList = (PluginDelegate)System.Delegate.Combine(handlerList, handler);
                }
                else
                {
                    handlerList = handler;
                }
            }
            if (condition == EventCondition.FireToCurrentSubscriber)
            {
                handler(valueToFire);
            }
            if (condition == EventCondition.FireToAllSubscribers)
            {
                this.TriggerEvent(valueToFire);
            }
        }

        /// <summary>
        /// Firing comes before removal, so the handler being taken out still receives this value.
        /// </summary>
        public void RemoveEventHandler(PluginDelegate handler, EventCondition condition, string valueToFire)
        {
            if (condition == EventCondition.FireToAllSubscribers)
            {
                this.TriggerEvent(valueToFire);
            }
            if (condition == EventCondition.FireToCurrentSubscriber)
            {
                handler(valueToFire);
            }
            lock (sync)
            {
                if (handlerList != null)
                    handlerList = (PluginDelegate)System.Delegate.Remove(handlerList, handler);
            }
        }
        #endregion
        #endregion

        #region scriptable object interface
        public object ScriptCallbackObject
        {
            get { return _object; }
            set
            {
                _object = value;
                if (_object != null)
                {
                    // Taken out first, so setting an object again does not subscribe it twice.
                    this.RemoveEventHandler(new PluginDelegate(_object_EventCallback), EventCondition.FireToNoSubscriber);
                    this.AddEventHandler(new PluginDelegate(_object_EventCallback), EventCondition.FireToNoSubscriber);
                }
                else
                {
                    // Delegate equality compares target and method, so this fresh delegate matches
                    // the one added earlier.
                    this.RemoveEventHandler(new PluginDelegate(_object_EventCallback), EventCondition.FireToNoSubscriber);
                }
            }
        }

        /// <summary>
        /// Invoking the member named "" calls the object's default member with the text as its only
        /// argument.
        /// </summary>
        void _object_EventCallback(string text)
        {
            object copy_object;
            Type type;
            lock (sync)
            {
                copy_object = _object;
            }
            if (copy_object == null)
            {
                return;
            }
            type = copy_object.GetType();
            try
            {
                type.InvokeMember("", System.Reflection.BindingFlags.Default
                                    | System.Reflection.BindingFlags.InvokeMethod, null, copy_object, new object[] { text });
            }
            catch (Exception)
            {
                // On any failure the script object is dropped and unsubscribed, so it is not
                // called again.
                _object = null;
                this.RemoveEventHandler(new PluginDelegate(_object_EventCallback), EventCondition.FireToNoSubscriber);
            }
        }

        #endregion

        #region delegate fire method

        /// <summary>
        /// The list is copied under the lock and invoked outside it; a handler added during the
        /// call is not reached until the next trigger.
        /// </summary>
        public void TriggerEvent(string text)
        {
            PluginDelegate target;
            lock (sync)
            {
                target = handlerList;
                valuetoFired = text;
            }
            if (target != null)
            {
                target(text);
            }
        }
        #endregion
    }
}
