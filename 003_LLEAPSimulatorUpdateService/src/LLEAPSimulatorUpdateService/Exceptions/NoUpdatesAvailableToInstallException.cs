/*
 * Parameterless exception that InstallController.Start answers with 404, together with the current
 * servicing status.
 */
using System;

namespace LLEAPSimulatorUpdateService.Exceptions
{
    public class NoUpdatesAvailableToInstallException : Exception
    {
        public NoUpdatesAvailableToInstallException()
            : base()
        {
        }
    }
}
