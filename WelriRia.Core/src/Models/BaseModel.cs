/*
 * Declares an empty abstract base class from which most request and response models derive.
 */
namespace WelriRia.Core.Models
{
    public abstract class BaseModel
    {
    }
}
