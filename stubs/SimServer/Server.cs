// Stand-in for the flight simulator's SimConnect server, for running the EVDERIA.SimConnect library on a
// machine that has no simulator. It is not the simulator: it keeps objects, variables, events, weather
// and client data areas in memory and answers each request plainly, as its callers in the library expect.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EVDERIA.SimConnect;
using Microsoft.Win32;

namespace SimServer
{
public class Server
{
  public const string RegistryPath = "Software\\Microsoft\\Microsoft ESP";
  public const string DefaultPipe = "Microsoft Flight Simulator\\SimConnect";
  /// <summary>
  /// Every frame-based answer follows this fixed rate of ten ticks a second, and SIM_FRAME is
  /// served like VISUAL_FRAME. The simulator sends those periods at its actual, varying frame
  /// rates.
  /// </summary>
  public const int FrameRate = 10;
  private const uint UnknownGroup = 0xFFFFFFFF;

  // Requests by send ID: the name, then the fields in wire order as kind:name. Kinds: u uint32, i int32,
  // f float32, d float64, sN string in N bytes, s counted string, z NUL-terminated string, g GUID,
  // p SIMCONNECT_DATA_INITPOSITION, r the rest as bytes.
  private static readonly Dictionary<uint, string> Layouts = new Dictionary<uint, string>
  {
    { 1, "Open s256:app u:reserved u:appid u:major u:minor u:buildmajor u:buildminor" },
    { 2, "Close" },
    { 4, "MapClientEventToSimEvent u:event s256:name" },
    { 5, "TransmitClientEvent u:object u:event u:data u:group u:flags" },
    { 6, "SetSystemEventState u:event u:state" },
    { 7, "AddClientEventToNotificationGroup u:group u:event u:maskable" },
    { 8, "RemoveClientEvent u:group u:event" },
    { 9, "SetNotificationGroupPriority u:group u:priority" },
    { 10, "ClearNotificationGroup u:group" },
    { 11, "RequestNotificationGroup u:group u:reserved u:flags" },
    { 12, "AddToDataDefinition u:define s256:datum s256:units i:type f:epsilon i:datumid" },
    { 14, "RequestDataOnSimObject u:request u:define u:object u:period u:flags u:origin u:interval u:limit" },
    { 15, "RequestDataOnSimObjectType u:request u:define u:radius u:type" },
    { 16, "SetDataOnSimObject u:define u:object u:flags i:count i:unitsize r:data" },
    { 17, "MapInputEventToClientEvent u:group s256:definition u:down u:downvalue u:up u:upvalue u:maskable" },
    { 18, "SetInputGroupPriority u:group u:priority" },
    { 19, "RemoveInputEvent u:group s256:definition" },
    { 20, "ClearInputGroup u:group" },
    { 21, "SetInputGroupState u:group u:state" },
    { 22, "RequestReservedKey u:event s30:choice1 s30:choice2 s30:choice3" },
    { 23, "SubscribeToSystemEvent u:event s256:name" },
    { 24, "UnsubscribeFromSystemEvent u:event" },
    { 25, "WeatherRequestInterpolatedObservation u:request f:lat f:lon f:alt" },
    { 26, "WeatherRequestObservationAtStation u:request s5:icao" },
    { 27, "WeatherRequestObservationAtNearestStation u:request f:lat f:lon" },
    { 28, "WeatherCreateStation u:request s5:icao s256:name f:lat f:lon f:alt" },
    { 29, "WeatherRemoveStation u:request s5:icao" },
    { 30, "WeatherSetObservation u:seconds z:metar" },
    { 31, "WeatherSetModeServer u:port u:seconds" },
    { 32, "WeatherSetModeTheme s256:theme" },
    { 33, "WeatherSetModeGlobal" },
    { 34, "WeatherSetModeCustom" },
    { 35, "WeatherSetDynamicUpdateRate u:rate" },
    { 36, "WeatherRequestCloudState u:request f:minlat f:minlon f:minalt f:maxlat f:maxlon f:maxalt u:flags" },
    { 37, "WeatherCreateThermal u:request f:lat f:lon f:alt f:radius f:height f:corerate f:coreturbulence f:sinkrate f:sinkturbulence f:coresize f:coretransition f:sinklayer f:sinktransition" },
    { 38, "WeatherRemoveThermal u:object" },
    { 39, "AICreateParkedATCAircraft s256:title s12:tail s5:airport u:request" },
    { 40, "AICreateEnrouteATCAircraft s256:title s12:tail i:flight s260:plan d:position u:touchandgo u:request" },
    { 41, "AICreateNonATCAircraft s256:title s12:tail p:initpos u:request" },
    { 42, "AICreateSimulatedObject s256:title p:initpos u:request" },
    { 43, "AIReleaseControl u:object u:request" },
    { 44, "AIRemoveObject u:object u:request" },
    { 45, "AISetAircraftFlightPlan u:object s260:plan u:request" },
    { 46, "ExecuteMissionAction g:guid" },
    { 47, "CompleteCustomMissionAction g:guid" },
    { 48, "CameraSetRelative6DOF f:dx f:dy f:dz f:pitch f:bank f:heading" },
    { 49, "MenuAddItem s256:text u:event u:data" },
    { 50, "MenuDeleteItem u:event" },
    { 51, "MenuAddSubItem u:menu s256:text u:event u:data" },
    { 52, "MenuDeleteSubItem u:menu u:event" },
    { 53, "RequestSystemState u:request s256:state" },
    { 54, "SetSystemState s256:state u:integer f:float s260:string" },
    { 55, "MapClientDataNameToID s256:name u:area" },
    { 56, "CreateClientData u:area u:size u:flags" },
    { 57, "AddToClientDataDefinition u:define i:offset i:size f:epsilon u:datumid" },
    { 59, "RequestClientData u:area u:request u:define u:period u:flags u:origin u:interval u:limit" },
    { 60, "SetClientData u:area u:define u:flags u:reserved i:unitsize r:data" },
    { 61, "FlightLoad s260:file" },
    { 62, "FlightSave s260:file s260:title s2048:description u:flags" },
    { 63, "FlightPlanLoad s260:file" },
    { 64, "Text u:type f:time u:request s:text" },
    { 65, "SubscribeToFacilities u:type u:request" },
    { 66, "UnsubscribeToFacilities u:type" },
    { 67, "RequestFacilitiesList u:type u:request" },
  };

