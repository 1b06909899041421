/*
 * Controller contract exposing the route, guide, title and logging flags, and accepting simulated
 * location updates with a manual-GPS flag and animated or plain view popping.
 */
using System.Collections.Generic;
using MapView.Data;
using MapView.Data.Repository.Models;

namespace MapView.Utils
{
    public interface IMapViewController
    {
        List<JaLocation> Route { get; }
        string Title { get; set; }
        bool CheckForRelated { get; set; }
        bool LogToConsole { get; }
        bool LogToFile { get; }
        Guide Guide { get; }

        void UpdateLocationFromSimulator(Location location, bool manualGps);
        void PopViewControllerAnimated(bool animated);
    }
}
