/*
 * Sorts a block into a mechanical or an automation category from two type names: its definition
 * type name and its runtime type name. Both public methods check the definition name first and
 * look at the runtime name only when nothing matched, so a definition match wins even if the
 * runtime name disagrees. Each name is first reduced to its last segment, and all comparisons
 * ignore case. A name that is null, blank or unrecognised yields None.
 */
using System;

namespace EvtaNia.Services
{
    internal static class BlockClassification
    {
        public static MechanicalBlockKind Mechanical(string definitionType, string runtimeType)
        {
            // The definition name is checked alone first. Any match here returns before the
            // runtime name is read.
            string definition = Normalize(definitionType);
            if (EqualsType(definition, "MyObjectBuilder_MotorStator")) return MechanicalBlockKind.Rotor;
            if (EqualsType(definition, "MyObjectBuilder_PistonBase")) return MechanicalBlockKind.Piston;
            if (EqualsType(definition, "MyObjectBuilder_MotorSuspension")) return MechanicalBlockKind.Suspension;
            if (EqualsType(definition, "MyObjectBuilder_Wheel")) return MechanicalBlockKind.Wheel;
            if (EqualsType(definition, "MyObjectBuilder_ShipConnector")) return MechanicalBlockKind.Connector;
            if (EqualsType(definition, "MyObjectBuilder_LandingGear")) return MechanicalBlockKind.LandingGear;
            string runtime = Normalize(runtimeType);
            // Two runtime names map to Rotor, and two map to Piston below, while the definition
            // checks above accept one name per kind.
            if (EqualsType(runtime, "MyMotorStator") || EqualsType(runtime, "MyMotorAdvancedStator")) return MechanicalBlockKind.Rotor;
            if (EqualsType(runtime, "MyPistonBase") || EqualsType(runtime, "MyExtendedPistonBase")) return MechanicalBlockKind.Piston;
            if (EqualsType(runtime, "MyMotorSuspension")) return MechanicalBlockKind.Suspension;
            if (EqualsType(runtime, "MyWheel")) return MechanicalBlockKind.Wheel;
            if (EqualsType(runtime, "MyShipConnector")) return MechanicalBlockKind.Connector;
            if (EqualsType(runtime, "MyLandingGear")) return MechanicalBlockKind.LandingGear;
            return MechanicalBlockKind.None;
        }

        public static AutomationBlockKind Automation(string definitionType, string runtimeType)
        {
            string definition = Normalize(definitionType);
            if (EqualsType(definition, "MyObjectBuilder_ProgrammableBlock")) return AutomationBlockKind.Programmable;
            if (EqualsType(definition, "MyObjectBuilder_TimerBlock")) return AutomationBlockKind.Timer;
            if (EqualsType(definition, "MyObjectBuilder_SensorBlock")) return AutomationBlockKind.Sensor;
            if (EqualsType(definition, "MyObjectBuilder_EventControllerBlock")) return AutomationBlockKind.EventController;
            if (EqualsType(definition, "MyObjectBuilder_FlightMovementBlock") || EqualsType(definition, "MyObjectBuilder_BasicMissionBlock")
                || EqualsType(definition, "MyObjectBuilder_OffensiveCombatBlock") || EqualsType(definition, "MyObjectBuilder_DefensiveCombatBlock")) return AutomationBlockKind.Ai;
            string runtime = Normalize(runtimeType);
            if (EqualsType(runtime, "MyProgrammableBlock")) return AutomationBlockKind.Programmable;
            if (EqualsType(runtime, "MyTimerBlock")) return AutomationBlockKind.Timer;
            if (EqualsType(runtime, "MySensorBlock")) return AutomationBlockKind.Sensor;
            if (EqualsType(runtime, "MyEventControllerBlock")) return AutomationBlockKind.EventController;
            // Unlike the exact checks above, these are suffix matches on the short runtime name.
            // Any class name ending in one of these four words counts as Ai, for example
            // "MyCustomFlightMovementBlock".
            if (runtime.EndsWith("FlightMovementBlock", StringComparison.OrdinalIgnoreCase) || runtime.EndsWith("BasicMissionBlock", StringComparison.OrdinalIgnoreCase)
                || runtime.EndsWith("OffensiveCombatBlock", StringComparison.OrdinalIgnoreCase) || runtime.EndsWith("DefensiveCombatBlock", StringComparison.OrdinalIgnoreCase)) return AutomationBlockKind.Ai;
            return AutomationBlockKind.None;
        }

        private static string Normalize(string value)
        {
            // Null or whitespace becomes empty. Empty equals none of the literal names, and ends
            // with none of the suffixes, so the callers fall through to None without a null check.
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            value = value.Trim();
            // The later of the two separators wins. For example, "Sandbox.Game.MyMotorStator"
            // gives "MyMotorStator" and "Outer+MyWheel" gives "MyWheel". When neither separator is
            // present, both searches return -1 and the trimmed name is kept whole.
            int separator = Math.Max(value.LastIndexOf('.'), value.LastIndexOf('+'));
            return separator >= 0 ? value.Substring(separator + 1) : value;
        }

        private static bool EqualsType(string value, string expected)
        {
            return string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);
        }
    }
}
