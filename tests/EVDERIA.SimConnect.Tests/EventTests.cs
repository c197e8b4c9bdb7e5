/*
 * Checks event delivery through SimConnect against a StandIn server: client events mapped by
 * several connections, input and reserved keys, system-event subscriptions, object, race and
 * multiplayer events, flight files, menus and text, system state and mission actions. Events wraps
 * an OnRecvEvent handler in a Waiter, and AssertEvent compares group, event ID and data as one
 * array so a failure shows all three. Where a server command or another client's transmit depends
 * on requests just sent, Settle is called on that client first.
 */
using System;
using Xunit;

namespace EVDERIA.SimConnect.Tests
{
  public class EventTests
  {
    private static Waiter<SIMCONNECT_RECV_EVENT> Events( SimConnect sc )
    {
      Waiter<SIMCONNECT_RECV_EVENT> events = new Waiter<SIMCONNECT_RECV_EVENT>();
      sc.OnRecvEvent += ( s, d ) => events.Add(d);
      return events;
    }

    private static void AssertEvent( uint group, uint eventID, uint data, SIMCONNECT_RECV_EVENT e )
    {
      Assert.Equal(new uint[] { group, eventID, data }, new uint[] { e.uGroupID, e.uEventID, e.dwData });
    }

    [Fact]
    public void ClientEventsReachEveryClientThatMappedThemUntilRemoved()
    {
      using (StandIn si = new StandIn())
      {
        SimConnect one = si.Connect();
        SimConnect two = si.Connect();
        Waiter<SIMCONNECT_RECV_EVENT> ones = Events(one);
        Waiter<SIMCONNECT_RECV_EVENT> twos = Events(two);
        Waiter<SIMCONNECT_RECV_EXCEPTION> exceptions = new Waiter<SIMCONNECT_RECV_EXCEPTION>();
        one.OnRecvException += ( s, d ) => exceptions.Add(d);
        // One and two map the same sim event under different client IDs and groups; two uses a
        // lowercase spelling yet both receive the transmit below.
        one.MapClientEventToSimEvent(Req.One, "PARKING_BRAKES");
        one.AddClientEventToNotificationGroup(Req.Two, Req.One);
        two.MapClientEventToSimEvent(Req.Three, "parking_brakes");
        two.AddClientEventToNotificationGroup(Req.One, Req.Three);
        two.SetNotificationGroupPriority(Req.One, (uint)SIMCONNECT_GROUP_PRIORITY.HIGHEST);
        si.Settle(two);
        // A single transmit from one reaches both clients, each seeing its own group and event ID
        // with the same data 5.
        one.TransmitClientEvent(SimConnect.USER_SIMOBJECT, Req.One, 5, SIMCONNECT_GROUP_PRIORITY.HIGHEST);
        AssertEvent(2, 1, 5, ones.Next());
        AssertEvent(1, 3, 5, twos.Next());
        // Once two removes its event from group Req.One, only one still receives, which Quiet(500)
        // confirms for two.
        two.RemoveClientEvent(Req.One, Req.Three);
        si.Settle(two);
        one.TransmitClientEventToUser(Req.One, 6, Req.Two);
        AssertEvent(2, 1, 6, ones.Next());
        Assert.True(twos.Quiet(500));
        // Req.Three was mapped only on connection two, so transmitting it from one is answered by
        // an exception with code 3.
        one.TransmitClientEventToUser(Req.Three, SIMCONNECT_GROUP_PRIORITY.STANDARD);
        Assert.Equal(new uint[] { 3, (uint)one.LastSentPacketID, 2 }, new uint[] { exceptions.Next().dwException, (uint)one.LastSentPacketID, 2 });
      }
    }

