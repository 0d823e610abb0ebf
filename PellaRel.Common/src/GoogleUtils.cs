/*
 * Prepares empty DataTable schemas for directions data and gets the distance between two places
 * from the Google Maps Directions API. GetDistance downloads the XML reply into a temp file, reads
 * the status and the last distance value from it, and returns kilometres. A result of -1 stands
 * for any failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using PellaRel.Common;

namespace PellaRel.Common
{
   public static class GoogleUtils
   {
      /// <summary>
      /// Builds a table named DataDirections with an identifier, a start location and an integer
      /// downtime per destination.
      /// </summary>
      public static DataTable PrepareSourceDestinationsTable()
      {
         DataTable destinations = new DataTable();

         destinations.TableName = "DataDirections";

         destinations.Columns.Add(GMapIdentifierColumnName, typeof(string));
         destinations.Columns.Add(GMapLocationFromColumnName, typeof(string));
         destinations.Columns.Add(GMapDestinationDowntimeColumnName, typeof(int));

         return destinations;
      }

      /// <summary>
      /// Builds a table named RouteDirections with both locations, departure and arrival times, and
      /// distance and travel time, each as a label and a value, all four stored as strings.
      /// </summary>
      public static DataTable PrepareRouteDestinationsTable()
      {
         DataTable destinations = new DataTable();

         destinations.TableName = "RouteDirections";

         destinations.Columns.Add(GMapIdentifierColumnName, typeof(string));
         destinations.Columns.Add(GMapLocationFromColumnName, typeof(string));
         destinations.Columns.Add(GMapLocationToColumnName, typeof(string));
         destinations.Columns.Add(GMapDepartureTimeColumnName, typeof(DateTime));
         destinations.Columns.Add(GMapArrivalTimeColumnName, typeof(DateTime));
         destinations.Columns.Add(GMapDistanceLabelColumnName, typeof(string));
         destinations.Columns.Add(GMapDistanceValueColumnName, typeof(string));
         destinations.Columns.Add(GMapTravelTimeLabelColumnName, typeof(string));
         destinations.Columns.Add(GMapTravelTimeValueColumnName, typeof(string));

         return destinations;
      }

      /// <summary>
      /// Returns kilometres, or -1 when the download, parse or status check fails; the temp file is
      /// deleted after a successful read.
      /// </summary>
      public static double GetDistance(string origin, string destination)
      {
         string tempFile = Path.GetTempFileName();
         double result = -1;

         try
         {
            DownloadXml(origin, destination, tempFile);
            if (File.Exists(tempFile))
            {
               XDocument doc = XDocument.Load(tempFile);
               result = ExtractTotalDistance(doc);
            }

         }
         catch (Exception e)
         {
            // Exceptions are logged at panic level instead of propagating.
            Log.LogException(e, Log.LogLevel.llPanic);

            return -1;
         }

         if (File.Exists(tempFile))
         {
            File.Delete(tempFile);
         }

         return result;
      }
      static void DownloadXml(string origin, string destination, string savedXmlLocation)
      {
         using (var WC = new WebClient())
         {
            // Both places are URL-encoded, so addresses with spaces or commas form a valid query.
            WC.DownloadFile(
               String.Format("http://maps.googleapis.com/maps/api/directions/xml?origin={0}&destination={1}&sensor=false",
                             WebUtility.UrlEncode(origin),
                             WebUtility.UrlEncode(destination)),
               savedXmlLocation);
         }
      }


      /// <summary>
      /// Takes the first status element; any value other than OK yields -1. Otherwise the value of
      /// the last distance element, in metres, is divided by 1000, so 12345 gives 12.345.
      /// </summary>
      static double ExtractTotalDistance(XDocument xdoc)
      {
         string status = xdoc.Descendants("status")
                              .Select(step => step.Value)
                              .ToList()[0];

         if (status != "OK")
            return -1;

         List<string> distances = xdoc.Descendants("distance")
                              .Select(step => step.Element("value").Value)
                              .ToList();

         //google gives distance also from step. summary value is the latest of it
         double d = Utils.ToDouble(distances[distances.Count - 1]);

         //return kilometers
         return (d / 1000);

      }

      /// <summary>
      /// Column names used by both table builders.
      /// </summary>
      public const string GMapIdentifierColumnName = "object_id";

      public const string GMapLocationFromColumnName = "location_from";

      public const string GMapLocationToColumnName = "location_to";

      public const string GMapDepartureTimeColumnName = "time_departure";

      public const string GMapArrivalTimeColumnName = "time_arrival";

      public const string GMapDistanceLabelColumnName = "distance_label";

      public const string GMapDistanceValueColumnName = "distance_value";

      public const string GMapTravelTimeLabelColumnName = "travel_time_label";

      public const string GMapTravelTimeValueColumnName = "travel_time_value";

      public const string GMapDestinationDowntimeColumnName = "destination_downtime";

   }
}
