/*
 * Extension methods that let any object write a one-line NLog entry that names itself as the
 * source. Each message is built by hand from the local time with milliseconds, the managed thread
 * id, and the caller's runtime type plus member name, joined by vertical bars. This context
 * therefore appears whatever NLog layout is configured. The compiler fills in the member name and
 * line number from the call site. Each method uses a fixed level: Debug for entry, exit and line
 * marks, Info for events, and the level in the method name for the rest.
 */
using NLog;
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace GalneTra
{
    public static class Logger
    {
        /// <summary>
        /// The type comes from caller.GetType(), so a base-class method called on a derived
        /// instance logs the derived type name, and a null caller throws. The &lt;-in and -&gt;out
        /// suffixes let this line and a LogOut line bracket one call.
        /// </summary>
        public static void LogIn(this object caller, NLog.Logger logger, [CallerMemberName] string callerMember = null, [CallerFilePath] string file = "") =>
            logger.Debug($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}|{Thread.CurrentThread.ManagedThreadId}|{caller.GetType()}.{callerMember}<-in");

        public static void LogOut(this object caller, NLog.Logger logger, [CallerMemberName] string callerMember = null) =>
            logger.Debug($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}|{Thread.CurrentThread.ManagedThreadId}|{caller.GetType()}.{callerMember}->out");

        public static void LogLine(this object caller, NLog.Logger logger, [CallerMemberName] string callerMember = null, [CallerFilePath] string file = "", [CallerLineNumber] int lineNumber = 0) =>
            logger.Debug($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}|{Thread.CurrentThread.ManagedThreadId}|{caller.GetType()}.{callerMember}-line:{lineNumber}");

        public static void LogTrace(this object caller, NLog.Logger logger, string message, [CallerMemberName] string callerMember = null, [CallerFilePath] string file = "", [CallerLineNumber] int lineNumber = 0) =>
            logger.Trace($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}|{Thread.CurrentThread.ManagedThreadId}|{caller.GetType()}.{callerMember}: {message} [ln:{lineNumber}]");

        public static void LogDebug(this object caller, NLog.Logger logger, string message, [CallerMemberName] string callerMember = null, [CallerFilePath] string file = "", [CallerLineNumber] int lineNumber = 0) =>
            logger.Debug($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}|{Thread.CurrentThread.ManagedThreadId}|{caller.GetType()}.{callerMember}: {message} [ln:{lineNumber}]");

        public static void LogEvent(this object caller, NLog.Logger logger, string eventName, [CallerMemberName] string callerMember = null, [CallerFilePath] string file = "", [CallerLineNumber] int lineNumber = 0) =>
            logger.Info($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}|{Thread.CurrentThread.ManagedThreadId}|{caller.GetType()}.{callerMember}-line:{lineNumber} event:{eventName}");

        public static void LogInfo(this object caller, NLog.Logger logger, string message, [CallerMemberName] string callerMember = null, [CallerFilePath] string file = "", [CallerLineNumber] int lineNumber = 0) =>
            logger.Info($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}|{Thread.CurrentThread.ManagedThreadId}|{caller.GetType()}.{callerMember}: {message} [ln:{lineNumber}]");

        public static void LogWarn(this object caller, NLog.Logger logger, string message, [CallerMemberName] string callerMember = null, [CallerFilePath] string file = "", [CallerLineNumber] int lineNumber = 0) =>
            logger.Warn($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}|{Thread.CurrentThread.ManagedThreadId}|{caller.GetType()}.{callerMember}: {message} [ln:{lineNumber}]");

        public static void LogError(this object caller, NLog.Logger logger, string message, [CallerMemberName] string callerMember = null, [CallerFilePath] string file = "", [CallerLineNumber] int lineNumber = 0) =>
            logger.Error($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}|{Thread.CurrentThread.ManagedThreadId}|{caller.GetType()}.{callerMember}: {message} [ln:{lineNumber}]");

        /// <summary>
        /// Unlike the other overloads, this one passes the exception straight to logger.Error, with
        /// no timestamp, thread or caller prefix. Overload resolution picks it whenever the third
        /// argument is an Exception.
        /// </summary>
        public static void LogError(this object caller, NLog.Logger logger, Exception ex, [CallerMemberName] string callerMember = null, [CallerFilePath] string file = "", [CallerLineNumber] int lineNumber = 0) =>
            logger.Error(ex);
    }
}