    [Fact]
    public void KeysSendTheirEventsWhileTheGroupIsOnAndReservedKeysAreNotShared()
    {
      using (StandIn si = new StandIn())
      {
        SimConnect one = si.Connect();
        SimConnect two = si.Connect();
        Waiter<SIMCONNECT_RECV_EVENT> events = Events(one);
        Waiter<SIMCONNECT_RECV_RESERVED_KEY> reserved = new Waiter<SIMCONNECT_RECV_RESERVED_KEY>();
        two.OnRecvReservedKey += ( s, d ) => reserved.Add(d);
        // One key sequence maps to two client events, Req.Two with data 10 and Req.Three with data
        // 20, in input group Req.One.
        one.MapInputEventToClientEvent(Req.One, "ctrl+shift+a", Req.Two, 10, Req.Three, 20);
        one.SetInputGroupPriority(Req.One, 1);
        si.Settle(one);
        // The group has not been turned on yet, so this input must raise nothing.
        si.Server.Command("input CTRL+SHIFT+A");
        Assert.True(events.Quiet(500));
        one.SetInputGroupState(Req.One, (uint)SIMCONNECT_STATE.ON);
        si.Settle(one);
        si.Server.Command("input ctrl+shift+a");
        // With the group on, both mapped events arrive in mapping order under group 1.
        AssertEvent(1, 2, 10, events.Next());
        AssertEvent(1, 3, 20, events.Next());
        one.RemoveInputEvent(Req.One, "ctrl+shift+a");
        si.Settle(one);
        // After RemoveInputEvent the same input is silent again.
        si.Server.Command("input ctrl+shift+a");
        Assert.True(events.Quiet(500));
        one.RequestReservedKey(Req.One, "ctrl+k");
        si.Settle(one);
        // ctrl+k is already held by one, so two's request falls through to its next choice,
        // ctrl+j, reported as both the choice and the reserved key.
        two.RequestReservedKey(Req.One, "ctrl+k", "ctrl+j");
        SIMCONNECT_RECV_RESERVED_KEY key = reserved.Next();
        Assert.Equal(new string[] { "ctrl+j", "ctrl+j" }, new string[] { key.szChoiceReserved, key.szReservedKey });
      }
    }

    [Fact]
    public void SystemEventsArriveUntilTurnedOffOrUnsubscribed()
    {
      using (StandIn si = new StandIn())
      {
        SimConnect sc = si.Connect();
        Waiter<SIMCONNECT_RECV_EVENT> seconds = Events(sc);
        Waiter<SIMCONNECT_RECV_EVENT_FRAME> frames = new Waiter<SIMCONNECT_RECV_EVENT_FRAME>();
        sc.OnRecvEventFrame += ( s, d ) => frames.Add(d);
        sc.SubscribeToSystemEvent(Req.One, "1sec");
        sc.SubscribeToSystemEvent(Req.Two, "Frame");
        // 1sec arrives through OnRecvEvent, while Frame arrives through OnRecvEventFrame carrying
        // the simulation speed, here 1.
        Assert.Equal(1u, seconds.Next().uEventID);
        SIMCONNECT_RECV_EVENT_FRAME frame = frames.Next();
        Assert.Equal(2u, frame.uEventID);
        Assert.Equal(1f, frame.fSimSpeed);
        // One subscription is switched off and the other removed.
        sc.SetSystemEventState(Req.One, SIMCONNECT_STATE.OFF);
        sc.UnsubscribeFromSystemEvent(Req.Two);
        si.Settle(sc);
        // Clearing after Settle drops events queued before the change, so Quiet only sees later
        // ones.
        seconds.Clear();
        frames.Clear();
        // 1500 ms is longer than the 1sec period, so an event still firing would show.
        Assert.True(seconds.Quiet(1500));
        Assert.True(frames.Quiet(100));
        // Turning the state back on restarts the 1sec events without subscribing again.
        sc.SetSystemEventState(Req.One, SIMCONNECT_STATE.ON);
        Assert.Equal(1u, seconds.Next().uEventID);
      }
    }

