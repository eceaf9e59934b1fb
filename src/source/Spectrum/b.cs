/*
 * Provides a single stack of cleanup handlers that run when the app domain unloads or the process
 * exits. AddHandler pushes each handler under a shared lock. SingletonDomainUnload later takes the
 * same lock and invokes the handlers, newest first, because a Stack enumerates from its top. One
 * instance is created by the static constructor, and its constructor subscribes to both AppDomain
 * events.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Permissions;
using System.Threading;

namespace b
{
    internal class ModuleUninitializer : Stack
    {
        // Methods
        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            // The flag records whether Monitor.Enter actually took the lock, so the finally block
            // releases it only in that case.
            bool flag = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref flag);
                // The delegate is prepared before it is pushed, so it is ready to run during
                // shutdown.
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        [SecurityCritical]
        [PrePrepareMethod]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool flag = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref flag);
                IEnumerator enumerator = this.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        EventHandler current = (EventHandler)enumerator.Current;
                        // Handlers run while the lock is held, so a handler that calls AddHandler
                        // from another thread would block until the loop ends.
                        current.Invoke(source, arguments);
                    }
                }
                finally
                {
                    IDisposable disposable = enumerator as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            // The lock object is created before the instance, because the instance constructor and
            // any later AddHandler calls depend on it.
            @lock = new object();
            ModuleUninitializer._ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer() : base()
        {
            EventHandler handler = new EventHandler(this.SingletonDomainUnload);
            // The same handler is attached to both events, so it can run once for each event that
            // fires.
            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }


        // Fields
        private static object @lock;
        internal static ModuleUninitializer _ModuleUninitializer;
    }

    [Serializable]
    internal class OpenMPWithMultipleAppdomainsException : Exception
    {
        public OpenMPWithMultipleAppdomainsException() : base()
        {
        }

        /// <summary>
        /// This constructor is needed for the exception to be rebuilt from serialized data.
        /// </summary>
        protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
