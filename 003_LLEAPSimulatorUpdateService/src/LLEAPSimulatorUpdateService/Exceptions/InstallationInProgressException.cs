/*
 * Parameterless exception that InstallController.Start answers with 409 "Installation in
 * progress".
 */
using System;

namespace LLEAPSimulatorUpdateService.Exceptions
{
    public class InstallationInProgressException : Exception
    {
        public InstallationInProgressException()
        {

        }
    }
}
