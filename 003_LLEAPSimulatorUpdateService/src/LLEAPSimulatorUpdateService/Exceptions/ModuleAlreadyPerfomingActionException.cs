/*
 * Carries a module id and an action, both defaulting to empty strings. ToString builds its message
 * from the two, and InstallController.Start returns that text with 409 Conflict.
 */
using System;

namespace LLEAPSimulatorUpdateService.Exceptions
{
    public class ModuleAlreadyPerfomingActionException : Exception
    {
        public string IDModule { get; set; }
        public string Action { get; set; }

        public ModuleAlreadyPerfomingActionException(string module = "", string action ="") : base()
        {
            this.IDModule = module;
            this.Action = action;
        }

        public override string ToString()
        {
            return "Exception due to Module " + IDModule + " already performing action: " + Action;
        }
   }
}