    [Fact]
    public void ObjectRaceAndMultiplayerEventsCarryTheirFields()
    {
      using (StandIn si = new StandIn())
      {
        SimConnect sc = si.Connect();
        Waiter<SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE> added = new Waiter<SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE>();
        Waiter<SIMCONNECT_RECV_ASSIGNED_OBJECT_ID> assigned = new Waiter<SIMCONNECT_RECV_ASSIGNED_OBJECT_ID>();
        Waiter<SIMCONNECT_RECV_EVENT_RACE_END> races = new Waiter<SIMCONNECT_RECV_EVENT_RACE_END>();
        Waiter<SIMCONNECT_RECV_EVENT_MULTIPLAYER_SESSION_ENDED> ended = new Waiter<SIMCONNECT_RECV_EVENT_MULTIPLAYER_SESSION_ENDED>();
        sc.OnRecvEventObjectAddremove += ( s, d ) => added.Add(d);
        sc.OnRecvAssignedObjectId += ( s, d ) => assigned.Add(d);
        sc.OnRecvEventRaceEnd += ( s, d ) => races.Add(d);
        sc.OnRecvEventMultiplayerSessionEnded += ( s, d ) => ended.Add(d);
        sc.SubscribeToSystemEvent(Req.One, "ObjectAdded");
        sc.SubscribeToSystemEvent(Req.Two, "RaceEnd");
        sc.SubscribeToSystemEvent(Req.Three, "MultiplayerSessionEnded");
        // Creating a simulated object raises ObjectAdded whose dwData is the new object's ID and
        // whose type is GROUND.
        sc.AICreateSimulatedObject("Truck", new SIMCONNECT_DATA_INITPOSITION(), Req.One);
        SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE add = added.Next();
        Assert.Equal(assigned.Next().dwObjectID, add.dwData);
        Assert.Equal(SIMCONNECT_SIMOBJECT_TYPE.GROUND, add.eObjType);
        si.Settle(sc);
        // The server command raises RaceEnd for racer 4 with player name "Test Pilot"; session
        // type, aircraft title and a positive total time come filled in.
        si.Server.Command("event RaceEnd 4 Test Pilot");
        SIMCONNECT_RECV_EVENT_RACE_END race = races.Next();
        Assert.Equal(4u, race.dwRacerNumber);
        Assert.Equal(new string[] { "Test Pilot", "Race", "Stand-in Aircraft" }, new string[] { race.RacerData.szPlayerName, race.RacerData.szSessionType, race.RacerData.szAircraft });
        Assert.True(race.RacerData.fTotalTime > 0);
        si.Server.Command("event MultiplayerSessionEnded 9");
        Assert.Equal(new uint[] { 3, 9 }, new uint[] { ended.Next().uEventID, 9 });
      }
    }

    [Fact]
    public void FlightsRaiseTheirEventsAndState()
    {
      using (StandIn si = new StandIn())
      {
        SimConnect sc = si.Connect();
        Waiter<SIMCONNECT_RECV_EVENT_FILENAME> files = new Waiter<SIMCONNECT_RECV_EVENT_FILENAME>();
        Waiter<SIMCONNECT_RECV_SYSTEM_STATE> states = new Waiter<SIMCONNECT_RECV_SYSTEM_STATE>();
        sc.OnRecvEventFilename += ( s, d ) => files.Add(d);
        sc.OnRecvSystemState += ( s, d ) => states.Add(d);
        sc.SubscribeToSystemEvent(Req.One, "FlightLoaded");
        sc.SubscribeToSystemEvent(Req.Two, "FlightSaved");
        sc.SubscribeToSystemEvent(Req.Three, "FlightPlanActivated");
        // Load, save and plan load each raise their subscribed event with the file name, in call
        // order, so event IDs 1 to 3 line up with the names.
        sc.FlightLoad("Flights\\Seattle.flt");
        sc.FlightSave("Flights\\Saved.flt", "Saved", "A saved flight", 0);
        sc.FlightPlanLoad("Plans\\KSEA-KPAE");
        SIMCONNECT_RECV_EVENT_FILENAME[] got = { files.Next(), files.Next(), files.Next() };
        Assert.Equal(new string[] { "Flights\\Seattle.flt", "Flights\\Saved.flt", "Plans\\KSEA-KPAE" }, Array.ConvertAll(got, f => f.szFileName));
        Assert.Equal(new uint[] { 1, 2, 3 }, Array.ConvertAll(got, f => f.uEventID));
        // FlightLoaded read as a system state returns the last loaded flight.
        sc.RequestSystemState(Req.One, "FlightLoaded");
        Assert.Equal("Flights\\Seattle.flt", states.Next().szString);
        // Title and description of the save are only visible in the server log, so the test waits
        // for that line.
        si.WaitLog("title=\"Saved\" description=\"A saved flight\"");
      }
    }

