/*
 * Checks weather and facility calls against a StandIn server: observations set as METAR text and
 * read back by station, nearest station or interpolation, created stations and thermals, cloud
 * state, weather mode events and facility lists. Failures are checked only by the dwException code
 * each call is answered with.
 */
using System;
using Xunit;

namespace EVDERIA.SimConnect.Tests
{
  public class WeatherTests
  {
    /// <summary>
    /// The only observation set in these tests, expected back verbatim from every kind of request.
    /// </summary>
    private const string Metar = "KSEA 141953Z 17008KT 10SM FEW015 SCT025 08/05 A2992";

    [Fact]
    public void ObservationsAreServedAtTheirStationAndTheNearestOne()
    {
      using (StandIn si = new StandIn())
      {
        SimConnect sc = si.Connect();
        Waiter<SIMCONNECT_RECV_WEATHER_OBSERVATION> observations = new Waiter<SIMCONNECT_RECV_WEATHER_OBSERVATION>();
        Waiter<SIMCONNECT_RECV_EXCEPTION> exceptions = new Waiter<SIMCONNECT_RECV_EXCEPTION>();
        sc.OnRecvWeatherObservation += ( s, d ) => observations.Add(d);
        sc.OnRecvException += ( s, d ) => exceptions.Add(d);
        // Before any observation is set, asking for KSEA is answered by exception code 15.
        sc.WeatherRequestObservationAtStation(Req.One, "KSEA");
        Assert.Equal(15u, exceptions.Next().dwException);
        sc.WeatherSetObservation(0, Metar);
        sc.WeatherRequestObservationAtStation(Req.One, "KSEA");
        // The nearest-station and interpolated requests also return this METAR, so all three
        // replies carry it with IDs 1 to 3 in order.
        sc.WeatherRequestObservationAtNearestStation(Req.Two, 47.53f, -122.30f);
        sc.WeatherRequestInterpolatedObservation(Req.Three, 47.9f, -122.28f, 100);
        for (uint i = 1; i <= 3; i++)
        {
          SIMCONNECT_RECV_WEATHER_OBSERVATION o = observations.Next();
          Assert.Equal(new object[] { i, Metar }, new object[] { o.dwRequestID, o.szMetar });
        }
        // KBFI has no observation and gets code 15 again.
        sc.WeatherRequestObservationAtStation(Req.One, "KBFI");
        Assert.Equal(15u, exceptions.Next().dwException);
        // A METAR for a station code the server does not know is refused with code 14.
        sc.WeatherSetObservation(0, "XXXX 141953Z 00000KT");
        Assert.Equal(14u, exceptions.Next().dwException);
      }
    }

    [Fact]
    public void CreatedStationsServeObservationsUntilRemoved()
    {
      using (StandIn si = new StandIn())
      {
        SimConnect sc = si.Connect();
        Waiter<SIMCONNECT_RECV_WEATHER_OBSERVATION> observations = new Waiter<SIMCONNECT_RECV_WEATHER_OBSERVATION>();
        Waiter<SIMCONNECT_RECV_EXCEPTION> exceptions = new Waiter<SIMCONNECT_RECV_EXCEPTION>();
        sc.OnRecvWeatherObservation += ( s, d ) => observations.Add(d);
        sc.OnRecvException += ( s, d ) => exceptions.Add(d);
        sc.WeatherCreateStation(Req.One, "XTST", "Test field", 48.5f, -121.0f, 100);
        // The new station serves its observation to a nearest-station query made close to it.
        sc.WeatherSetObservation(0, "XTST 141953Z 27010KT OVC008");
        sc.WeatherRequestObservationAtNearestStation(Req.Two, 48.4f, -121.1f);
        Assert.Equal("XTST 141953Z 27010KT OVC008", observations.Next().szMetar);
        sc.WeatherRemoveStation(Req.One, "XTST");
        // Removing the same station twice makes the second call fail with code 17.
        sc.WeatherRemoveStation(Req.One, "XTST");
        Assert.Equal(17u, exceptions.Next().dwException);
      }
    }

