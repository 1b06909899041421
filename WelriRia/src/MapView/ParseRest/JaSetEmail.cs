/*
 * Serializable pair holding a jaEmail value and the needsEmail flag.
 */
namespace MapView.ParseRest
{
    class JaSetEmail
    {
        public string jaEmail { get; set; }
        public bool needsEmail { get; set; }
    }
}
