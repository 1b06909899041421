/*
 * Three process-wide object slots for passing values between screens; ResetParameters clears all
 * three together.
 */
namespace WelriRia.Utils
{
    internal class Parameters
    {
        public static System.Object Parameter1;
        public static System.Object Parameter2;
        public static System.Object Parameter3;

        public static void ResetParameters()
        {
            Parameter1 = null;
            Parameter2 = null;
            Parameter3 = null;
        }
    }
}
