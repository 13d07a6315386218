/*
 * Parameterless exception that InstallController.Start answers with 403 "Only available on Windows
 * 10".
 */
using System;

namespace LLEAPSimulatorUpdateService.Exceptions
{
    public class OnlyAvailableOnWin10Exception : Exception
    {
        public OnlyAvailableOnWin10Exception()
            : base()
        {
        }
    }
}