  // Sizes of the sim-object datatypes STRING8..STRING260, and of INITPOSITION..XYZ.
  private static readonly int[] StringSizes = { 8, 32, 64, 128, 256, 260 };
  private static readonly int[] StructSizes = { 56, 68, 44, 24, 24 };
  // Sizes of the client data types -1 (int8) to -6 (float64).
  private static readonly int[] ClientTypeSizes = { 1, 2, 4, 8, 4, 8 };
  // Wire fields of each facility kind after its kind word in facilities.txt.
  private static readonly Dictionary<string, string> FacilityFields = new Dictionary<string, string>
  {
    { "AIRPORT", "s9 d d d" },
    { "WAYPOINT", "s9 d d d f" },
    { "NDB", "s9 d d d f u" },
    { "VOR", "s9 d d d f u u f d d d f" },
  };
  private static readonly string[] FacilityKinds = { "AIRPORT", "WAYPOINT", "NDB", "VOR" };
  private static readonly SIMCONNECT_RECV_ID[] FacilityLists =
  {
    SIMCONNECT_RECV_ID.AIRPORT_LIST, SIMCONNECT_RECV_ID.WAYPOINT_LIST, SIMCONNECT_RECV_ID.NDB_LIST, SIMCONNECT_RECV_ID.VOR_LIST
  };

  private readonly object sync = new object();
  private readonly List<Client> clients = new List<Client>();
  private readonly Dictionary<uint, SimObject> objects = new Dictionary<uint, SimObject>();
  private readonly HashSet<uint> thermals = new HashSet<uint>();
  private readonly Dictionary<string, Tuple<uint, float, string>> states = new Dictionary<string, Tuple<uint, float, string>>(StringComparer.OrdinalIgnoreCase);
  private readonly HashSet<string> reservedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  private readonly List<MenuItem> menu = new List<MenuItem>();
  private readonly Dictionary<string, Area> areas = new Dictionary<string, Area>();
  private readonly List<string[]> facilities = new List<string[]>();
  private readonly List<Station> stations = new List<Station>();
  private readonly List<string> lines = new List<string>();
  private readonly DateTime started = DateTime.Now;
  private TcpListener tcp4;
  private TcpListener tcp6;
  private string pipeName;
  private Timer timer;
  private bool running;
  private int clientCount;
  private uint nextObjectID = 2;
  private long tick;
  private uint weatherMode;
  private Client lastMenuClient;
  private uint lastMenuRequest;

  public int Port { get; private set; }

  // Each log line is also handed here; the console program prints it.
  public Action<string> Output;

  public Server()
  {
    SimObject user = new SimObject(1, SIMCONNECT_SIMOBJECT_TYPE.AIRCRAFT);
    user.Vars["TITLE"] = "Stand-in Aircraft";
    user.Vars["ATC ID"] = "N1234";
    user.Vars["PLANE LATITUDE"] = 47.449;
    user.Vars["PLANE LONGITUDE"] = -122.309;
    user.Vars["PLANE ALTITUDE"] = 433.0;
    user.Vars["SIM ON GROUND"] = 1.0;
    this.objects.Add(1, user);
    this.states["DialogMode"] = Tuple.Create(0u, 0f, "");
    this.states["Sim"] = Tuple.Create(1u, 1f, "");

    string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "facilities.txt");
    foreach (string line in File.ReadAllLines(file))
    {
      string[] f = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
      if ((f.Length == 0) || f[0].StartsWith("#"))
        continue;
      this.facilities.Add(f);
      if (f[0] == "AIRPORT")
        this.stations.Add(new Station(f[1], Num(f[2]), Num(f[3])));
    }
  }

  #region Start, stop and console
  public void Start( int port, string pipeName )
  {
    this.running = true;
    this.tcp4 = new TcpListener(IPAddress.Loopback, port);
    this.tcp4.Start();
    this.Port = ((IPEndPoint)this.tcp4.LocalEndpoint).Port;
    this.tcp6 = new TcpListener(IPAddress.IPv6Loopback, this.Port);
    this.tcp6.Start();
    this.pipeName = pipeName;
    this.StartThread(() => this.AcceptLoop(this.tcp4));
    this.StartThread(() => this.AcceptLoop(this.tcp6));
    this.StartThread(this.PipeLoop);
    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
    {
      key.SetValue("SimConnect_Port_IPv4", this.Port.ToString());
      key.SetValue("SimConnect_Port_IPv6", this.Port.ToString());
      key.Flush();
    }
    this.timer = new Timer(this.Tick, null, 1000 / FrameRate, 1000 / FrameRate);
    this.Log("listening on 127.0.0.1 and [::1] port " + this.Port + " and pipe " + pipeName);
  }

  public void Stop()
  {
    lock (this.sync)
    {
      if (!this.running)
        return;
      this.running = false;
      this.timer.Dispose();
      foreach (Client c in this.clients.ToArray())
        c.Stream.Dispose();
    }
    this.tcp4.Stop();
    this.tcp6.Stop();
    try
    {
      // wakes the pipe loop, which is waiting for a connection
      using (NamedPipeClientStream wake = new NamedPipeClientStream(".", this.pipeName))
        wake.Connect(1000);
    }
    catch (Exception)
    {
    }
    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
    {
      key.DeleteValue("SimConnect_Port_IPv4", false);
      key.DeleteValue("SimConnect_Port_IPv6", false);
      key.Flush();
    }
    this.Log("stopped");
  }

  // Runs one console command; false once the stand-in has stopped.
  public bool Command( string line )
  {
    string[] words = line.Trim().Split(new char[] { ' ' }, 2);
    string rest = (words.Length > 1) ? words[1].Trim() : "";
    lock (this.sync)
    {
      switch (words[0].ToLowerInvariant())
      {
        case "quit":
          foreach (Client c in this.clients)
            this.Send(c, new Packet(SIMCONNECT_RECV_ID.QUIT));
          break;
        case "input":
          foreach (Client c in this.clients)
            foreach (KeyValuePair<uint, List<InputMap>> g in c.InputGroups)
              if (c.InputOn.Contains(g.Key))
                foreach (InputMap m in g.Value)
                  if (string.Equals(m.Definition, rest, StringComparison.OrdinalIgnoreCase))
                  {
                    this.Send(c, Event(SIMCONNECT_RECV_ID.EVENT, g.Key, m.Down, m.DownValue));
                    if (m.Up != 0xFFFFFFFF)
                      this.Send(c, Event(SIMCONNECT_RECV_ID.EVENT, g.Key, m.Up, m.UpValue));
                  }
          break;
        case "event":
          this.RaiseNamed(rest);
          break;
        case "menu":
          foreach (MenuItem m in this.menu)
            if (string.Equals(m.Text, rest, StringComparison.OrdinalIgnoreCase))
              this.Send(m.Owner, Event(SIMCONNECT_RECV_ID.EVENT, UnknownGroup, m.EventID, m.Data));
          break;
        case "choose":
          if (this.lastMenuClient != null)
            this.Send(this.lastMenuClient, Event(SIMCONNECT_RECV_ID.EVENT, UnknownGroup, this.lastMenuRequest, uint.Parse(rest) - 1));
          break;
        default:
          this.Log("commands: quit | input <definition> | event <name> [data] [text] | menu <item text> | choose <n>");
          break;
      }
    }
    if (words[0].ToLowerInvariant() == "quit")
    {
      this.Stop();
      return false;
    }
    return true;
  }

