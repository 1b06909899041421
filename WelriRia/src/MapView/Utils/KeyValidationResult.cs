/*
 * Outcomes of validating a key, numbered 1 to 5, with Valid last.
 */
namespace MapView.Utils
{
    public enum KeyValidationResult
    {
        InvalidKey = 1,
        NotJaCode = 2,
        AlreadyExpired = 3,
        LocalBlacklisted = 4,
        Valid = 5
    }

}
