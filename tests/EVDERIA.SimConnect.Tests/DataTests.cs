/*
 * Exercises reading and writing simulation variables through SimConnect against a StandIn server:
 * each test connects, hooks a Waiter to a receive event, issues set or request calls, and asserts
 * on the next answer the Waiter yields. The DataStruct classes at the top describe record layouts;
 * the well-formed ones are used by set and request calls without an explicit
 * RegisterDataDefinition, while NotAStruct, TwoItems, MixedIndex and OddString exist only to be
 * refused in RegistrationRefusesMalformedClasses. Next waits for the next handler call and
 * Quiet(ms) checks that nothing arrives for that many milliseconds, so the order of calls and
 * waits matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace EVDERIA.SimConnect.Tests
{
  public enum Gear
  {
    Up,
    Down
  }

  [DataStruct]
  public class Altitude
  {
    [DataItem("PLANE ALTITUDE", "feet")]
    public double Value;
  }

  [DataStruct]
  public class Position
  {
    [DataItem("PLANE LATITUDE", "degrees")]
    public double Latitude;
    [DataItem("PLANE LONGITUDE", "degrees")]
    public double Longitude;
  }

  /// <summary>
  /// Mixes every kind of field the round trip covers: a variable string (TITLE with no size), a
  /// 32-character sized string, a double, a bool, an enum read with the "enum" unit, a whole
  /// SIMCONNECT_DATA_LATLONALT struct, and a nested DataStruct under the item name "position".
  /// </summary>
  [DataStruct]
  public class Aircraft
  {
    [DataItem("TITLE")]
    public string Title;
    [DataItem("ATC ID", 32)]
    public string AtcId;
    [DataItem("PLANE ALTITUDE", "feet")]
    public double Altitude;
    [DataItem("SIM ON GROUND", "bool")]
    public bool OnGround;
    [DataItem("GEAR HANDLE POSITION", "enum")]
    public Gear Gear;
    [DataItem("STRUCT LATLONALT")]
    public SIMCONNECT_DATA_LATLONALT Where;
    [DataItem("position")]
    public Position Position;
  }

  /// <summary>
  /// A variable-length string followed by an int; the int lands after however many bytes the string
  /// took, so a wrong string length on write or read shows up as a wrong Count.
  /// </summary>
  [DataStruct]
  public class TitleThenCount
  {
    [DataItem("TITLE")]
    public string Title;
    [DataItem("NUMBER OF ENGINES", "number")]
    public int Count;
  }

  /// <summary>
  /// Has a DataItem but no DataStruct attribute, so registration must refuse it.
  /// </summary>
  public class NotAStruct
  {
    [DataItem("TITLE")]
    public string Title;
  }

  /// <summary>
  /// A second DataItemAttribute subclass; putting it beside DataItem on one field gives that field
  /// two item attributes, which registration refuses.
  /// </summary>
  public class OtherItemAttribute : DataItemAttribute
  {
    public OtherItemAttribute() : base("OTHER")
    {
    }
  }

  [DataStruct]
  public class TwoItems
  {
    [DataItem("PLANE ALTITUDE", "feet")]
    [OtherItem]
    public double Value;
  }

  /// <summary>
  /// Only the first field sets ItemIndex, which registration refuses as a mixed use of the index.
  /// </summary>
  [DataStruct]
  public class MixedIndex
  {
    [DataItem("PLANE ALTITUDE", "feet", ItemIndex = 0)]
    public double First;
    [DataItem("PLANE LATITUDE", "degrees")]
    public double Second;
  }

  /// <summary>
  /// A string sized 100 is refused with the unknown-data-type message.
  /// </summary>
  [DataStruct]
  public class OddString
  {
    [DataItem("TITLE", 100)]
    public string Title;
  }

  public class DataTests
  {
    /// <summary>
    /// Builds an init position at the given latitude with fixed longitude, altitude, heading and
    /// airspeed; used both to place AI objects and to move the user aircraft.
    /// </summary>
    private static SIMCONNECT_DATA_INITPOSITION At( double latitude )
    {
      return new SIMCONNECT_DATA_INITPOSITION { Latitude = latitude, Longitude = -122.3, Altitude = 1500, Heading = 90, Airspeed = 120 };
    }

    [Fact]
    public void ReadsSetVariablesIntoTheGivenOrANewInstance()
    {
      using (StandIn si = new StandIn())
      {
        SimConnect sc = si.Connect();
        Waiter<SIMCONNECT_RECV_SIMOBJECT_DATA> data = new Waiter<SIMCONNECT_RECV_SIMOBJECT_DATA>();
        sc.OnRecvSimobjectData += ( s, d ) => data.Add(d);
        sc.SetDataOnUserSimObject(new Aircraft
        {
          Title = "Tëst Plane", AtcId = "N42", Altitude = 1234.5, OnGround = true, Gear = Gear.Down,
          Where = new SIMCONNECT_DATA_LATLONALT { Latitude = 1, Longitude = 2, Altitude = 3 },
          Position = new Position { Latitude = 10, Longitude = 20 }
        });
        Aircraft given = new Aircraft();
        sc.RequestDataOnUserSimObject(Req.One, given);
        // Passing an instance makes the reply fill and hand back that very object.
        Assert.Same(given, data.Next().dwData);
        // Passing a type instead makes the reply carry a newly created Aircraft, which the loop
        // below checks holds the same values.
        sc.RequestDataOnSimObject(Req.Two, SimConnect.USER_SIMOBJECT, typeof(Aircraft));
        Aircraft fresh = (Aircraft)data.Next().dwData;
        Assert.NotSame(given, fresh);
        foreach (Aircraft a in new Aircraft[] { given, fresh })
        {
          Assert.Equal("Tëst Plane", a.Title);
          Assert.Equal("N42", a.AtcId);
          Assert.Equal(1234.5, a.Altitude);
          Assert.True(a.OnGround);
          Assert.Equal(Gear.Down, a.Gear);
          Assert.Equal(new double[] { 1, 2, 3 }, new double[] { a.Where.Latitude, a.Where.Longitude, a.Where.Altitude });
          Assert.Equal(20, a.Position.Longitude);
        }
      }
    }

    [Fact]
    public void SendsPeriodicDataOnlyWhenChangedAndStopsOnNever()
    {
      using (StandIn si = new StandIn())
      {
        SimConnect sc = si.Connect();
        Waiter<SIMCONNECT_RECV_SIMOBJECT_DATA> data = new Waiter<SIMCONNECT_RECV_SIMOBJECT_DATA>();
        sc.OnRecvSimobjectData += ( s, d ) => data.Add(d);
        // CHANGED with a SECOND period sends the current value once, then again only when it
        // differs.
        sc.RequestDataOnUserSimObject(Req.One, SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, typeof(Altitude));
        // 433 is the altitude the server reports before anything has been set.
        Assert.Equal(433, ((Altitude)data.Next().dwData).Value);
        // 1500 ms spans more than one period, so an unconditional per-second send would have
        // arrived by now.
        Assert.True(data.Quiet(1500));
        sc.SetDataOnUserSimObject(new Altitude { Value = 5000 });
        Assert.Equal(5000, ((Altitude)data.Next().dwData).Value);
        // Re-requesting the same request ID with NEVER stops it, so the change to 6000 must then
        // produce nothing.
        sc.RequestDataOnUserSimObject(Req.One, SIMCONNECT_PERIOD.NEVER, typeof(Altitude));
        sc.SetDataOnUserSimObject(new Altitude { Value = 6000 });
        Assert.True(data.Quiet(1500));
      }
    }

    [Fact]
    public void ReadsAllObjectsOfAType()
    {
      using (StandIn si = new StandIn())
      {
        SimConnect sc = si.Connect();
        Waiter<SIMCONNECT_RECV_ASSIGNED_OBJECT_ID> assigned = new Waiter<SIMCONNECT_RECV_ASSIGNED_OBJECT_ID>();
        Waiter<SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE> data = new Waiter<SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE>();
        sc.OnRecvAssignedObjectId += ( s, d ) => assigned.Add(d);
        sc.OnRecvSimobjectDataBytype += ( s, d ) => data.Add(d);
        // Three AI objects are created; the loop below waits for all three object IDs so the type
        // query sees them.
        sc.AICreateNonATCAircraft("AI One", "N1", At(47.5), Req.One);
        sc.AICreateParkedATCAircraft("AI Two", "N2", "KSEA", Req.Two);
        sc.AICreateSimulatedObject("Truck", At(47.6), Req.Three);
        for (int i = 0; i < 3; i++)
          assigned.Next();
        // Radius 10000 with type AIRCRAFT: the user aircraft and the two AI aircraft match while
        // the simulated Truck does not, giving three entries.
        sc.RequestDataOnSimObjectType(Req.One, 10000, SIMCONNECT_SIMOBJECT_TYPE.AIRCRAFT, typeof(TitleThenCount));
        List<string> titles = new List<string>();
        for (uint i = 1; i <= 3; i++)
        {
          SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE d = data.Next();
          // Entries are numbered from 1 and each carries the total, here 1 of 3, 2 of 3, 3 of 3.
          Assert.Equal(new uint[] { i, 3 }, new uint[] { d.dwentrynumber, d.dwoutof });
          titles.Add(((TitleThenCount)d.dwData).Title);
        }
        // The user aircraft comes first, then the AI aircraft in creation order.
        Assert.Equal(new string[] { "Stand-in Aircraft", "AI One", "AI Two" }, titles);
        sc.RequestDataOnSimObjectType(Req.Two, 10000, SIMCONNECT_SIMOBJECT_TYPE.HELICOPTER, typeof(TitleThenCount));
        // With no helicopters a single reply still arrives, with dwoutof 0 and no data object.
        SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE none = data.Next();
        Assert.Equal(0u, none.dwoutof);
        Assert.Null(none.dwData);
      }
    }

    [Fact]
    public void PlacesAnObjectAndGivesItWaypoints()
    {
      using (StandIn si = new StandIn())
      {
        SimConnect sc = si.Connect();
        Waiter<SIMCONNECT_RECV_SIMOBJECT_DATA> data = new Waiter<SIMCONNECT_RECV_SIMOBJECT_DATA>();
        sc.OnRecvSimobjectData += ( s, d ) => data.Add(d);
        // Writing an init position moves the user aircraft; reading Position back shows the new
        // latitude 47.7.
        sc.SetDataOnUserSimObject(At(47.7));
        sc.RequestDataOnUserSimObject(Req.One, typeof(Position));
        Assert.Equal(47.7, ((Position)data.Next().dwData).Latitude);
        SIMCONNECT_DATA_WAYPOINT[] route =
        {
          new SIMCONNECT_DATA_WAYPOINT { Latitude = 47.5, Longitude = -122.3, Altitude = 2000, ktsSpeed = 150 },
          new SIMCONNECT_DATA_WAYPOINT { Latitude = 47.9, Longitude = -122.2, Altitude = 3000, ktsSpeed = 160 }
        };
        sc.SetDataOnSimObject(SimConnect.USER_SIMOBJECT, route);
        // Two waypoints of 44 bytes each give count=2 and 2 × 44 = 88 bytes of data.
        si.WaitLog("SetDataOnSimObject define=2 object=0 flags=0 count=2 unitsize=44 data=88 bytes");
        // Any IEnumerable is accepted: the filter keeps only the 3000-foot waypoint, so count=1
        // and 44 bytes.
        sc.SetDataOnSimObject(SimConnect.USER_SIMOBJECT, route.Where(w => w.Altitude > 2000));
        si.WaitLog("SetDataOnSimObject define=2 object=0 flags=0 count=1 unitsize=44 data=44 bytes");
        // An empty sequence throws on the client with the message checked next.
        SimConnect.SimConnectException e = Assert.Throws<SimConnect.SimConnectException>(() => sc.SetDataOnUserSimObject(new List<SIMCONNECT_DATA_WAYPOINT>()));
        Assert.Equal("IEnumerable list is empty", e.Message);
      }
    }

    [Fact]
    public void CreatesAndRemovesAIObjects()
    {
      using (StandIn si = new StandIn())
      {
        SimConnect sc = si.Connect();
        Waiter<SIMCONNECT_RECV_ASSIGNED_OBJECT_ID> assigned = new Waiter<SIMCONNECT_RECV_ASSIGNED_OBJECT_ID>();
        Waiter<SIMCONNECT_RECV_SIMOBJECT_DATA> data = new Waiter<SIMCONNECT_RECV_SIMOBJECT_DATA>();
        Waiter<SIMCONNECT_RECV_EXCEPTION> exceptions = new Waiter<SIMCONNECT_RECV_EXCEPTION>();
        sc.OnRecvAssignedObjectId += ( s, d ) => assigned.Add(d);
        sc.OnRecvSimobjectData += ( s, d ) => data.Add(d);
        sc.OnRecvException += ( s, d ) => exceptions.Add(d);
        // The enroute aircraft is requested first under Req.Two and its assigned ID is expected
        // first, so replies follow the order of the create calls, not the request IDs.
        sc.AICreateEnrouteATCAircraft("Airliner", "N3", 42, "plan.pln", 0, false, Req.Two);
        sc.AICreateNonATCAircraft("Glider", "N4", At(47.25), Req.One);
        Assert.Equal(2u, assigned.Next().dwRequestID);
        SIMCONNECT_RECV_ASSIGNED_OBJECT_ID created = assigned.Next();
        Assert.Equal(1u, created.dwRequestID);
        sc.RequestDataOnSimObject(Req.One, created.dwObjectID, typeof(Position));
        SIMCONNECT_RECV_SIMOBJECT_DATA d1 = data.Next();
        Assert.Equal(created.dwObjectID, d1.dwObjectID);
        Assert.Equal(47.25, ((Position)d1.dwData).Latitude);
        // Flight plan change, release and removal all target the Glider created under Req.One.
        sc.AISetAircraftFlightPlan(created.dwObjectID, "other.pln", Req.One);
        sc.AIReleaseControl(created.dwObjectID, Req.One);
        sc.AIRemoveObject(created.dwObjectID, Req.One);
        // The object no longer exists, so this request is answered by an exception whose dwIndex
        // is 3.
        sc.RequestDataOnSimObject(Req.One, created.dwObjectID, typeof(Position));
        Assert.Equal(3u, exceptions.Next().dwIndex);
        // The log line confirms the flight plan call reached the server with the object ID and the
        // quoted plan name.
        si.WaitLog("AISetAircraftFlightPlan object=" + created.dwObjectID + " plan=\"other.pln\"");
      }
    }

    [Fact]
    public void RegistrationRefusesMalformedClasses()
    {
      using (StandIn si = new StandIn())
      {
        SimConnect sc = si.Connect();
        // Each row pairs a class name in this namespace with the exact message its registration
        // must throw.
        string[,] refused =
        {
          { "NotAStruct", "Attempt to register a data structure that is not tagged with the DataStruct attribute" },
          { "TwoItems", "Only 1 DataItemAttribute/ClientDataItemAttribute allowed per field" },
          { "MixedIndex", "Invalid use of the itemIndex in a data structure" },
          { "OddString", "Unknown data type in data structure registration" }
        };
        for (int i = 0; i < refused.GetLength(0); i++)
        {
          // Type.GetType with a namespace-qualified name finds these classes because they sit in
          // the calling assembly.
          Type t = Type.GetType("EVDERIA.SimConnect.Tests." + refused[i, 0]);
          Assert.Equal(refused[i, 1], Assert.Throws<SimConnect.SimConnectException>(() => sc.RegisterDataDefinition(t)).Message);
        }
        // A well-formed type registers once; the second attempt is refused.
        sc.RegisterDataDefinition(typeof(Altitude));
        Assert.Equal("Attempt to register a datatype more than once", Assert.Throws<SimConnect.SimConnectException>(() => sc.RegisterDataDefinition(typeof(Altitude))).Message);
      }
    }

    [Fact]
    public void VariableStringsOfAnyLengthSurviveASetAndRead()
    {
      using (StandIn si = new StandIn())
      {
        SimConnect sc = si.Connect();
        Waiter<SIMCONNECT_RECV_SIMOBJECT_DATA> data = new Waiter<SIMCONNECT_RECV_SIMOBJECT_DATA>();
        sc.OnRecvSimobjectData += ( s, d ) => data.Add(d);
        // n = -1: a null string is sent as an empty one
        for (int n = -1; n <= 8; n++)
        {
          string title = (n < 0) ? null : new string('x', n);
          // Count follows the string, so its check catches any misplaced read after strings of 0
          // to 8 characters.
          sc.SetDataOnUserSimObject(new TitleThenCount { Title = title, Count = n + 100 });
          sc.RequestDataOnUserSimObject(Req.One, typeof(TitleThenCount));
          TitleThenCount read = (TitleThenCount)data.Next().dwData;
          Assert.Equal(title ?? "", read.Title);
          Assert.Equal(n + 100, read.Count);
        }
      }
    }
  }
}