  // Console "event <name> [data] [text]": raises a system event by name to its subscribers.
  private void RaiseNamed( string args )
  {
    string[] a = args.Split(new char[] { ' ' }, 3);
    uint data = (a.Length > 1) ? uint.Parse(a[1]) : 0;
    string text = (a.Length > 2) ? a[2] : "";
    switch (a[0].ToLowerInvariant())
    {
      case "multiplayerserverstarted":
        this.Raise(a[0], id => Event(SIMCONNECT_RECV_ID.EVENT_MULTIPLAYER_SERVER_STARTED, UnknownGroup, id, data));
        break;
      case "multiplayerclientstarted":
        this.Raise(a[0], id => Event(SIMCONNECT_RECV_ID.EVENT_MULTIPLAYER_CLIENT_STARTED, UnknownGroup, id, data));
        break;
      case "multiplayersessionended":
        this.Raise(a[0], id => Event(SIMCONNECT_RECV_ID.EVENT_MULTIPLAYER_SESSION_ENDED, UnknownGroup, id, data));
        break;
      case "raceend":
        this.Raise(a[0], id => this.RaceResult(Event(SIMCONNECT_RECV_ID.EVENT_RACE_END, UnknownGroup, id, 0).U(data), text));
        break;
      case "racelap":
        this.Raise(a[0], id => this.RaceResult(Event(SIMCONNECT_RECV_ID.EVENT_RACE_LAP, UnknownGroup, id, 0).U(data), text));
        break;
      default:
        this.Raise(a[0], id => Event(SIMCONNECT_RECV_ID.EVENT, UnknownGroup, id, data));
        break;
    }
  }

  private Packet RaceResult( Packet p, string player )
  {
    return p.U(1).G(Guid.Empty).S(player, 260).S("Race", 260).S(Text(this.objects[1].Get("TITLE")), 260).S("", 260)
      .D((DateTime.Now - this.started).TotalSeconds).D(0).U(0);
  }

  public List<string> Lines
  {
    get { lock (this.lines) return new List<string>(this.lines); }
  }

  private void Log( string line )
  {
    lock (this.lines)
      this.lines.Add(line);
    if (this.Output != null)
      this.Output(line);
  }
  #endregion

  #region Connections
  private void StartThread( ThreadStart start )
  {
    Thread t = new Thread(start);
    t.IsBackground = true;
    t.Start();
  }

  private void AcceptLoop( TcpListener listener )
  {
    try
    {
      while (this.running)
      {
        Stream s = listener.AcceptTcpClient().GetStream();
        this.StartThread(() => this.Serve(s));
      }
    }
    catch (Exception)
    {
    }
  }

  private void PipeLoop()
  {
    try
    {
      while (this.running)
      {
        NamedPipeServerStream s = new NamedPipeServerStream(this.pipeName, PipeDirection.InOut,
          NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.None);
        s.WaitForConnection();
        if (!this.running)
        {
          s.Dispose();
          break;
        }
        this.StartThread(() => this.Serve(s));
      }
    }
    catch (Exception e)
    {
      this.Log("pipe: " + e.Message);
    }
  }

  private static byte[] ReadExact( Stream s, int length )
  {
    byte[] b = new byte[length];
    for (int n = 0; n < length; )
    {
      int r = s.Read(b, n, length - n);
      if (r <= 0)
        return null;
      n += r;
    }
    return b;
  }

  private void Serve( Stream s )
  {
    Client c;
    lock (this.sync)
    {
      c = new Client(++this.clientCount, s);
      this.clients.Add(c);
    }
    try
    {
      while (true)
      {
        byte[] head = ReadExact(s, 4);
        byte[] body = (head == null) ? null : ReadExact(s, BitConverter.ToInt32(head, 0) - 4);
        if (body == null)
          break;
        Request q = this.Parse(c, body);
        lock (this.sync)
          this.Handle(c, q);
        if (q.Name == "Close")
          break;
      }
    }
    catch (Exception)
    {
    }
    lock (this.sync)
      this.clients.Remove(c);
    s.Dispose();
    this.Log("client " + c.Number + " ended");
  }

  private void Send( Client c, Packet p )
  {
    byte[] b = p.ToArray();
    try
    {
      lock (c)
        c.Stream.Write(b, 0, b.Length);
    }
    catch (Exception)
    {
    }
  }

  private void Fail( Client c, Request q, uint exception, uint index )
  {
    this.Log("client " + c.Number + " #" + q.PacketID + " exception " + exception + " at parameter " + index);
    this.Send(c, new Packet(SIMCONNECT_RECV_ID.EXCEPTION).U(exception).U(q.PacketID).U(index));
  }

  private static Packet Event( SIMCONNECT_RECV_ID id, uint group, uint eventID, uint data )
  {
    return new Packet(id).U(group).U(eventID).U(data);
  }

  // Sends what build makes of each subscriber's event ID to every client subscribed to the system event.
  private void Raise( string name, Func<uint, Packet> build )
  {
    foreach (Client c in this.clients)
      foreach (KeyValuePair<uint, Subscription> s in c.SystemEvents)
        if (s.Value.On && string.Equals(s.Value.Name, name, StringComparison.OrdinalIgnoreCase))
          this.Send(c, build(s.Key));
  }
  #endregion

  #region Requests
  private Request Parse( Client c, byte[] body )
  {
    Reader r = new Reader(body, 12);
    Request q = new Request(BitConverter.ToUInt32(body, 8));
    string layout;
    if (!Layouts.TryGetValue(BitConverter.ToUInt32(body, 4) - 0xF0000000, out layout))
      layout = "Unknown";
    string[] fields = layout.Split(' ');
    q.Name = fields[0];
    StringBuilder log = new StringBuilder("client " + c.Number + " #" + q.PacketID + " " + q.Name);
    for (int i = 1; i < fields.Length; i++)
    {
      string kind = fields[i].Substring(0, fields[i].IndexOf(':'));
      string name = fields[i].Substring(kind.Length + 1);
      object v;
      switch (kind[0])
      {
        case 'u': v = r.U(); break;
        case 'i': v = r.I(); break;
        case 'f': v = r.F(); break;
        case 'd': v = r.D(); break;
        case 'g': v = new Guid(r.Bytes(16)); break;
        case 'p': v = r.Bytes(StructSizes[0]); break;
        case 'r': v = r.Bytes(body.Length - r.Position); break;
        case 'z': v = r.Str(body.Length - r.Position); break;
        default: v = (kind.Length > 1) ? r.Str(int.Parse(kind.Substring(1))) : r.Counted(); break;
      }
      q.F[name] = v;
      if (kind == "p")
        v = string.Join(",", InitPosition((byte[])v));
      else if (kind == "r")
        v = ((byte[])v).Length + " bytes";
      else if (v is string)
        v = "\"" + ((string)v).Replace('\0', '|') + "\"";
      log.Append(" " + name + "=" + Convert.ToString(v, CultureInfo.InvariantCulture));
    }
    this.Log(log.ToString());
    return q;
  }

