// Finds the local simulator (or the stand-in of stubs/SimServer) through the registry, reads the user's
// aircraft, sets its altitude, reads it again and prints both.
using System;
using System.Threading;
using EVDERIA.SimConnect;

namespace Example
{
/// <summary>
/// Read whole by one request: each field is filled from the simulation variable and unit named in
/// its DataItem.
/// </summary>
[DataStruct]
public class UserAircraft
{
  [DataItem("TITLE")]
  public string Title;
  [DataItem("PLANE LATITUDE", "degrees")]
  public double Latitude;
  [DataItem("PLANE LONGITUDE", "degrees")]
  public double Longitude;
  [DataItem("PLANE ALTITUDE", "feet")]
  public double Altitude;
}

/// <summary>
/// Carries only PLANE ALTITUDE, so writing it changes that one variable and leaves the title and
/// position as they were.
/// </summary>
[DataStruct]
public class Altitude
{
  [DataItem("PLANE ALTITUDE", "feet")]
  public double Feet;
}

public enum Requests
{
  Before,
  After
}

public static class Program
{
  public static int Main()
  {
    if (!SimConnect.LocalExists())
    {
      Console.WriteLine("No simulator found in the registry: start it, or stubs/SimServer, first.");
      return 1;
    }
    AutoResetEvent opened = new AutoResetEvent(false);
    // Auto-reset, so each successful WaitOne consumes the signal and the same event can wait again
    // for the second answer.
    AutoResetEvent received = new AutoResetEvent(false);
    UserAircraft aircraft = null;
    SimConnect sc = new SimConnect();
    sc.OnRecvOpen += ( s, d ) => opened.Set();
    sc.OnRecvSimobjectData += ( s, d ) =>
    {
      aircraft = (UserAircraft)d.dwData;
      received.Set();
    };
    sc.Open("Example", "", 0);
    if (!opened.WaitOne(5000))
      return 1;
    sc.RequestDataOnUserSimObject(Requests.Before, typeof(UserAircraft));
    received.WaitOne(5000);
    Print("before", aircraft);
    sc.SetDataOnUserSimObject(new Altitude { Feet = aircraft.Altitude + 1000 });
    // The handler does not look at the request ID, so Before and After answers both land in the
    // same aircraft variable and the second replaces the first.
    sc.RequestDataOnUserSimObject(Requests.After, typeof(UserAircraft));
    received.WaitOne(5000);
    Print("after", aircraft);
    sc.Close();
    return 0;
  }

  private static void Print( string when, UserAircraft a )
  {
    Console.WriteLine("{0}: {1} at {2}, {3}, {4} ft", when, a.Title, a.Latitude, a.Longitude, a.Altitude);
  }
}
}
