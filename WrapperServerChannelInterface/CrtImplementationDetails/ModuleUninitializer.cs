/*
 * Runs registered cleanup handlers when the application domain unloads or the process exits. The
 * static constructor creates the shared lock and one instance, and that instance's constructor
 * subscribes SingletonDomainUnload to both events. AddHandler pushes each handler onto the
 * underlying Stack under the lock. The unload handler walks the stack under the same lock, so
 * handlers run in reverse order of registration, with the most recently added first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Threading;

namespace CrtImplementationDetails
{
internal class ModuleUninitializer : Stack
{
    [SecuritySafeCritical]
    internal void AddHandler(EventHandler handler)
    {
        bool lockTaken = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            RuntimeHelpers.PrepareConstrainedRegions();
            // lockTaken is passed by reference so that the finally block releases the monitor only
            // if Enter actually acquired it, even when an exception interrupts the acquire.
            Monitor.Enter(@lock, ref lockTaken);
            // Prepares the handler ahead of time so it can be invoked during unload without
            // further preparation.
            RuntimeHelpers.PrepareDelegate(handler);
            base.Push(handler);
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(@lock);
            }
        }
    }

    [SecuritySafeCritical]
    private ModuleUninitializer()
    {
        EventHandler handler = new EventHandler(this.SingletonDomainUnload);
        AppDomain.CurrentDomain.DomainUnload += handler;
        AppDomain.CurrentDomain.ProcessExit += handler;
    }

    [PrePrepareMethod, SecurityCritical]
    private void SingletonDomainUnload(object source, EventArgs arguments)
    {
        bool lockTaken = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            RuntimeHelpers.PrepareConstrainedRegions();
            Monitor.Enter(@lock, ref lockTaken);
            IEnumerator enumerator = base.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    ((EventHandler) enumerator.Current)(source, arguments);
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
            if (lockTaken)
            {
                Monitor.Exit(@lock);
            }
        }
    }

    private static object @lock;
    internal static ModuleUninitializer _ModuleUninitializer;

    [SecurityCritical]
    static ModuleUninitializer()
    {
        // The lock is assigned before the instance is created, so it exists by the time any
        // handler is added or run.
        @lock = new object();
        _ModuleUninitializer = new ModuleUninitializer();
    }
}
}