  private void Handle( Client c, Request q )
  {
    switch (q.Name)
    {
      case "Open":
        // The version words are fixed values, not the version of a running simulator, which
        // reports its own.
        this.Send(c, new Packet(SIMCONNECT_RECV_ID.OPEN).S("SimServer stand-in", 256).U(1).U(0).U(1).U(0).U(1).U(0).U(1).U(0).U(0).U(0));
        break;

      // Sim-object data
      case "AddToDataDefinition":
        if (!c.Defines.ContainsKey(q.U("define")))
          c.Defines[q.U("define")] = new List<Datum>();
        c.Defines[q.U("define")].Add(new Datum(q.S("datum"), (int)q.F["type"]));
        break;
      case "RequestDataOnSimObject":
      {
        // The request's origin, interval and limit are parsed but never used, so data comes on
        // every qualifying tick without end. SimConnect waits origin periods, skips interval
        // periods between answers and stops after limit answers.
        DataRequest d = new DataRequest(q.U("request"), q.U("define"), q.U("object"), q.U("period"), q.U("flags"), false);
        if (!c.Defines.ContainsKey(d.Define))
          this.Fail(c, q, 3, 2);
        else if (this.Object(d.Target) == null)
          this.Fail(c, q, 3, 3);
        else if (d.Period == (uint)SIMCONNECT_PERIOD.NEVER)
          c.DataRequests.Remove(d.Request);
        else
        {
          c.DataRequests.Remove(d.Request);
          this.SendData(c, d);
          if (d.Period != (uint)SIMCONNECT_PERIOD.ONCE)
            c.DataRequests[d.Request] = d;
        }
        break;
      }
      case "RequestDataOnSimObjectType":
      {
        List<Datum> def;
        if (!c.Defines.TryGetValue(q.U("define"), out def))
        {
          this.Fail(c, q, 3, 2);
          break;
        }
        // The radius is ignored and every object of the type is returned; SimConnect returns only
        // objects within that radius, in meters, of the user aircraft.
        SIMCONNECT_SIMOBJECT_TYPE type = (SIMCONNECT_SIMOBJECT_TYPE)q.U("type");
        List<SimObject> found = new List<SimObject>();
        foreach (SimObject o in this.objects.Values)
          if ((type == SIMCONNECT_SIMOBJECT_TYPE.ALL) || (type == o.Kind) || ((type == SIMCONNECT_SIMOBJECT_TYPE.USER) && (o.ID == 1)))
            found.Add(o);
        for (int i = 0; i < found.Count; i++)
          this.Send(c, ObjectData(SIMCONNECT_RECV_ID.SIMOBJECT_DATA_BYTYPE, q.U("request"), found[i], q.U("define"), def, 0, (uint)i + 1, (uint)found.Count));
        if (found.Count == 0)
          this.Send(c, new Packet(SIMCONNECT_RECV_ID.SIMOBJECT_DATA_BYTYPE).U(q.U("request")).U(0).U(q.U("define")).U(0).U(0).U(0).U(0));
        break;
      }
      case "SetDataOnSimObject":
      {
        List<Datum> def;
        SimObject o = this.Object(q.U("object"));
        if (!c.Defines.TryGetValue(q.U("define"), out def))
          this.Fail(c, q, 3, 1);
        else if (o == null)
          this.Fail(c, q, 3, 2);
        else
        {
          Reader r = new Reader((byte[])q.F["data"], 0);
          for (int n = 0; n < Math.Max(1, (int)q.F["count"]); n++)
            foreach (Datum d in def)
              o.Set(d.Name, ReadValue(r, d.Type));
        }
        break;
      }

      // AI objects
      case "AICreateParkedATCAircraft":
      // Only the non-ATC and simulated-object requests carry an initial position. Parked and
      // enroute aircraft get no position variables here, while the simulator places them at the
      // airport or along the flight plan.
      case "AICreateEnrouteATCAircraft":
      case "AICreateNonATCAircraft":
      case "AICreateSimulatedObject":
      {
        SimObject o = new SimObject(this.nextObjectID++, (q.Name == "AICreateSimulatedObject") ? SIMCONNECT_SIMOBJECT_TYPE.GROUND : SIMCONNECT_SIMOBJECT_TYPE.AIRCRAFT);
        o.Vars["TITLE"] = q.S("title");
        if (q.F.ContainsKey("tail"))
          o.Vars["ATC ID"] = q.S("tail");
        if (q.F.ContainsKey("initpos"))
          o.Set("Initial Position", q.F["initpos"]);
        this.objects.Add(o.ID, o);
        this.Send(c, new Packet(SIMCONNECT_RECV_ID.ASSIGNED_OBJECT_ID).U(q.U("request")).U(o.ID));
        this.Raise("ObjectAdded", id => Event(SIMCONNECT_RECV_ID.EVENT_OBJECT_ADDREMOVE, UnknownGroup, id, o.ID).U((uint)o.Kind));
        break;
      }
      case "AIRemoveObject":
      {
        SimObject o = this.Object(q.U("object"));
        if ((o == null) || (o.ID == 1))
          this.Fail(c, q, 3, 1);
        else
        {
          this.objects.Remove(o.ID);
          this.Raise("ObjectRemoved", id => Event(SIMCONNECT_RECV_ID.EVENT_OBJECT_ADDREMOVE, UnknownGroup, id, o.ID).U((uint)o.Kind));
        }
        break;
      }
      // Both only check that the object exists; the simulator hands the AI object over to the
      // client or loads the plan, and neither happens here.
      case "AIReleaseControl":
      case "AISetAircraftFlightPlan":
        if (this.Object(q.U("object")) == null)
          this.Fail(c, q, 3, 1);
        break;

      // Client events and notification groups
      case "MapClientEventToSimEvent":
        c.EventNames[q.U("event")] = q.S("name");
        break;
      case "TransmitClientEvent":
      {
        string name;
        if (!c.EventNames.TryGetValue(q.U("event"), out name))
        {
          this.Fail(c, q, 3, 2);
          break;
        }
        foreach (Client o in this.clients)
          foreach (KeyValuePair<uint, string> e in o.EventNames)
            if ((name.Length == 0) ? ((o == c) && (e.Key == q.U("event"))) : string.Equals(e.Value, name, StringComparison.OrdinalIgnoreCase))
              foreach (KeyValuePair<uint, HashSet<uint>> g in o.Groups)
                if (g.Value.Contains(e.Key))
                  this.Send(o, Event(SIMCONNECT_RECV_ID.EVENT, g.Key, e.Key, q.U("data")));
        break;
      }
      case "AddClientEventToNotificationGroup":
        if (!c.Groups.ContainsKey(q.U("group")))
          c.Groups[q.U("group")] = new HashSet<uint>();
        c.Groups[q.U("group")].Add(q.U("event"));
        break;
      case "RemoveClientEvent":
        if (c.Groups.ContainsKey(q.U("group")))
          c.Groups[q.U("group")].Remove(q.U("event"));
        break;
      case "ClearNotificationGroup":
        c.Groups.Remove(q.U("group"));
        break;

      // Input events
      case "MapInputEventToClientEvent":
        if (!c.InputGroups.ContainsKey(q.U("group")))
          c.InputGroups[q.U("group")] = new List<InputMap>();
        c.InputGroups[q.U("group")].Add(new InputMap(q.S("definition"), q.U("down"), q.U("downvalue"), q.U("up"), q.U("upvalue")));
        break;
      case "SetInputGroupState":
        if (q.U("state") == (uint)SIMCONNECT_STATE.ON)
          c.InputOn.Add(q.U("group"));
        else
          c.InputOn.Remove(q.U("group"));
        break;
      case "RemoveInputEvent":
        if (c.InputGroups.ContainsKey(q.U("group")))
          c.InputGroups[q.U("group")].RemoveAll(m => string.Equals(m.Definition, q.S("definition"), StringComparison.OrdinalIgnoreCase));
        break;
      case "ClearInputGroup":
        c.InputGroups.Remove(q.U("group"));
        break;
      case "RequestReservedKey":
      {
        string key = "";
        foreach (string choice in new string[] { q.S("choice1"), q.S("choice2"), q.S("choice3") })
          if ((key.Length == 0) && (choice.Length > 0) && this.reservedKeys.Add(choice))
            key = choice;
        this.Send(c, new Packet(SIMCONNECT_RECV_ID.RESERVED_KEY).S(key, 30).S(key, 50));
        break;
      }

      // System events, flights and missions
      case "SubscribeToSystemEvent":
        c.SystemEvents[q.U("event")] = new Subscription(q.S("name"));
        break;
      case "UnsubscribeFromSystemEvent":
        c.SystemEvents.Remove(q.U("event"));
        break;
      case "SetSystemEventState":
        if (c.SystemEvents.ContainsKey(q.U("event")))
          c.SystemEvents[q.U("event")].On = (q.U("state") == (uint)SIMCONNECT_STATE.ON);
        break;
      case "FlightLoad":
        this.states["FlightLoaded"] = Tuple.Create(0u, 0f, q.S("file"));
        this.Raise("FlightLoaded", id => Event(SIMCONNECT_RECV_ID.EVENT_FILENAME, UnknownGroup, id, 0).S(q.S("file"), 260).U(0));
        break;
      case "FlightSave":
        this.Raise("FlightSaved", id => Event(SIMCONNECT_RECV_ID.EVENT_FILENAME, UnknownGroup, id, 0).S(q.S("file"), 260).U(0));
        break;
      case "FlightPlanLoad":
        this.states["FlightPlan"] = Tuple.Create(0u, 0f, q.S("file"));
        this.Raise("FlightPlanActivated", id => Event(SIMCONNECT_RECV_ID.EVENT_FILENAME, UnknownGroup, id, 0).S(q.S("file"), 260).U(0));
        break;
      case "ExecuteMissionAction":
        this.Raise("CustomMissionActionExecuted", id => Event(SIMCONNECT_RECV_ID.CUSTOM_ACTION, UnknownGroup, id, 0).G((Guid)q.F["guid"]).U(0).I(0));
        break;

      // System state
      case "RequestSystemState":
      {
        Tuple<uint, float, string> s;
        if (this.states.TryGetValue(q.S("state"), out s))
          this.Send(c, new Packet(SIMCONNECT_RECV_ID.SYSTEM_STATE).U(q.U("request")).U(s.Item1).F(s.Item2).S(s.Item3, 260));
        else
          this.Fail(c, q, 7, 2);
        break;
      }
      case "SetSystemState":
        this.states[q.S("state")] = Tuple.Create(q.U("integer"), (float)q.F["float"], q.S("string"));
        break;

      // Menus and text
      case "MenuAddItem":
        this.menu.Add(new MenuItem(c, q.S("text"), q.U("event"), q.U("data"), UnknownGroup));
        break;
      case "MenuAddSubItem":
        this.menu.Add(new MenuItem(c, q.S("text"), q.U("event"), q.U("data"), q.U("menu")));
        break;
      case "MenuDeleteItem":
        this.menu.RemoveAll(m => (m.Owner == c) && ((m.EventID == q.U("event")) || (m.Parent == q.U("event"))));
        break;
      case "MenuDeleteSubItem":
        this.menu.RemoveAll(m => (m.Owner == c) && (m.EventID == q.U("event")) && (m.Parent == q.U("menu")));
        break;
      // Only menu text gets an answer; scroll and print text is dropped, whereas the simulator
      // shows it on screen.
      case "Text":
        if (q.U("type") == (uint)SIMCONNECT_TEXT_TYPE.MENU)
        {
          this.lastMenuClient = c;
          this.lastMenuRequest = q.U("request");
          this.Send(c, Event(SIMCONNECT_RECV_ID.EVENT, UnknownGroup, q.U("request"), 0x00010000));
        }
        break;

      // Weather
      case "WeatherCreateStation":
        this.stations.Add(new Station(q.S("icao"), (float)q.F["lat"], (float)q.F["lon"]));
        break;
      case "WeatherRemoveStation":
        if (this.stations.RemoveAll(s => string.Equals(s.Icao, q.S("icao"), StringComparison.OrdinalIgnoreCase)) == 0)
          this.Fail(c, q, 17, 2);
        break;
      case "WeatherSetObservation":
      {
        Station s = this.StationAt(q.S("metar").Split(' ')[0]);
        if (s == null)
          this.Fail(c, q, 14, 2);
        else
          s.Metar = q.S("metar");
        break;
      }
      case "WeatherRequestObservationAtStation":
      case "WeatherRequestObservationAtNearestStation":
      // All three use one station: the interpolated request gets the nearest station with an
      // observation instead of an interpolation, and its altitude is ignored.
      case "WeatherRequestInterpolatedObservation":
      {
        Station s = q.F.ContainsKey("icao") ? this.StationAt(q.S("icao")) : this.Nearest((float)q.F["lat"], (float)q.F["lon"]);
        if ((s == null) || (s.Metar == null))
          this.Fail(c, q, 15, 2);
        else
          this.Send(c, new Packet(SIMCONNECT_RECV_ID.WEATHER_OBSERVATION).U(q.U("request")).S(s.Metar, 0));
        break;
      }
      case "WeatherRequestCloudState":
      {
        Station s = this.Nearest(((float)q.F["minlat"] + (float)q.F["maxlat"]) / 2, ((float)q.F["minlon"] + (float)q.F["maxlon"]) / 2);
        byte cover = 0;
        string[] covers = { "FEW", "SCT", "BKN", "OVC" };
        byte[] values = { 32, 96, 192, 255 };
        foreach (string word in (s == null) ? new string[0] : s.Metar.Split(' '))
          for (int i = 0; i < covers.Length; i++)
            if (word.StartsWith(covers[i]))
              cover = Math.Max(cover, values[i]);
        // Every cell gets the same density, the densest cover word found in the nearest METAR,
        // whereas the simulator reports cloud per cell.
        byte[] grid = new byte[64 * 64];
        for (int i = 0; i < grid.Length; i++)
          grid[i] = cover;
        this.Send(c, new Packet(SIMCONNECT_RECV_ID.CLOUD_STATE).U(q.U("request")).I(grid.Length).Bytes(grid));
        break;
      }
      case "WeatherSetModeTheme":
      case "WeatherSetModeServer":
      case "WeatherSetModeCustom":
      case "WeatherSetModeGlobal":
        this.weatherMode = (uint)Array.IndexOf(new string[] { "WeatherSetModeTheme", "WeatherSetModeServer", "WeatherSetModeCustom", "WeatherSetModeGlobal" }, q.Name);
        this.Raise("WeatherModeChanged", id => Event(SIMCONNECT_RECV_ID.EVENT_WEATHER_MODE, UnknownGroup, id, this.weatherMode));
        break;
      case "WeatherCreateThermal":
        this.thermals.Add(this.nextObjectID);
        this.Send(c, new Packet(SIMCONNECT_RECV_ID.ASSIGNED_OBJECT_ID).U(q.U("request")).U(this.nextObjectID++));
        break;
      case "WeatherRemoveThermal":
        if (!this.thermals.Remove(q.U("object")))
          this.Fail(c, q, 3, 1);
        break;

      // Client data
      case "MapClientDataNameToID":
        c.AreaNames[q.U("area")] = q.S("name");
        break;
      case "CreateClientData":
      {
        string name;
        if (!c.AreaNames.TryGetValue(q.U("area"), out name))
          this.Fail(c, q, 3, 1);
        else if (this.areas.ContainsKey(name))
          this.Fail(c, q, 32, 1);
        else
          this.areas[name] = new Area(c, new byte[q.U("size")], q.U("flags") == (uint)SIMCONNECT_CREATE_CLIENT_DATA_FLAG.READ_ONLY);
        break;
      }
      case "AddToClientDataDefinition":
      {
        if (!c.ClientDefines.ContainsKey(q.U("define")))
          c.ClientDefines[q.U("define")] = new List<int[]>();
        List<int[]> def = c.ClientDefines[q.U("define")];
        int size = (int)q.F["size"];
        size = (size < 0) ? ClientTypeSizes[-size - 1] : size;
        int offset = (int)q.F["offset"];
        if (offset == -1)
          offset = (def.Count == 0) ? 0 : def[def.Count - 1][0] + def[def.Count - 1][1];
        def.Add(new int[] { offset, size });
        break;
      }
      case "RequestClientData":
      {
        DataRequest d = new DataRequest(q.U("request"), q.U("define"), q.U("area"), q.U("period"), q.U("flags"), true);
        if (!c.AreaNames.ContainsKey(d.Target))
          this.Fail(c, q, 3, 1);
        else if (!c.ClientDefines.ContainsKey(d.Define))
          this.Fail(c, q, 3, 3);
        else
        {
          c.ClientRequests.Remove(d.Request);
          if (d.Period == (uint)SIMCONNECT_CLIENT_DATA_PERIOD.ONCE)
            this.SendData(c, d);
          else if (d.Period != (uint)SIMCONNECT_CLIENT_DATA_PERIOD.NEVER)
            c.ClientRequests[d.Request] = d;
        }
        break;
      }
      case "SetClientData":
      {
        string name;
        List<int[]> def;
        Area area = null;
        if (c.AreaNames.TryGetValue(q.U("area"), out name))
          this.areas.TryGetValue(name, out area);
        if (area == null)
          this.Fail(c, q, 3, 1);
        else if (!c.ClientDefines.TryGetValue(q.U("define"), out def))
          this.Fail(c, q, 3, 2);
        else if (area.ReadOnly && (area.Creator != c))
          this.Fail(c, q, 1, 1);
        else
        {
          Reader r = new Reader((byte[])q.F["data"], 0);
          foreach (int[] item in def)
          {
            byte[] b = r.Bytes(item[1]);
            Array.Copy(b, 0, area.Data, item[0], Math.Min(b.Length, area.Data.Length - item[0]));
          }
          foreach (Client o in this.clients)
            foreach (DataRequest d in o.ClientRequests.Values)
              if ((d.Period == (uint)SIMCONNECT_CLIENT_DATA_PERIOD.ON_SET) && (o.AreaNames[d.Target] == name))
                this.SendData(o, d);
        }
        break;
      }

      // Facilities
      case "RequestFacilitiesList":
      case "SubscribeToFacilities":
      {
        uint type = q.U("type");
        if (type >= FacilityKinds.Length)
        {
          this.Fail(c, q, 27, 1);
          break;
        }
        List<string[]> list = this.facilities.FindAll(f => f[0] == FacilityKinds[type]);
        Packet p = new Packet(FacilityLists[type]).U(q.U("request")).U((uint)list.Count).U(0).U(1);
        foreach (string[] f in list)
        {
          string[] kinds = FacilityFields[f[0]].Split(' ');
          for (int i = 0; i < kinds.Length; i++)
            p = (kinds[i] == "s9") ? p.S(f[i + 1], 9) : (kinds[i] == "d") ? p.D(Num(f[i + 1])) : (kinds[i] == "f") ? p.F((float)Num(f[i + 1])) : p.U(uint.Parse(f[i + 1]));
        }
        // the stand-in's facilities never change: a subscription gets the list once, and its end is only logged
        this.Send(c, p);
        break;
      }
    }
  }

