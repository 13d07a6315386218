/*
 * Parameterless exception that InstallController.Start answers with 412 "Not connected to power".
 */
using System;

namespace LLEAPSimulatorUpdateService.Exceptions
{
    public class NotConnectedToPowerException : Exception
    {
            public NotConnectedToPowerException() : base()
        {
        }
    }
}
