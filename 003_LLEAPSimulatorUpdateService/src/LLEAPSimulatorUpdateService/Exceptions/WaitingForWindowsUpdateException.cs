/*
 * Parameterless exception that InstallController.Start answers with 503 "Waiting for Windows
 * Update".
 */
using System;

namespace LLEAPSimulatorUpdateService.Exceptions
{
    public class WaitingForWindowsUpdateException : Exception
    {
        public WaitingForWindowsUpdateException()
            : base()
        {

        }
    }
}