  private SimObject Object( uint id )
  {
    SimObject o;
    this.objects.TryGetValue((id == SimConnect.USER_SIMOBJECT) ? 1 : id, out o);
    return o;
  }

  private Station StationAt( string icao )
  {
    return this.stations.Find(s => string.Equals(s.Icao, icao, StringComparison.OrdinalIgnoreCase));
  }

  // The nearest station that has an observation, or null.
  private Station Nearest( double lat, double lon )
  {
    Station best = null;
    double bestDistance = double.MaxValue;
    foreach (Station s in this.stations)
    {
      double dLat = s.Lat - lat;
      double dLon = (s.Lon - lon) * Math.Cos(lat * Math.PI / 180);
      if ((s.Metar != null) && (dLat * dLat + dLon * dLon < bestDistance))
      {
        best = s;
        bestDistance = dLat * dLat + dLon * dLon;
      }
    }
    return best;
  }
  #endregion

  #region Data
  private static Packet ObjectData( SIMCONNECT_RECV_ID id, uint request, SimObject o, uint define, List<Datum> def, uint flags, uint entry, uint outof )
  {
    Packet p = new Packet(id).U(request).U(o.ID).U(define).U(flags).U(entry).U(outof).U((uint)def.Count);
    foreach (Datum d in def)
      WriteValue(p, d.Type, o.Get(d.Name));
    return p;
  }

