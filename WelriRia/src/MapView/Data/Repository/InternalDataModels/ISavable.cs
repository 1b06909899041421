/*
 * Contract for objects that persist themselves through one parameterless Save call.
 */
using System.Net.Http;

namespace MapView.Data.Repository.InternalDataModels
{
    public interface ISavable
    {
        void Save();
    }
}
