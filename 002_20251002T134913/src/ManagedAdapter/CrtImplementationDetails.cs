/*
 * Defines exception types raised when a mixed-mode module fails to load, and a process-wide stack
 * of cleanup handlers. ModuleLoadExceptionHandlerException keeps a second, nested exception next
 * to InnerException. It saves that exception under the key "NestedException" when serialized and
 * prints both exceptions in one framed report. ModuleUninitializer is a singleton whose
 * constructor hooks DomainUnload and ProcessExit. AddHandler pushes handlers that
 * SingletonDomainUnload later runs under the same static lock.
 */
#pragma warning disable 1591

using Microsoft.Exchange.WebServices.Data;

using std;

namespace CrtImplementationDetails
{
    using System;
    using System.Collections;
    using System.Runtime.CompilerServices;
    using System.Runtime.ConstrainedExecution;
    using System.Runtime.ExceptionServices;
    using System.Runtime.Serialization;
    using System.Security;
    using System.Security.Permissions;
    using System.Threading;

    [Serializable]
    internal class Exception : System.Exception
    {
        protected Exception(SerializationInfo info, StreamingContext context) :
            base(info, context)
        { }
        public Exception(string message, System.Exception innerException) :
            base(message, innerException)
        { }
        public Exception(string message) :
            base(message)
        { }
    }

    [Serializable]
    internal class ModuleLoadException : System.Exception
    {
        public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

        protected ModuleLoadException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }

        public ModuleLoadException(string message, System.Exception innerException) :
            base(message, innerException)
        {
        }

        public ModuleLoadException(string message) :
            base(message)
        {
        }
    }

    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        /// <summary>
        /// Placeholders in order: {0} the runtime type, {1} the message, {2} the primary (inner)
        /// exception text, {3} the nested exception text.
        /// </summary>
        private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

        private System.Exception _nestedException;

        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
            // Reads the value that GetObjectData stored under the same key; renaming one key
            // without the other breaks deserialization.
            this.NestedException = (System.Exception)info.GetValue("NestedException", typeof(System.Exception));
        }

        public ModuleLoadExceptionHandlerException(string message, System.Exception innerException, System.Exception nestedException) :
            base(message, innerException)
        {
            this.NestedException = nestedException;
        }

        public System.Exception NestedException
        {
            get
            {
                return this._nestedException;
            }

            set
            {
                this._nestedException = value;
            }
        }

        public override string ToString()
        {
            // A null inner or nested exception becomes an empty string, so the report still prints
            // both framed sections. For example, with Message "load failed" and no nested
            // exception, {3} is empty and the nested section holds only a blank line.
            string innerExceptionText = (this.InnerException != null) ? this.InnerException.ToString() : string.Empty;
            string nestedExceptionText = (this.NestedException != null) ? this.NestedException.ToString() : string.Empty;
            return string.Format(formatString, this.GetType(),
                (this.Message != null) ? this.Message : string.Empty,
                (innerExceptionText != null) ? innerExceptionText : string.Empty,
                (nestedExceptionText != null) ? nestedExceptionText : string.Empty);
        }

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Adds the nested exception after the base fields so that the serialization
            // constructor can restore it.
            info.AddValue("NestedException", this.NestedException, typeof(System.Exception));
        }
    }

    internal class ModuleUninitializer : System.Collections.Stack
    {
        /// <summary>
        /// One static monitor is shared by AddHandler and the unload callback, so a handler cannot
        /// be pushed while the stack is being enumerated.
        /// </summary>
        private static object @lock = new object();

        /// <summary>
        /// Created when the type initializes, which runs the private constructor and attaches the
        /// unload hooks once.
        /// </summary>
        internal static ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;

            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                // The lockTaken overload lets the finally block release the monitor only if Enter
                // actually acquired it, even when an exception interrupts Enter.
                Monitor.Enter(ModuleUninitializer.@lock, ref lockTaken);
                // Prepares the delegate ahead of time so it can run during unload without further
                // preparation, then pushes it.
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
            finally
            {
                if (lockTaken) Monitor.Exit(ModuleUninitializer.@lock);
            }
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler handler = new EventHandler(this.SingletonDomainUnload);
            // The same delegate is attached to both events, so SingletonDomainUnload runs for
            // whichever of them is raised.
            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }

        [SecurityCritical]
        [PrePrepareMethod]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool lockTaken = false;

            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(ModuleUninitializer.@lock, ref lockTaken);

                // Stack enumeration goes from top to bottom, so the handler added last runs first,
                // and handlers are left on the stack. A handler that throws ends the loop; the
                // finally blocks still dispose the enumerator and release the lock.
                System.Collections.IEnumerator enumerator = this.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                        ((EventHandler)enumerator.Current).Invoke(source, arguments);
                }
                finally
                {
                    System.IDisposable disposable;
                    if ((disposable = (enumerator as System.IDisposable)) != null) disposable.Dispose();
                }
            }
            finally
            {
                if (lockTaken) Monitor.Exit(ModuleUninitializer.@lock);
            }
        }
    }

    [Serializable]
    internal class OpenMPWithMultipleAppdomainsException : System.Exception
    {
        protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        { }

        public OpenMPWithMultipleAppdomainsException() :
            base()
        { }
    }
}
