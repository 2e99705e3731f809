/*
 * Unit categories that tag each plug-in data connection's value.
 */
namespace PluginContracts
{
    public enum UnitType
    {
        /// <summary>
        /// Default for an unassigned unitType field.
        /// </summary>
        None = 0,
        Temperature = 1,
        Power = 2,
        Torque = 3,
        Other = 4
    }
}
