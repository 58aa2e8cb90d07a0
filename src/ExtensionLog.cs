/*
 * One shared NLog factory that each class gets its logger from.
 */
using NLog;

namespace GalneTra
{
    public static class ExtensionLog
    {
        public static readonly LogFactory Factory = new LogFactory();
    }
}