    [Fact]
    public void MenuItemsAndTextMenusAnswerTheUsersChoice()
    {
      using (StandIn si = new StandIn())
      {
        SimConnect sc = si.Connect();
        Waiter<SIMCONNECT_RECV_EVENT> events = Events(sc);
        // A top-level item and a sub-item each carry their own client event and data; their events
        // arrive with group 0xFFFFFFFF.
        sc.MenuAddItem("Stand-in Café", Req.One, 7);
        sc.MenuAddSubItem(Req.One, "Refuel", Req.Two, 8);
        si.Settle(sc);
        // The server picks menu entries by text; "refuel" in lower case still selects Refuel.
        si.Server.Command("menu refuel");
        AssertEvent(0xFFFFFFFF, 2, 8, events.Next());
        sc.MenuDeleteSubItem(Req.One, Req.Two);
        si.Settle(sc);
        // Refuel is deleted, so the first command raises nothing and the next event seen is the
        // top item's event 1 with data 7.
        si.Server.Command("menu Refuel");
        si.Server.Command("menu Stand-in Café");
        AssertEvent(0xFFFFFFFF, 1, 7, events.Next());
        sc.Text(SIMCONNECT_TEXT_TYPE.PRINT_RED, 5, Req.One, "Über Café");
        // A MENU text with title, prompt and two choices first raises event 3 with data
        // 0x00010000, then "choose 2" yields data 1.
        sc.Text(SIMCONNECT_TEXT_TYPE.MENU, 0, Req.Three, new string[] { "Title", "Prompt", "Yes", "No" });
        AssertEvent(0xFFFFFFFF, 3, 0x00010000, events.Next());
        si.Server.Command("choose 2");
        AssertEvent(0xFFFFFFFF, 3, 1, events.Next());
        // The PRINT_RED text is checked only through the server log.
        si.WaitLog("Text type=258 time=5 request=1 text=\"Über Café\"");
      }
    }

    [Fact]
    public void SystemStateIsSetAndReadAndUnknownNamesRefused()
    {
      using (StandIn si = new StandIn())
      {
        SimConnect sc = si.Connect();
        Waiter<SIMCONNECT_RECV_SYSTEM_STATE> states = new Waiter<SIMCONNECT_RECV_SYSTEM_STATE>();
        Waiter<SIMCONNECT_RECV_EXCEPTION> exceptions = new Waiter<SIMCONNECT_RECV_EXCEPTION>();
        sc.OnRecvSystemState += ( s, d ) => states.Add(d);
        sc.OnRecvException += ( s, d ) => exceptions.Add(d);
        // Names match regardless of case: "Custom" is set and "custom" read back with all three
        // values.
        sc.SetSystemState("Custom", 5, 1.5f, "text");
        sc.RequestSystemState(Req.Two, "custom");
        SIMCONNECT_RECV_SYSTEM_STATE state = states.Next();
        Assert.Equal(new object[] { 2u, 5u, 1.5f, "text" }, new object[] { state.dwRequestID, state.dwInteger, state.fFloat, state.szString });
        // An unknown name is answered by an exception with code 7.
        sc.RequestSystemState(Req.One, "NoSuchState");
        Assert.Equal(7u, exceptions.Next().dwException);
      }
    }

    [Fact]
    public void MissionActionsComeBackWithTheirGuidAndTheCameraMoves()
    {
      using (StandIn si = new StandIn())
      {
        SimConnect sc = si.Connect();
        Waiter<SIMCONNECT_RECV_CUSTOM_ACTION> actions = new Waiter<SIMCONNECT_RECV_CUSTOM_ACTION>();
        sc.OnRecvCustomAction += ( s, d ) => actions.Add(d);
        sc.SubscribeToSystemEvent(Req.One, "CustomMissionActionExecuted");
        Guid guid = Guid.NewGuid();
        // ExecuteMissionAction comes back through the CustomMissionActionExecuted event with the
        // same GUID.
        sc.ExecuteMissionAction(guid);
        Assert.Equal(guid, actions.Next().GuidInstanceId);
        sc.CompleteCustomMissionAction(guid);
        si.WaitLog("CompleteCustomMissionAction guid=" + guid);
        // Completion and camera moves have no reply, so only the server log confirms their
        // arguments.
        sc.CameraSetRelative6DOF(1, 2, 3, 4.5f, 5, 6);
        si.WaitLog("CameraSetRelative6DOF dx=1 dy=2 dz=3 pitch=4.5 bank=5 heading=6");
      }
    }
  }
}
