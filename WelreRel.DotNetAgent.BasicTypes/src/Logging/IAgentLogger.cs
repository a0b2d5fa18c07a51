/*
 * Logging contract with a runtime on/off switch, a log-thread liveness flag, per-level enabled
 * checks and Shutdown. Each level from CriticalError down to Debug has a plain method and a Format
 * method taking params arguments. The Is...Enabled properties let callers check a level before
 * building a message.
 */
using System;

namespace WelreRel.DotNetAgent.BasicTypes.Logging
{
    public interface IAgentLogger
    {
        bool LogEnabled { get; set; }
        bool IsLogThreadAlive { get; }
        bool IsDebugEnabled { get; }
        bool IsInfoEnabled { get; }
        bool IsWarnEnabled { get; }
        bool IsErrorEnabled { get; }
        bool IsFatalEnabled { get; }

        void Shutdown();

        void CriticalError(String message);
        void CriticalErrorFormat(String message, params Object[] args);
        void Error(String message);
        void ErrorFormat(String message, params Object[] args);
        void Warn(String message);
        void WarnFormat(String message, params Object[] args);
        void Info(String message);
        void InfoFormat(String message, params Object[] args);
        void Debug(String message);
        void DebugFormat(String message, params Object[] args);
    }

}