  // Sends one answer to a sim-object or client data request; with the CHANGED flag only when it changed.
  private void SendData( Client c, DataRequest d )
  {
    Packet p;
    if (d.IsClient)
    {
      Area area;
      if (!this.areas.TryGetValue(c.AreaNames[d.Target], out area))
        return;
      List<int[]> def = c.ClientDefines[d.Define];
      p = new Packet(SIMCONNECT_RECV_ID.CLIENT_DATA).U(d.Request).U(d.Target).U(d.Define).U(d.Flags).U(1).U(1).U((uint)def.Count);
      foreach (int[] item in def)
      {
        byte[] b = new byte[item[1]];
        Array.Copy(area.Data, item[0], b, 0, Math.Max(0, Math.Min(b.Length, area.Data.Length - item[0])));
        p.Bytes(b);
      }
    }
    else
    {
      SimObject o = this.Object(d.Target);
      if (o == null)
        return;
      p = ObjectData(SIMCONNECT_RECV_ID.SIMOBJECT_DATA, d.Request, o, d.Define, c.Defines[d.Define], d.Flags, 1, 1);
    }
    byte[] bytes = p.ToArray();
    if (((d.Flags & (uint)SIMCONNECT_DATA_REQUEST_FLAG.CHANGED) != 0) && (d.Last != null) && d.Last.SequenceEqual(bytes))
      return;
    d.Last = bytes;
    this.Send(c, p);
  }