    [Fact]
    public void CloudsModesAndThermalsFollowTheWeather()
    {
      using (StandIn si = new StandIn())
      {
        SimConnect sc = si.Connect();
        Waiter<SIMCONNECT_RECV_CLOUD_STATE> clouds = new Waiter<SIMCONNECT_RECV_CLOUD_STATE>();
        Waiter<SIMCONNECT_RECV_EVENT_WEATHER_MODE> modes = new Waiter<SIMCONNECT_RECV_EVENT_WEATHER_MODE>();
        Waiter<SIMCONNECT_RECV_ASSIGNED_OBJECT_ID> assigned = new Waiter<SIMCONNECT_RECV_ASSIGNED_OBJECT_ID>();
        Waiter<SIMCONNECT_RECV_EXCEPTION> exceptions = new Waiter<SIMCONNECT_RECV_EXCEPTION>();
        sc.OnRecvCloudState += ( s, d ) => clouds.Add(d);
        sc.OnRecvEventWeatherMode += ( s, d ) => modes.Add(d);
        sc.OnRecvAssignedObjectId += ( s, d ) => assigned.Add(d);
        sc.OnRecvException += ( s, d ) => exceptions.Add(d);
        sc.WeatherSetObservation(0, Metar);
        sc.WeatherRequestCloudState(Req.One, 47.4f, -122.4f, 0, 47.5f, -122.2f, 3000);
        SIMCONNECT_RECV_CLOUD_STATE cloud = clouds.Next();
        // The requested box comes back as 4096 bytes, all equal to 96, once the METAR is set.
        Assert.Equal(4096, cloud.rgData.Length);
        Assert.All(cloud.rgData, b => Assert.Equal(96, b));
        sc.SubscribeToSystemEvent(Req.One, "WeatherModeChanged");
        sc.WeatherSetModeGlobal();
        sc.WeatherSetModeTheme("Fair weather");
        // Global mode then a theme raise WeatherModeChanged twice, with dwData 3 and then 0.
        Assert.Equal(new uint[] { 3, 0 }, new uint[] { modes.Next().dwData, modes.Next().dwData });
        sc.WeatherCreateThermal(Req.Two, 47.5f, -122.3f, 500, 1000, 2000);
        SIMCONNECT_RECV_ASSIGNED_OBJECT_ID thermal = assigned.Next();
        Assert.Equal(2u, thermal.dwRequestID);
        // The thermal's assigned object ID identifies it for removal; removing the same ID a
        // second time is answered by code 3.
        sc.WeatherRemoveThermal((Req)thermal.dwObjectID);
        sc.WeatherRemoveThermal((Req)thermal.dwObjectID);
        Assert.Equal(3u, exceptions.Next().dwException);
      }
    }

    [Fact]
    public void FacilityListsCarryTheirOwnFields()
    {
      using (StandIn si = new StandIn())
      {
        SimConnect sc = si.Connect();
        Waiter<SIMCONNECT_RECV_AIRPORT_LIST> airports = new Waiter<SIMCONNECT_RECV_AIRPORT_LIST>();
        Waiter<SIMCONNECT_RECV_VOR_LIST> vors = new Waiter<SIMCONNECT_RECV_VOR_LIST>();
        Waiter<SIMCONNECT_RECV_NDB_LIST> ndbs = new Waiter<SIMCONNECT_RECV_NDB_LIST>();
        Waiter<SIMCONNECT_RECV_WAYPOINT_LIST> waypoints = new Waiter<SIMCONNECT_RECV_WAYPOINT_LIST>();
        sc.OnRecvAirportList += ( s, d ) => airports.Add(d);
        sc.OnRecvVorList += ( s, d ) => vors.Add(d);
        sc.OnRecvNdbList += ( s, d ) => ndbs.Add(d);
        sc.OnRecvWaypointList += ( s, d ) => waypoints.Add(d);
        sc.RequestFacilitiesList(SIMCONNECT_FACILITY_LIST_TYPE.VOR, Req.One);
        sc.RequestFacilitiesList(SIMCONNECT_FACILITY_LIST_TYPE.NDB, Req.Two);
        sc.RequestFacilitiesList(SIMCONNECT_FACILITY_LIST_TYPE.WAYPOINT, Req.Three);
        // The three list requests and the airport subscription each get one reply; waits below go
        // by reply type, so their arrival order does not matter.
        sc.SubscribeToFacilities(SIMCONNECT_FACILITY_LIST_TYPE.AIRPORT, Req.Two);
        SIMCONNECT_DATA_FACILITY_VOR[] vor = vors.Next().rgData;
        // The ILS entry ISNQ carries localizer and glide slope fields, while SEA's flags are
        // exactly nav signal and DME.
        SIMCONNECT_DATA_FACILITY_VOR ils = Array.Find(vor, v => v.Icao == "ISNQ");
        Assert.Equal(SIMCONNECT_VOR_FLAGS.HAS_NAV_SIGNAL | SIMCONNECT_VOR_FLAGS.HAS_DME, Array.Find(vor, v => v.Icao == "SEA").Flags);
        Assert.True(ils.Flags.HasFlag(SIMCONNECT_VOR_FLAGS.HAS_LOCALIZER | SIMCONNECT_VOR_FLAGS.HAS_GLIDE_SLOPE));
        Assert.Equal(new double[] { 110300000, 163, 47.463, 3 }, new double[] { ils.fFrequency, ils.fLocalizer, ils.GlideLat, ils.fGlideSlopeAngle });
        Assert.Equal(362000u, Array.Find(ndbs.Next().rgData, n => n.Icao == "BF").fFrequency);
        Assert.Equal(15.5f, Array.Find(waypoints.Next().rgData, w => w.Icao == "ALKIA").fMagVar);
        SIMCONNECT_RECV_AIRPORT_LIST list = airports.Next();
        // The subscription reply uses request ID 2 and holds four airports, with rgData sized to
        // dwArraySize.
        Assert.Equal(new uint[] { 2, 4, 4 }, new uint[] { list.dwRequestID, list.dwArraySize, (uint)list.rgData.Length });
        Assert.Equal(47.449, Array.Find(list.rgData, a => a.Icao == "KSEA").Latitude);
        sc.UnsubscribeToFacilities(SIMCONNECT_FACILITY_LIST_TYPE.AIRPORT);
        // Unsubscribing has no reply, so the server log confirms the call arrived with the list
        // type it was given.
        si.WaitLog("UnsubscribeToFacilities type=0");
      }
    }
  }
}
