/*
 * Parameterless exception that InstallController.Start answers with 409 "Simulation ongoing".
 */
using System;

namespace LLEAPSimulatorUpdateService.Exceptions
{
    public class SimulationOngoingException : Exception
    {
        public SimulationOngoingException()
            : base()
        {
        }
    }
}
