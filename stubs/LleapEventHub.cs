// Stand-in for the maker's telemetry client (Lleap.EventHub.Handler and Zalrevel.Events.Models),
// a service this machine cannot reach: it sends nothing and completes every call at once.
using System;
using System.Reflection;
using System.Threading.Tasks;
using Zalrevel.Events.Models.Common;
using Zalrevel.Events.Models.Enums;

namespace Lleap.EventHub.Handler.Services.LleapEventHubHandler
{
    public class LleapEventHubHandlerService
    {
        private static readonly LleapEventHubHandlerService instance = new LleapEventHubHandlerService();

        public static LleapEventHubHandlerService Instance(Assembly application)
        {
            return instance;
        }

        public static LleapEventHubHandlerService Instance()
        {
            return instance;
        }

        public Task SendApplicationSessionStartEventAsync()
        {
            return Task.FromResult(0);
        }

        public Task SendGenericLogEventAsync(LogLevel level, string message, Exception exception, Context context)
        {
            return Task.FromResult(0);
        }

        public Task SendApplicationSessionEndEventAsync(AppEndCause cause, Context context)
        {
            return Task.FromResult(0);
        }
    }
}

namespace Zalrevel.Events.Models.Enums
{
    public enum LogLevel
    {
        Error
    }

    public enum AppEndCause
    {
        CloseDoneFromToolbarOrMenuForm,
        Exception
    }
}

namespace Zalrevel.Events.Models.Common
{
    public class Context
    {
    }
}