  private void Tick( object state )
  {
    lock (this.sync)
    {
      if (!this.running)
        return;
      this.tick++;
      bool second = (this.tick % FrameRate == 0);
      foreach (Client c in this.clients)
      {
        foreach (DataRequest d in new List<DataRequest>(c.DataRequests.Values))
          if ((d.Period == (uint)SIMCONNECT_PERIOD.VISUAL_FRAME) || (d.Period == (uint)SIMCONNECT_PERIOD.SIM_FRAME) || (second && (d.Period == (uint)SIMCONNECT_PERIOD.SECOND)))
            this.SendData(c, d);
        foreach (DataRequest d in c.ClientRequests.Values)
          if ((d.Period == (uint)SIMCONNECT_CLIENT_DATA_PERIOD.VISUAL_FRAME) || (second && (d.Period == (uint)SIMCONNECT_CLIENT_DATA_PERIOD.SECOND)))
            this.SendData(c, d);
      }
      // Frame events always report 10 frames a second and a sim speed of 1, not measured values.
      this.Raise("Frame", id => Event(SIMCONNECT_RECV_ID.EVENT_FRAME, UnknownGroup, id, 0).F(FrameRate).F(1));
      if (second)
        this.Raise("1sec", id => Event(SIMCONNECT_RECV_ID.EVENT, UnknownGroup, id, 0));
      if (this.tick % (4 * FrameRate) == 0)
        this.Raise("4sec", id => Event(SIMCONNECT_RECV_ID.EVENT, UnknownGroup, id, 0));
      if (this.tick * 6 / FrameRate != (this.tick - 1) * 6 / FrameRate)
        this.Raise("6Hz", id => Event(SIMCONNECT_RECV_ID.EVENT, UnknownGroup, id, 0));
    }
  }

  // Reads one datum of a sim-object datatype (1 INT32 .. 16 XYZ) as it is stored: number, text or bytes.
  private static object ReadValue( Reader r, int type )
  {
    if (type >= 12)
      return r.Bytes(StructSizes[type - 12]);
    if (type == 11)
      return r.StrV();
    if (type >= 5)
      return r.Str(StringSizes[type - 5]);
    switch (type)
    {
      case 1: return (double)r.I();
      case 2: return (double)r.L();
      case 3: return (double)r.F();
      default: return r.D();
    }
  }

  // Writes a stored value in whatever datatype the definition asks.
  private static void WriteValue( Packet p, int type, object v )
  {
    if (type >= 12)
    {
      byte[] b = new byte[StructSizes[type - 12]];
      if (v is byte[])
        Array.Copy((byte[])v, b, Math.Min(b.Length, ((byte[])v).Length));
      p.Bytes(b);
    }
    else if (type >= 5)
      p.S(Text(v), (type == 11) ? -1 : StringSizes[type - 5]);
    else if (type == 1)
      p.I((int)(long)Number(v));
    else if (type == 2)
      p.L((long)Number(v));
    else if (type == 3)
      p.F((float)Number(v));
    else
      p.D(Number(v));
  }

  private static double Num( string s )
  {
    return double.Parse(s, CultureInfo.InvariantCulture);
  }

