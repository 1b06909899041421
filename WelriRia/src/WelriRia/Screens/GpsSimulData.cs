/*
 * Holds two settable flags, one enabling GPS simulation and one toggling a text colour, both fixed
 * at construction.
 */
namespace WelriRia.Screens
{
    class GpsSimulData
    {
        public GpsSimulData(bool enableSimulation, bool toggle)
        {
            EnableSimulation = enableSimulation;
            ToggleTextColor = toggle;
        }

        public bool EnableSimulation { get; set; }
        public bool ToggleTextColor { get; set; }
    }
}
