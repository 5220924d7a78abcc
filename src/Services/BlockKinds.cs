/*
 * Declares two internal enums that classify automation and mechanical blocks.
 */
namespace EvtaNia.Services
{
    internal enum AutomationBlockKind
    {
        /// <summary>
        /// None is zero, the default when unset.
        /// </summary>
        None,
        Programmable,
        Timer,
        Sensor,
        EventController,
        Ai
    }

    internal enum MechanicalBlockKind
    {
        /// <summary>
        /// None is zero here too.
        /// </summary>
        None,
        Rotor,
        Piston,
        Suspension,
        Wheel,
        Connector,
        LandingGear
    }
}