  private static double Number( object v )
  {
    double d = 0;
    if (v is double)
      return (double)v;
    if (v is string)
      double.TryParse((string)v, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
    return d;
  }

  private static string Text( object v )
  {
    return (v is double) ? ((double)v).ToString(CultureInfo.InvariantCulture) : (v as string) ?? "";
  }

  private static double[] InitPosition( byte[] b )
  {
    Reader r = new Reader(b, 0);
    return new double[] { r.D(), r.D(), r.D(), r.D(), r.D(), r.D(), r.U(), r.U() };
  }
  #endregion

  #region State
  private class Client
  {
    public int Number;
    public Stream Stream;
    public Dictionary<uint, List<Datum>> Defines = new Dictionary<uint, List<Datum>>();
    public Dictionary<uint, DataRequest> DataRequests = new Dictionary<uint, DataRequest>();
    public Dictionary<uint, string> EventNames = new Dictionary<uint, string>();
    public Dictionary<uint, HashSet<uint>> Groups = new Dictionary<uint, HashSet<uint>>();
    public Dictionary<uint, List<InputMap>> InputGroups = new Dictionary<uint, List<InputMap>>();
    public HashSet<uint> InputOn = new HashSet<uint>();
    public Dictionary<uint, Subscription> SystemEvents = new Dictionary<uint, Subscription>();
    public Dictionary<uint, string> AreaNames = new Dictionary<uint, string>();
    // client data definitions: define ID -> items of { offset, size }
    public Dictionary<uint, List<int[]>> ClientDefines = new Dictionary<uint, List<int[]>>();
    public Dictionary<uint, DataRequest> ClientRequests = new Dictionary<uint, DataRequest>();

    public Client( int number, Stream stream )
    {
      this.Number = number;
      this.Stream = stream;
    }
  }

  private class SimObject
  {
    public uint ID;
    public SIMCONNECT_SIMOBJECT_TYPE Kind;
    public Dictionary<string, object> Vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

    public SimObject( uint id, SIMCONNECT_SIMOBJECT_TYPE kind )
    {
      this.ID = id;
      this.Kind = kind;
    }

    public object Get( string name )
    {
      object v;
      this.Vars.TryGetValue(name, out v);
      return v;
    }

    public void Set( string name, object v )
    {
      this.Vars[name] = v;
      if (string.Equals(name, "Initial Position", StringComparison.OrdinalIgnoreCase))
      {
        string[] names = { "PLANE LATITUDE", "PLANE LONGITUDE", "PLANE ALTITUDE", "PLANE PITCH DEGREES", "PLANE BANK DEGREES", "PLANE HEADING DEGREES TRUE", "SIM ON GROUND", "AIRSPEED TRUE" };
        double[] values = InitPosition((byte[])v);
        for (int i = 0; i < names.Length; i++)
          this.Vars[names[i]] = values[i];
      }
    }
  }

  private class Datum
  {
    public string Name;
    public int Type;

    public Datum( string name, int type )
    {
      this.Name = name;
      this.Type = type;
    }
  }

  private class DataRequest
  {
    public uint Request;
    public uint Define;
    public uint Target;
    public uint Period;
    public uint Flags;
    public bool IsClient;
    public byte[] Last;

    public DataRequest( uint request, uint define, uint target, uint period, uint flags, bool isClient )
    {
      this.Request = request;
      this.Define = define;
      this.Target = target;
      this.Period = period;
      this.Flags = flags;
      this.IsClient = isClient;
    }
  }

  private class InputMap
  {
    public string Definition;
    public uint Down;
    public uint DownValue;
    public uint Up;
    public uint UpValue;

    public InputMap( string definition, uint down, uint downValue, uint up, uint upValue )
    {
      this.Definition = definition;
      this.Down = down;
      this.DownValue = downValue;
      this.Up = up;
      this.UpValue = upValue;
    }
  }

  private class Subscription
  {
    public string Name;
    public bool On = true;

    public Subscription( string name )
    {
      this.Name = name;
    }
  }

  private class MenuItem
  {
    public Client Owner;
    public string Text;
    public uint EventID;
    public uint Data;
    public uint Parent;

    public MenuItem( Client owner, string text, uint eventID, uint data, uint parent )
    {
      this.Owner = owner;
      this.Text = text;
      this.EventID = eventID;
      this.Data = data;
      this.Parent = parent;
    }
  }

  private class Station
  {
    public string Icao;
    public double Lat;
    public double Lon;
    public string Metar;

    public Station( string icao, double lat, double lon )
    {
      this.Icao = icao;
      this.Lat = lat;
      this.Lon = lon;
    }
  }

  private class Area
  {
    public Client Creator;
    public byte[] Data;
    public bool ReadOnly;

    public Area( Client creator, byte[] data, bool readOnly )
    {
      this.Creator = creator;
      this.Data = data;
      this.ReadOnly = readOnly;
    }
  }

  private class Request
  {
    public uint PacketID;
    public string Name;
    public Dictionary<string, object> F = new Dictionary<string, object>();

    public Request( uint packetID )
    {
      this.PacketID = packetID;
    }

    public uint U( string name )
    {
      return (uint)this.F[name];
    }

    public string S( string name )
    {
      return (string)this.F[name];
    }
  }
  #endregion

  #region Wire format
  private class Reader
  {
    private byte[] data;
    public int Position;

    public Reader( byte[] data, int position )
    {
      this.data = data;
      this.Position = position;
    }

    public byte[] Bytes( int length )
    {
      byte[] b = new byte[length];
      Array.Copy(this.data, this.Position, b, 0, Math.Max(0, Math.Min(length, this.data.Length - this.Position)));
      this.Position += length;
      return b;
    }

    public uint U() { return BitConverter.ToUInt32(this.Bytes(4), 0); }
    public int I() { return BitConverter.ToInt32(this.Bytes(4), 0); }
    public long L() { return BitConverter.ToInt64(this.Bytes(8), 0); }
    public float F() { return BitConverter.ToSingle(this.Bytes(4), 0); }
    public double D() { return BitConverter.ToDouble(this.Bytes(8), 0); }

    // A string in length bytes, ending at its first NUL.
    public string Str( int length )
    {
      string s = Encoding.UTF8.GetString(this.Bytes(length));
      return (s.IndexOf('\0') >= 0) ? s.Substring(0, s.IndexOf('\0')) : s;
    }

    // A variable string: its text, a NUL and padding up to a multiple of 4 bytes.
    public string StrV()
    {
      int end = Array.IndexOf(this.data, (byte)0, this.Position);
      int length = ((end < 0) ? this.data.Length : end) - this.Position;
      return this.Str(length + 4 - length % 4);
    }

    // A counted string: its length, then its text and a NUL; NULs inside the text are kept.
    public string Counted()
    {
      byte[] b = this.Bytes(this.I());
      return Encoding.UTF8.GetString(b, 0, Math.Max(0, b.Length - 1));
    }
  }

  private class Packet
  {
    private MemoryStream stream = new MemoryStream();
    private BinaryWriter writer;

    public Packet( SIMCONNECT_RECV_ID id )
    {
      this.writer = new BinaryWriter(this.stream);
      this.writer.Write(0);
      this.writer.Write(4);
      this.writer.Write((uint)id);
    }

    public Packet U( uint v ) { this.writer.Write(v); return this; }
    public Packet I( int v ) { this.writer.Write(v); return this; }
    public Packet L( long v ) { this.writer.Write(v); return this; }
    public Packet F( float v ) { this.writer.Write(v); return this; }
    public Packet D( double v ) { this.writer.Write(v); return this; }
    public Packet G( Guid v ) { this.writer.Write(v.ToByteArray()); return this; }
    public Packet Bytes( byte[] v ) { this.writer.Write(v); return this; }

    // A string in size bytes; size -1 pads text and NUL to a multiple of 4, size 0 writes text and NUL.
    public Packet S( string s, int size )
    {
      byte[] text = Encoding.UTF8.GetBytes(s);
      if (size == -1)
        size = text.Length + 4 - text.Length % 4;
      else if (size == 0)
        size = text.Length + 1;
      byte[] b = new byte[size];
      Array.Copy(text, b, Math.Min(text.Length, size - 1));
      this.writer.Write(b);
      return this;
    }

    public byte[] ToArray()
    {
      byte[] b = this.stream.ToArray();
      BitConverter.GetBytes(b.Length).CopyTo(b, 0);
      return b;
    }
  }
  #endregion
}
}
