/*
 * Implements a managed client for the SimConnect wire protocol over a TCP socket or a named pipe.
 * Public methods encode each request into a SendPacket buffer behind a 16-byte header and hand it
 * to Networking, whose single send thread writes packets in the order they were queued. Incoming
 * bytes are framed by a 4-byte length prefix, wrapped in a ReceivePacket and passed to
 * ProcessReceivedPacket, which decodes each message kind and raises the matching public event.
 * Data structures are described by attributes; DataStructureManager turns each tagged type into an
 * ordered member list that drives definition registration, sizing, encoding and decoding by
 * reflection. Open must come before any other request, since it creates both the connection and
 * the structure registry, and Close discards both.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Reflection;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO.Pipes;
using System.IO;
using Microsoft.Win32;

namespace EVDERIA.SimConnect
{
/// <summary>
/// One instance owns one connection at a time. Every public send method returns the sequence ID
/// written into the packet header, not a status code; errors reported by the other side arrive
/// later through OnRecvException.
/// </summary>
public sealed class SimConnect
{
  #region Delegates
  /// <summary>
  /// Each delegate takes this instance and a record decoded from one incoming message.
  /// ProcessReceivedPacket builds a new record per message; only the payload object inside data
  /// messages may be a caller-supplied instance that is reused across replies.
  /// </summary>
  public delegate void RecvAirportListEventHandler( SimConnect sender, SIMCONNECT_RECV_AIRPORT_LIST data );
  public delegate void RecvAssignedObjectIdEventHandler( SimConnect sender, SIMCONNECT_RECV_ASSIGNED_OBJECT_ID data );
  public delegate void RecvClientDataEventHandler( SimConnect sender, SIMCONNECT_RECV_CLIENT_DATA data );
  public delegate void RecvCloudStateEventHandler( SimConnect sender, SIMCONNECT_RECV_CLOUD_STATE data );
  public delegate void RecvCustomActionEventHandler( SimConnect sender, SIMCONNECT_RECV_CUSTOM_ACTION data );
  public delegate void RecvEventEventHandler( SimConnect sender, SIMCONNECT_RECV_EVENT data );
  public delegate void RecvEventFilenameEventHandler( SimConnect sender, SIMCONNECT_RECV_EVENT_FILENAME data );
  public delegate void RecvEventFrameEventHandler( SimConnect sender, SIMCONNECT_RECV_EVENT_FRAME data );
  public delegate void RecvEventMultiplayerClientStartedEventHandler( SimConnect sender, SIMCONNECT_RECV_EVENT_MULTIPLAYER_CLIENT_STARTED data );
  public delegate void RecvEventMultiplayerServerStartedEventHandler( SimConnect sender, SIMCONNECT_RECV_EVENT_MULTIPLAYER_SERVER_STARTED data );
  public delegate void RecvEventMultiplayerSessionEndedEventHandler( SimConnect sender, SIMCONNECT_RECV_EVENT_MULTIPLAYER_SESSION_ENDED data );
  public delegate void RecvEventObjectAddremoveEventHandler( SimConnect sender, SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE data );
  public delegate void RecvEventRaceEndEventHandler( SimConnect sender, SIMCONNECT_RECV_EVENT_RACE_END data );
  public delegate void RecvEventRaceLapEventHandler( SimConnect sender, SIMCONNECT_RECV_EVENT_RACE_LAP data );
  public delegate void RecvEventWeatherModeEventHandler( SimConnect sender, SIMCONNECT_RECV_EVENT_WEATHER_MODE data );
  public delegate void RecvExceptionEventHandler( SimConnect sender, SIMCONNECT_RECV_EXCEPTION data );
  public delegate void RecvNdbListEventHandler( SimConnect sender, SIMCONNECT_RECV_NDB_LIST data );
  public delegate void RecvNullEventHandler( SimConnect sender, SIMCONNECT_RECV data );
  public delegate void RecvOpenEventHandler( SimConnect sender, SIMCONNECT_RECV_OPEN data );
  public delegate void RecvQuitEventHandler( SimConnect sender, SIMCONNECT_RECV data );
  public delegate void RecvReservedKeyEventHandler( SimConnect sender, SIMCONNECT_RECV_RESERVED_KEY data );
  public delegate void RecvSimobjectDataBytypeEventHandler( SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data );
  public delegate void RecvSimobjectDataEventHandler( SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data );
  public delegate void RecvSystemStateEventHandler( SimConnect sender, SIMCONNECT_RECV_SYSTEM_STATE data );
  public delegate void RecvVorListEventHandler( SimConnect sender, SIMCONNECT_RECV_VOR_LIST data );
  public delegate void RecvWaypointListEventHandler( SimConnect sender, SIMCONNECT_RECV_WAYPOINT_LIST data );
  public delegate void RecvWeatherObservationEventHandler( SimConnect sender, SIMCONNECT_RECV_WEATHER_OBSERVATION data );
  #endregion
  
  #region Events
  /// <summary>
  /// Events are raised synchronously from ProcessReceivedPacket, so handlers run on whichever
  /// thread delivers packets: the receive thread, the UI thread reached through the sync object, or
  /// a thread-pool thread when serialization is off. On the serialized path a handler that blocks
  /// delays every later message.
  /// </summary>
  public event RecvExceptionEventHandler OnRecvException;
  public event RecvOpenEventHandler OnRecvOpen;
  public event RecvQuitEventHandler OnRecvQuit;
  public event RecvEventEventHandler OnRecvEvent;
  public event RecvEventObjectAddremoveEventHandler OnRecvEventObjectAddremove;
  public event RecvEventFilenameEventHandler OnRecvEventFilename;
  public event RecvEventFrameEventHandler OnRecvEventFrame;
  public event RecvSimobjectDataEventHandler OnRecvSimobjectData;
  public event RecvSimobjectDataBytypeEventHandler OnRecvSimobjectDataBytype;
  public event RecvWeatherObservationEventHandler OnRecvWeatherObservation;
  public event RecvCloudStateEventHandler OnRecvCloudState;
  public event RecvAssignedObjectIdEventHandler OnRecvAssignedObjectId;
  public event RecvReservedKeyEventHandler OnRecvReservedKey;
  public event RecvCustomActionEventHandler OnRecvCustomAction;
  public event RecvSystemStateEventHandler OnRecvSystemState;
  public event RecvClientDataEventHandler OnRecvClientData;
  public event RecvEventWeatherModeEventHandler OnRecvEventWeatherMode;
  public event RecvAirportListEventHandler OnRecvAirportList;
  public event RecvVorListEventHandler OnRecvVorList;
  public event RecvNdbListEventHandler OnRecvNdbList;
  public event RecvWaypointListEventHandler OnRecvWaypointList;
  public event RecvEventMultiplayerServerStartedEventHandler OnRecvEventMultiplayerServerStarted;
  public event RecvEventMultiplayerClientStartedEventHandler OnRecvEventMultiplayerClientStarted;
  public event RecvEventMultiplayerSessionEndedEventHandler OnRecvEventMultiplayerSessionEnded;
  public event RecvEventRaceEndEventHandler OnRecvEventRaceEnd;
  public event RecvEventRaceLapEventHandler OnRecvEventRaceLap;
  #endregion
  
  /// <summary>
  /// Passed to Networking at Open. True queues packets for one receive thread so events arrive in
  /// order; false dispatches each packet asynchronously, so handlers may overlap and run out of
  /// order, and the sync object is then never consulted.
  /// </summary>
  private bool SerializeNetworkPackets = true;
  
  /// <summary>
  /// Object ID 0 is what every ...ToUser and ...OnUserSimObject overload passes as dwObjectID.
  /// </summary>
  public const uint USER_SIMOBJECT = 0;
  /// <summary>
  /// Added to every SIMCONNECT_SEND_ID in the packet header, so Open (1) goes out as 0xF0000001.
  /// </summary>
  private const uint SIMCONNECT_SEND_ID_START = 0xF0000000;
  
  /// <summary>
  /// Created by each Open overload and set to null by Close; every send method checks it first and
  /// throws SimConnectException when it is null.
  /// </summary>
  private Networking network;
  /// <summary>
  /// Stored by OpenCommon and written into the Open handshake once the transport reports it is
  /// connected.
  /// </summary>
  private string strAppName;
  /// <summary>
  /// Optional WinForms control or WPF dispatcher. Networking validates it when Open builds the
  /// transport, so an unsupported object is rejected at Open rather than in the constructor.
  /// </summary>
  private object SyncObject = null;
  /// <summary>
  /// Registry of tagged data types. It is replaced by a new instance on every Open and set to null
  /// on Close, so all registrations and define IDs last for a single connection.
  /// </summary>
  private DataStructureManager dsm;
  private bool bUsingPipes = false;
  
  /// <summary>
  /// Starts at 1 and advances for every packet built; Close resets it, so packet IDs restart with
  /// each connection.
  /// </summary>
  private IDManager packetID = new IDManager();
  /// <summary>
  /// The value most recently handed out by packetID.Next, which is 0 before any packet has been
  /// built. When several threads send, it may belong to another caller's packet.
  /// </summary>
  public int LastSentPacketID { get { return packetID.Last; } }

  /// <summary>
  /// Caller-supplied instances keyed by request ID (the enum passed through Convert.ToUInt32). A
  /// SIMOBJECT_DATA or SIMOBJECT_DATA_BYTYPE reply with that request ID is decoded into the stored
  /// instance instead of a new object. A repeated request replaces the entry, and nothing here
  /// removes entries, not even Close.
  /// </summary>
  private Dictionary<uint, RequestData> DataRequests = new Dictionary<uint,RequestData>();
  /// <summary>
  /// Same role as DataRequests for CLIENT_DATA replies; because it is a separate dictionary, the
  /// same request ID can be used for both kinds without one overwriting the other.
  /// </summary>
  private Dictionary<uint, RequestData> ClientDataRequests = new Dictionary<uint,RequestData>();
  
  #region Constructors
  /// <summary>
  /// No UI marshalling and serialized, in-order delivery.
  /// </summary>
  public SimConnect()
  {
    SyncObject = null;
    SerializeNetworkPackets = true;
  }
  
  /// <summary>
  /// syncObject must be a WinForms Control or a WPF Dispatcher, or a subclass of one; the check
  /// runs in Networking when Open is called.
  /// </summary>
  public SimConnect( object syncObject )
  {
	  SyncObject = syncObject;
	  SerializeNetworkPackets = true;
  }
  
  /// <summary>
  /// With bSerialize false, packets are handled on thread-pool threads and may be processed
  /// concurrently; see SerializeNetworkPackets.
  /// </summary>
  public SimConnect( bool bSerialize )
  {
    SyncObject = null;
    SerializeNetworkPackets = bSerialize;
  }
  
  /// <summary>
  /// Combines both settings; the sync object takes effect only when bSerialize is true, because
  /// only the receive thread consults it.
  /// </summary>
  public SimConnect( object syncObject, bool bSerialize )
  {
	  SyncObject = syncObject;
	  SerializeNetworkPackets = bSerialize;
  }
  #endregion

  #region Process Incoming Packets
  /// <summary>
  /// Decodes one message body and raises its event. The receive callbacks have already consumed the
  /// 4-byte length prefix, so the first word read here is stored as dwVersion and the second
  /// selects the case. Each case reads its fields in wire order. Most Decode calls return zero or
  /// empty instead of throwing when the body is short, so a truncated message yields default
  /// fields. IDs not listed fall through the switch and are dropped without an event.
  /// </summary>
  private void ProcessReceivedPacket( Networking sender, ReceivePacket packet )
  {
    uint dwSize = packet.DecodeUInt32();
    SIMCONNECT_RECV_ID dwID = (SIMCONNECT_RECV_ID)packet.DecodeUInt32();
      
    switch (dwID)
    {
      // Three words follow the header in this order: exception code, send ID, then index. They are
      // passed to the handler as received.
      case SIMCONNECT_RECV_ID.EXCEPTION:
      {
        SIMCONNECT_RECV_EXCEPTION data = new SIMCONNECT_RECV_EXCEPTION();
        data.dwVersion = dwSize;
        data.dwID = dwID;
        data.dwException = packet.DecodeUInt32();
        data.dwSendID = packet.DecodeUInt32();
        data.dwIndex = packet.DecodeUInt32();
        
        if (this.OnRecvException != null)
          this.OnRecvException(this, data);
        break;
      }
      
      // The predefined layouts must exist before anything encodes, decodes or sizes an
      // INITPOSITION, MARKERSTATE, WAYPOINT, LATLONALT or XYZ member. EncodeData, DecodeData,
      // SizeData and the AI creation methods look them up in the Predefined table and get null
      // until this message has been handled. The three _INTERNAL wrappers are also sent to the
      // server as sim-object definitions, each taking the next SimObject define ID.
      case SIMCONNECT_RECV_ID.OPEN:
      {
        //register basic datatypes - these are usually needed
        this.dsm.RegisterDataStructure(typeof(SIMCONNECT_DATA_INITPOSITION), DataStructType.Predefined);
        this.RegisterDataDefinition(typeof(SIMCONNECT_DATA_INITPOSITION_INTERNAL));
        this.dsm.RegisterDataStructure(typeof(SIMCONNECT_DATA_MARKERSTATE), DataStructType.Predefined);
        this.RegisterDataDefinition(typeof(SIMCONNECT_DATA_MARKERSTATE_INTERNAL));
        this.dsm.RegisterDataStructure(typeof(SIMCONNECT_DATA_WAYPOINT), DataStructType.Predefined);
        this.RegisterDataDefinition(typeof(SIMCONNECT_DATA_WAYPOINT_INTERNAL));
        this.dsm.RegisterDataStructure(typeof(SIMCONNECT_DATA_LATLONALT), DataStructType.Predefined);
        this.dsm.RegisterDataStructure(typeof(SIMCONNECT_DATA_XYZ), DataStructType.Predefined);

        SIMCONNECT_RECV_OPEN data = new SIMCONNECT_RECV_OPEN();
        data.dwVersion = dwSize;
        data.dwID = dwID;
        // The name sits in a fixed 256-byte field. DecodeString stops at the first zero byte but
        // still advances the full 256 bytes, which keeps the version words after it aligned.
        data.szApplicationName = packet.DecodeString(256);
        data.dwApplicationVersionMajor = packet.DecodeUInt32();
        data.dwApplicationVersionMinor = packet.DecodeUInt32();
        data.dwApplicationBuildMajor = packet.DecodeUInt32();
        data.dwApplicationBuildMinor = packet.DecodeUInt32();
        data.dwSimConnectVersionMajor = packet.DecodeUInt32();
        data.dwSimConnectVersionMinor = packet.DecodeUInt32();
        data.dwSimConnectBuildMajor = packet.DecodeUInt32();
        data.dwSimConnectBuildMinor = packet.DecodeUInt32();
        data.dwReserved1 = packet.DecodeUInt32();
        data.dwReserved2 = packet.DecodeUInt32();
        
        if (this.OnRecvOpen != null)
          this.OnRecvOpen(this, data);
        break;
      }
      
      case SIMCONNECT_RECV_ID.QUIT:
      {
        // Only the header fields are filled; no body is read for QUIT.
        SIMCONNECT_RECV_QUIT data = new SIMCONNECT_RECV_QUIT();
        data.dwVersion = dwSize;
        data.dwID = dwID;
        
        if (this.OnRecvQuit != null)
          this.OnRecvQuit(this, data);
        break;
      }
      
      case SIMCONNECT_RECV_ID.EVENT:
      {
        // ProcessEventCommon reads the group, event and data words. Every event-style case below
        // calls it before reading its own extra fields, because those fields follow the three
        // common words on the wire.
        SIMCONNECT_RECV_EVENT data = new SIMCONNECT_RECV_EVENT();
        data.dwVersion = dwSize;
        data.dwID = dwID;
        
        this.ProcessEventCommon(packet, data);

        if (this.OnRecvEvent != null)
          this.OnRecvEvent(this, data);
        break;
      }
      
      case SIMCONNECT_RECV_ID.EVENT_OBJECT_ADDREMOVE:
      {
        SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE data = new SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE();
        data.dwVersion = dwSize;
        data.dwID = dwID;
        
        this.ProcessEventCommon(packet, data);
        
        // The object type is the first word after the three common event words.
        data.eObjType = (SIMCONNECT_SIMOBJECT_TYPE)packet.DecodeUInt32();

        if (this.OnRecvEventObjectAddremove != null)
          this.OnRecvEventObjectAddremove(this, data);
        break;
      }
      
      case SIMCONNECT_RECV_ID.EVENT_FILENAME:
      {
        SIMCONNECT_RECV_EVENT_FILENAME data = new SIMCONNECT_RECV_EVENT_FILENAME();
        data.dwVersion = dwSize;
        data.dwID = dwID;
        
        this.ProcessEventCommon(packet, data);
        
        // A fixed 260-byte (MaxPath) file name field, followed by a flags word.
        data.szFileName = packet.DecodeString(SimConnect.LocalConstants.MaxPath);
        data.dwFlags = packet.DecodeUInt32();

        if (this.OnRecvEventFilename != null)
          this.OnRecvEventFilename(this, data);
        break;
      }
      
      case SIMCONNECT_RECV_ID.EVENT_FRAME:
      {
        SIMCONNECT_RECV_EVENT_FRAME data = new SIMCONNECT_RECV_EVENT_FRAME();
        data.dwVersion = dwSize;
        data.dwID = dwID;
        
        this.ProcessEventCommon(packet, data);
        
        data.fFrameRate = packet.DecodeFloat32();
        data.fSimSpeed = packet.DecodeFloat32();

        if (this.OnRecvEventFrame != null)
          this.OnRecvEventFrame(this, data);
        break;
      }

      // These three data message kinds share one header layout (ProcessSimObjectDataCommon). They
      // differ only in the record type built, the definition table searched and the event raised.
      // dsm is null after Close, and the message is then dropped without an event.
      case SIMCONNECT_RECV_ID.SIMOBJECT_DATA:
      case SIMCONNECT_RECV_ID.SIMOBJECT_DATA_BYTYPE:
      case SIMCONNECT_RECV_ID.CLIENT_DATA:
      {
        SIMCONNECT_RECV_DATA_BASE data;
        
        if (this.dsm != null)
        {
          if (dwID == SIMCONNECT_RECV_ID.SIMOBJECT_DATA)
          {
            data = new SIMCONNECT_RECV_SIMOBJECT_DATA();
          }
          else if (dwID == SIMCONNECT_RECV_ID.SIMOBJECT_DATA_BYTYPE)
          {
            data = new SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE();
          }
          else if (dwID == SIMCONNECT_RECV_ID.CLIENT_DATA)
          {
            data = new SIMCONNECT_RECV_CLIENT_DATA();
          }
          else
          {
            break;
          }
          data.dwVersion = dwSize;
          data.dwID = dwID;
          
          this.ProcessSimObjectDataCommon(packet, data);
          
          // A nonzero dwoutof means the reply carries a payload. The define ID is looked up in the
          // Client table for CLIENT_DATA and in the SimObject table otherwise. If no such
          // definition is registered, the message is dropped with no event, because there is no
          // layout to decode it with.
          if (data.dwoutof != 0)
          {
            DataStructData dsd = this.dsm.GetDSDByID(data.dwDefineID,
              (dwID == SIMCONNECT_RECV_ID.CLIENT_DATA ? DataStructType.Client : DataStructType.SimObject));      
          
            if (dsd == null)
              break;

            // When the request came through a generic overload, its stored instance receives the
            // data, so a periodic request overwrites the same object on every reply and handlers
            // see it change. Otherwise Activator.CreateInstance makes a new object of the
            // registered type, which needs a parameterless constructor unless it is a value type.
            Dictionary<uint, RequestData> requests = (dwID == SIMCONNECT_RECV_ID.CLIENT_DATA ? this.ClientDataRequests : this.DataRequests);
            if (requests.ContainsKey(data.dwRequestID))
              data.dwData = requests[data.dwRequestID].data;

            if (data.dwData == null)
              data.dwData = Activator.CreateInstance(dsd.type);
              
            // Members are read in the registered layout order, which is also the order in which
            // RegisterDataDefinition or the client variant sent the items to the server.
            packet.DecodeData(this.dsm, dsd, data.dwData);
          }
          
          // The event fires even when dwoutof is 0, with dwData left unset.
          if (dwID == SIMCONNECT_RECV_ID.SIMOBJECT_DATA)
          {
            if (this.OnRecvSimobjectData != null)
              this.OnRecvSimobjectData(this, (SIMCONNECT_RECV_SIMOBJECT_DATA)data);
          }
          else if (dwID == SIMCONNECT_RECV_ID.SIMOBJECT_DATA_BYTYPE)
          {
            if (this.OnRecvSimobjectDataBytype != null)
              this.OnRecvSimobjectDataBytype(this, (SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE)data);
          }
          else if (dwID == SIMCONNECT_RECV_ID.CLIENT_DATA)
          {
            if (this.OnRecvClientData != null)
              this.OnRecvClientData(this, (SIMCONNECT_RECV_CLIENT_DATA)data);
          }
        }
        break;
      }
 
      // The METAR text fills the rest of the body. DataLeft is passed as the field size, so
      // decoding stops at the first zero byte or at the end of the body.
      case SIMCONNECT_RECV_ID.WEATHER_OBSERVATION:
      {
        SIMCONNECT_RECV_WEATHER_OBSERVATION data = new SIMCONNECT_RECV_WEATHER_OBSERVATION();
        data.dwVersion = dwSize;
        data.dwID = dwID;
        data.dwRequestID = packet.DecodeUInt32();
        data.szMetar = packet.DecodeString(packet.DataLeft);
        
        if (this.OnRecvWeatherObservation != null)
          this.OnRecvWeatherObservation(this, data);
        break;
      }
      
      case SIMCONNECT_RECV_ID.CLOUD_STATE:
      {
        SIMCONNECT_RECV_CLOUD_STATE data = new SIMCONNECT_RECV_CLOUD_STATE();
        data.dwVersion = dwSize;
        data.dwID = dwID;
        data.dwRequestID = packet.DecodeUInt32();
        // rgData is length-prefixed. DecodeBytes reads an Int32 count first and returns null when
        // that count is negative or larger than what remains.
        data.rgData = packet.DecodeBytes();
        
        if (this.OnRecvCloudState != null)
          this.OnRecvCloudState(this, data);
        break;
      }
     
      case SIMCONNECT_RECV_ID.ASSIGNED_OBJECT_ID:
      {
        SIMCONNECT_RECV_ASSIGNED_OBJECT_ID data = new SIMCONNECT_RECV_ASSIGNED_OBJECT_ID();
        data.dwVersion = dwSize;
        data.dwID = dwID;
        data.dwRequestID = packet.DecodeUInt32();
        data.dwObjectID = packet.DecodeUInt32();
        
        if (this.OnRecvAssignedObjectId != null)
          this.OnRecvAssignedObjectId(this, data);
        break;
      }
      
      case SIMCONNECT_RECV_ID.RESERVED_KEY:
      {
        SIMCONNECT_RECV_RESERVED_KEY data = new SIMCONNECT_RECV_RESERVED_KEY();
        data.dwVersion = dwSize;
        data.dwID = dwID;
        // Two fixed fields of 30 and 50 bytes, each read up to its first zero byte and then
        // skipped in full.
        data.szChoiceReserved = packet.DecodeString(30);
        data.szReservedKey = packet.DecodeString(50);
        
        if (this.OnRecvReservedKey != null)
          this.OnRecvReservedKey(this, data);
        break;
      }
      
      case SIMCONNECT_RECV_ID.CUSTOM_ACTION:
      {
        SIMCONNECT_RECV_CUSTOM_ACTION data = new SIMCONNECT_RECV_CUSTOM_ACTION();
        data.dwVersion = dwSize;
        data.dwID = dwID;
        
        // After the common event words come a 16-byte GUID, a wait flag, and a payload string that
        // DecodeString with no argument reads behind an Int32 length prefix.
        this.ProcessEventCommon(packet, data);
        
        data.GuidInstanceId = packet.DecodeGuid();
        data.dwWaitForCompletion = packet.DecodeUInt32();
        data.szPayLoad = packet.DecodeString();
        
        if (this.OnRecvCustomAction != null)
          this.OnRecvCustomAction(this, data);
        break;
      }
      
      case SIMCONNECT_RECV_ID.SYSTEM_STATE:
      {
        SIMCONNECT_RECV_SYSTEM_STATE data = new SIMCONNECT_RECV_SYSTEM_STATE();
        data.dwVersion = dwSize;
        data.dwID = dwID;
        data.dwRequestID = packet.DecodeUInt32();
        // All three value fields are always read, whatever state was requested; the string is a
        // fixed 260-byte field.
        data.dwInteger = packet.DecodeUInt32();
        data.fFloat = packet.DecodeFloat32();
        data.szString = packet.DecodeString(260);
        
        if (this.OnRecvSystemState != null)
          this.OnRecvSystemState(this, data);
        break;
      }

      case SIMCONNECT_RECV_ID.EVENT_WEATHER_MODE:
      {
        SIMCONNECT_RECV_EVENT_WEATHER_MODE data = new SIMCONNECT_RECV_EVENT_WEATHER_MODE();
        data.dwVersion = dwSize;
        data.dwID = dwID;
        
        this.ProcessEventCommon(packet, data);

        if (this.OnRecvEventWeatherMode != null)
          this.OnRecvEventWeatherMode(this, data);
        break;
      }

      case SIMCONNECT_RECV_ID.AIRPORT_LIST:
      {
        SIMCONNECT_RECV_AIRPORT_LIST data = new SIMCONNECT_RECV_AIRPORT_LIST();
        data.dwVersion = dwSize;
        data.dwID = dwID;
        
        // ProcessFacilitiesListCommon reads the request ID, the entry count and the
        // entrynumber/outof pair. Entries are decoded only when both outof and the count are
        // nonzero; otherwise rgData stays unassigned and the event still fires.
        this.ProcessFacilitiesListCommon(packet, data);
        
        if (data.dwoutof != 0 && data.dwArraySize != 0)
        {
          data.rgData = new SIMCONNECT_DATA_FACILITY_AIRPORT[data.dwArraySize];
          // Entries are fixed-size records read back to back with no per-entry prefix. The extra
          // fields of each kind must therefore be read in exact order, or every later entry is
          // misread.
          for (int i = 0; i < data.dwArraySize; i++)
          {
            data.rgData[i] = new SIMCONNECT_DATA_FACILITY_AIRPORT();
            this.ProcessFacilitiesDataCommon(packet, data.rgData[i]);
          }
        }
        
        if (this.OnRecvAirportList != null)
          this.OnRecvAirportList(this, data);
        break;
      }
     
      case SIMCONNECT_RECV_ID.VOR_LIST:
      {
        SIMCONNECT_RECV_VOR_LIST data = new SIMCONNECT_RECV_VOR_LIST();
        data.dwVersion = dwSize;
        data.dwID = dwID;

        this.ProcessFacilitiesListCommon(packet, data);
        
        if (data.dwoutof != 0 && data.dwArraySize != 0)
        {
          data.rgData = new SIMCONNECT_DATA_FACILITY_VOR[data.dwArraySize];
          for (int i = 0; i < data.dwArraySize; i++)
          {
            data.rgData[i] = new SIMCONNECT_DATA_FACILITY_VOR();
            this.ProcessFacilitiesDataCommon(packet, data.rgData[i]);
            // After the 33-byte common block, a VOR entry carries magnetic variation, frequency,
            // flags, localizer, three doubles for the glide-slope position, and the glide-slope
            // angle, 48 bytes in all.
            data.rgData[i].fMagVar = packet.DecodeFloat32();
            data.rgData[i].fFrequency = packet.DecodeUInt32();
            data.rgData[i].Flags = (SIMCONNECT_VOR_FLAGS)packet.DecodeUInt32();
            data.rgData[i].fLocalizer = packet.DecodeFloat32();
            data.rgData[i].GlideLat = packet.DecodeFloat64();
            data.rgData[i].GlideLon = packet.DecodeFloat64();
            data.rgData[i].GlideAlt = packet.DecodeFloat64();
            data.rgData[i].fGlideSlopeAngle = packet.DecodeFloat32();
          }
        }
        
        if (this.OnRecvVorList != null)
          this.OnRecvVorList(this, data);
        break;
      }
     
      case SIMCONNECT_RECV_ID.NDB_LIST:
      {
        SIMCONNECT_RECV_NDB_LIST data = new SIMCONNECT_RECV_NDB_LIST();
        data.dwVersion = dwSize;
        data.dwID = dwID;

        this.ProcessFacilitiesListCommon(packet, data);
        
        if (data.dwoutof != 0 && data.dwArraySize != 0)
        {
          data.rgData = new SIMCONNECT_DATA_FACILITY_NDB[data.dwArraySize];
          for (int i = 0; i < data.dwArraySize; i++)
          {
            data.rgData[i] = new SIMCONNECT_DATA_FACILITY_NDB();
            this.ProcessFacilitiesDataCommon(packet, data.rgData[i]);
            data.rgData[i].fMagVar = packet.DecodeFloat32();
            data.rgData[i].fFrequency = packet.DecodeUInt32();
          }
        }
        
        if (this.OnRecvNdbList != null)
          this.OnRecvNdbList(this, data);
        break;
      }
      
      case SIMCONNECT_RECV_ID.WAYPOINT_LIST:
      {
        SIMCONNECT_RECV_WAYPOINT_LIST data = new SIMCONNECT_RECV_WAYPOINT_LIST();
        data.dwVersion = dwSize;
        data.dwID = dwID;
        
        this.ProcessFacilitiesListCommon(packet, data);
        
        if (data.dwoutof != 0 && data.dwArraySize != 0)
        {
          data.rgData = new SIMCONNECT_DATA_FACILITY_WAYPOINT[data.dwArraySize];
          for (int i = 0; i < data.dwArraySize; i++)
          {
            data.rgData[i] = new SIMCONNECT_DATA_FACILITY_WAYPOINT();
            this.ProcessFacilitiesDataCommon(packet, data.rgData[i]);
            data.rgData[i].fMagVar = packet.DecodeFloat32();
          }
        }
        
        if (this.OnRecvWaypointList != null)
          this.OnRecvWaypointList(this, data);
        break;
      }
      
      case SIMCONNECT_RECV_ID.EVENT_MULTIPLAYER_SERVER_STARTED:
      {
        SIMCONNECT_RECV_EVENT_MULTIPLAYER_SERVER_STARTED data = new SIMCONNECT_RECV_EVENT_MULTIPLAYER_SERVER_STARTED();
        data.dwVersion = dwSize;
        data.dwID = dwID;

        this.ProcessEventCommon(packet, data);

        if (this.OnRecvEventMultiplayerServerStarted != null)
          this.OnRecvEventMultiplayerServerStarted(this, data);
        break;
      }

      case SIMCONNECT_RECV_ID.EVENT_MULTIPLAYER_CLIENT_STARTED:
      {
        SIMCONNECT_RECV_EVENT_MULTIPLAYER_CLIENT_STARTED data = new SIMCONNECT_RECV_EVENT_MULTIPLAYER_CLIENT_STARTED();
        data.dwVersion = dwSize;
        data.dwID = dwID;
        
        this.ProcessEventCommon(packet, data);

        if (this.OnRecvEventMultiplayerClientStarted != null)
          this.OnRecvEventMultiplayerClientStarted(this, data);
        break;
      }

      case SIMCONNECT_RECV_ID.EVENT_MULTIPLAYER_SESSION_ENDED:
      {
        SIMCONNECT_RECV_EVENT_MULTIPLAYER_SESSION_ENDED data = new SIMCONNECT_RECV_EVENT_MULTIPLAYER_SESSION_ENDED();
        data.dwVersion = dwSize;
        data.dwID = dwID;

        this.ProcessEventCommon(packet, data);

        if (this.OnRecvEventMultiplayerSessionEnded != null)
          this.OnRecvEventMultiplayerSessionEnded(this, data);
        break;
      }

      // The racer number comes before the shared race-result block; EVENT_RACE_LAP below has the
      // same shape, with a lap index in that slot.
      case SIMCONNECT_RECV_ID.EVENT_RACE_END:
      {
        SIMCONNECT_RECV_EVENT_RACE_END data = new SIMCONNECT_RECV_EVENT_RACE_END();
        data.dwVersion = dwSize;
        data.dwID = dwID;
        
        this.ProcessEventCommon(packet, data);
        
        data.dwRacerNumber = packet.DecodeUInt32();

        data.RacerData = this.ProcessRaceResultsCommon(packet);

        if (this.OnRecvEventRaceEnd != null)
          this.OnRecvEventRaceEnd(this, data);
        break;
      }

      case SIMCONNECT_RECV_ID.EVENT_RACE_LAP:
      {
        SIMCONNECT_RECV_EVENT_RACE_LAP data = new SIMCONNECT_RECV_EVENT_RACE_LAP();
        data.dwVersion = dwSize;
        data.dwID = dwID;
        
        this.ProcessEventCommon(packet, data);
        
        data.dwLapIndex = packet.DecodeUInt32();
        
        data.RacerData = this.ProcessRaceResultsCommon(packet);
        
        if (this.OnRecvEventRaceLap != null)
          this.OnRecvEventRaceLap(this, data);
        break;
      }
    }
  }
  
  /// <summary>
  /// Fills the three words common to every event-style message. The parameter type accepts each
  /// event record subclass handled above, so each case calls this before reading its own fields.
  /// </summary>
  private void ProcessEventCommon( ReceivePacket packet, SIMCONNECT_RECV_EVENT data )
  {
    data.uGroupID = packet.DecodeUInt32();
    data.uEventID = packet.DecodeUInt32();
    data.dwData = packet.DecodeUInt32();
  }

  /// <summary>
  /// Reads the seven header words shared by the three data message kinds. ProcessReceivedPacket
  /// uses dwDefineID and dwoutof for lookup and decoding, and dwRequestID to find a stored
  /// instance; the other words are only passed through.
  /// </summary>
  private void ProcessSimObjectDataCommon( ReceivePacket packet, SIMCONNECT_RECV_DATA_BASE data )
  {
    data.dwRequestID = packet.DecodeUInt32();
    data.dwObjectID = packet.DecodeUInt32();
    data.dwDefineID = packet.DecodeUInt32();
    data.dwFlags = (SIMCONNECT_DATA_REQUEST_FLAG)packet.DecodeUInt32();
    data.dwentrynumber = packet.DecodeUInt32();
    data.dwoutof = packet.DecodeUInt32();
    data.dwDefineCount = packet.DecodeUInt32();
  }

  /// <summary>
  /// Reads the four words that precede the entry array in every facility list; dwArraySize is the
  /// entry count used to size rgData.
  /// </summary>
  private void ProcessFacilitiesListCommon( ReceivePacket packet, SIMCONNECT_RECV_FACILITIES_LIST data )
  {
    data.dwRequestID = packet.DecodeUInt32();
    data.dwArraySize = packet.DecodeUInt32();
    data.dwentrynumber = packet.DecodeUInt32();
    data.dwoutof = packet.DecodeUInt32();
  }

  /// <summary>
  /// A 9-byte ICAO field, then latitude, longitude and altitude as doubles: 33 bytes per entry
  /// before any kind-specific fields. VOR, NDB and waypoint entries are passed here as well, so
  /// their layouts all start with this block.
  /// </summary>
  private void ProcessFacilitiesDataCommon( ReceivePacket packet, SIMCONNECT_DATA_FACILITY_AIRPORT data )
  {
    data.Icao = packet.DecodeString(9);
    data.Latitude = packet.DecodeFloat64();
    data.Longitude = packet.DecodeFloat64();
    data.Altitude = packet.DecodeFloat64();
  }

  /// <summary>
  /// Decodes the race-result block into a new record: racer count, mission GUID, four fixed
  /// 260-byte strings, two doubles and a disqualification word. A complete block is 4 + 16 + 1040 +
  /// 16 + 4 = 1080 bytes.
  /// </summary>
  private SIMCONNECT_DATA_RACE_RESULT ProcessRaceResultsCommon( ReceivePacket packet )
  {
    SIMCONNECT_DATA_RACE_RESULT RacerData = new SIMCONNECT_DATA_RACE_RESULT();
    
    RacerData.dwNumberOfRacers = packet.DecodeUInt32();
    RacerData.MissionGUID = packet.DecodeGuid();
    RacerData.szPlayerName = packet.DecodeString(260);
    RacerData.szSessionType = packet.DecodeString(260);
    RacerData.szAircraft = packet.DecodeString(260);
    RacerData.szPlayerRole = packet.DecodeString(260);
    RacerData.fTotalTime = packet.DecodeFloat64();
    RacerData.fPenaltyTime = packet.DecodeFloat64();
    RacerData.dwIsDisqualified = packet.DecodeUInt32();
    
    return RacerData;
  }
  #endregion
  #region Connection
  
  /// <summary>
  /// Reads a port number stored as a string value under one of two per-user registry keys, trying
  /// the first key and then the second, and returns 0 when neither gives one. Registry.GetValue
  /// returns null when a key is absent and the String.Empty default when the value is absent, so
  /// both count as not found. A non-numeric string makes Int32.Parse throw FormatException.
  /// </summary>
  private static int LookupDefaultPortNumber( string strValueName )
  {
    // Check for ESP version
    string strTmp = (string)Registry.GetValue( "HKEY_CURRENT_USER\\Software\\Microsoft\\Microsoft ESP",
                            strValueName, String.Empty );
    // In the first key, "0" also counts as not found and falls through to the second key. In the
    // second key, "0" parses to 0, which gives the same result.
    if (( strTmp != null ) && ( strTmp != "0" ) && ( strTmp.Length > 0 ))
    {
      return ( Int32.Parse( strTmp ) );
    }

    // Check for FS9 version
    strTmp = (string)Registry.GetValue( "HKEY_CURRENT_USER\\Software\\Microsoft\\Microsoft Games\\Flight Simulator",
                strValueName, String.Empty );
    if (( strTmp != null ) && ( strTmp.Length > 0 ))
    {
      return ( Int32.Parse( strTmp ) );
    }

    return 0;

  }

  /// <summary>
  /// Reports whether either port value is present. It only reads the registry and never attempts a
  /// connection.
  /// </summary>
  public static bool LocalExists()
  {
    int iSocketPortV6 = SimConnect.LookupDefaultPortNumber( "SimConnect_Port_IPv6" );
    int iSocketPortV4 = SimConnect.LookupDefaultPortNumber( "SimConnect_Port_IPv4" );

    return ((iSocketPortV6 != 0) || (iSocketPortV4 != 0));
  }

  /// <summary>
  /// Always uses IPv4.
  /// </summary>
  public void Open( string strAppName, string strHostName, int iPort )
  {
    this.Open( strAppName, strHostName, iPort, false );
  }
  
  /// <summary>
  /// An empty host means localhost, and a port of 0 means the default port for the chosen address
  /// family is looked up. If that lookup also gives 0, the call throws before any connection is
  /// attempted. The socket connects asynchronously, so this returns before the Open handshake is
  /// sent and before OPEN arrives.
  /// </summary>
  public void Open( string strAppName, string strHostName, int iPort, bool bIsIPV6 )
  {
    if (strHostName == null || strHostName.Length == 0)
      strHostName = "localhost";
    
    if (iPort == 0)
    {
      iPort = bIsIPV6
        ? SimConnect.LookupDefaultPortNumber("SimConnect_Port_IPv6")
        : SimConnect.LookupDefaultPortNumber("SimConnect_Port_IPv4");
      
      if (iPort == 0)
        throw new SimConnectException("Open: iPort value is invalid");
    }
    
    this.network = new Networking(
      strHostName,
      iPort,
      bIsIPV6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork,
      this.SerializeNetworkPackets,
      this.SyncObject
      );
    
    this.bUsingPipes = false;
    this.OpenCommon(strAppName);
  }
  
  /// <summary>
  /// An empty host becomes ".", the local machine in pipe names, and an empty pipe name becomes a
  /// fixed default. Unlike the socket path, the pipe connects synchronously with a 5-second timeout
  /// and throws SimConnectException on failure, so the handshake has already been queued when this
  /// returns.
  /// </summary>
  public void Open( string strAppName, string strHostName, string strPipeName )
  {
    if (strHostName == null || strHostName.Length == 0)
      strHostName = ".";
    
    if (strPipeName == null || strPipeName.Length == 0)
      strPipeName = "Microsoft Flight Simulator\\SimConnect";
    
    this.network = new Networking(
      strHostName,
      strPipeName,
      this.SerializeNetworkPackets,
      this.SyncObject
      );
    
    this.bUsingPipes = true;
    this.OpenCommon(strAppName);
  }
  
  /// <summary>
  /// Local connection over the default pipe.
  /// </summary>
  public void Open( string strAppName )
  {
    this.Open( strAppName, String.Empty, String.Empty );
  }
  
  /// <summary>
  /// The new DataStructureManager discards every registration from an earlier connection. Handlers
  /// must be attached before Connect, because for pipes Connect raises OnNetworkConnected
  /// synchronously, and that handler is what queues the Open handshake.
  /// </summary>
  private void OpenCommon( string strAppName )
  {
    this.strAppName = strAppName;
    this.dsm = new DataStructureManager();
    
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    this.network.OnPacketReceived += this.ProcessReceivedPacket;
    this.network.OnNetworkConnected += this.network_OnNetworkConnected;
    this.network.Connect();
  }
  
  /// <summary>
  /// Reads the socket's Connected flag or the pipe's IsConnected; after Close it is false because
  /// network is null.
  /// </summary>
  public bool IsConnected()
  {
    return (
      ( this.network != null )
      && ( this.network.IsConnected() )
      );
  }

  /// <summary>
  /// Sends the Open handshake once the transport connects: on the connect-callback thread for
  /// sockets, or inside Open for pipes. The payload is 280 bytes: 256-byte name, 4 unused, 4
  /// identification bytes and four 32-bit version numbers (256 + 4 + 4 + 16).
  /// </summary>
  private void network_OnNetworkConnected( Networking sender )
  {
    SendPacket packet = new SendPacket( SIMCONNECT_SEND_ID.Open, 280, this.packetID.Next );
    packet.EncodeString(this.strAppName, 256);
    packet.EncodeInt32(0); // unused
    packet.EncodeByte(SimConnect.LocalConstants.AppID1);
    packet.EncodeByte(SimConnect.LocalConstants.AppID2);
    packet.EncodeByte(SimConnect.LocalConstants.AppID3);
    packet.EncodeByte(SimConnect.LocalConstants.AppID4);
    packet.EncodeInt32(SimConnect.LocalConstants.ProductMajor);
    packet.EncodeInt32(SimConnect.LocalConstants.ProductMinor);
    packet.EncodeInt32(SimConnect.LocalConstants.BuildMajor);
    packet.EncodeInt32(SimConnect.LocalConstants.BuildMinor);
    this.network.SendPacket(packet);
  }
  
  /// <summary>
  /// Queues a Close packet. Disconnect then wakes the send thread, which drains its queue before it
  /// stops, and waits one second before closing the transport, giving that packet time to be
  /// written. IDs restart at 1 and dsm is dropped, so every type is registered again after the next
  /// Open. DataRequests and ClientDataRequests keep their entries.
  /// </summary>
  public void Close()
  {
    if (this.network != null)
    {
      this.network.SendPacket(new SendPacket(SIMCONNECT_SEND_ID.Close, 0, this.packetID.Next));
      this.network.Disconnect();
      this.network = null;
    }
    this.packetID.Reset();
    this.dsm = null;
  }
  #endregion
  
  #region Data Definitions
  /// <summary>
  /// Registers type in the SimObject table, throwing if it is already there or lacks a DataStruct
  /// attribute, and sends one AddToDataDefinition packet per leaf member under the new define ID.
  /// The request and set methods call this for unknown types on first use. dsm must exist, so Open
  /// has to come first.
  /// </summary>
  public void RegisterDataDefinition( Type type )
  {
    DataStructData dsd = this.dsm.RegisterDataStructure( type, DataStructType.SimObject );
    AddAllToDataDefinition( dsd, dsd.eDefineID );
  }
  
  /// <summary>
  /// Nested OBJECT members are flattened. Their SubObject layout is walked recursively and each
  /// leaf is added under the outer define ID, so the server sees one flat item list in the same
  /// order DecodeData later reads it.
  /// </summary>
  private void AddAllToDataDefinition( DataStructData dsd, uint eDefineID )
  {
    foreach (DataItemDataBase did in dsd.members)
    {
      if (did.DatumType == SIMCONNECT_DATATYPE.OBJECT)
        this.AddAllToDataDefinition(this.dsm.GetDSDByType(did.FieldType, DataStructType.SubObject), eDefineID);
      else
        this.AddToDataDefintion(did, eDefineID);
    }
  }
  
  /// <summary>
  /// Payload 528 = define ID 4 + datum name 256 + units name 256 + data type 4 + epsilon 4 + item
  /// index 4. The attribute is cast to DataItemAttribute; ParseType builds sim-object and
  /// sub-object members from that attribute, which are the only members routed here.
  /// </summary>
  private void AddToDataDefintion( DataItemDataBase did, uint eDefineID )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.AddToDataDefinition, 528, this.packetID.Next);
    packet.EncodeUInt32(eDefineID);
    packet.EncodeString(((DataItemAttribute)did.dia).DatumName, 256);
    packet.EncodeString(((DataItemAttribute)did.dia).UnitsName, 256);
    // Sim-object type codes are positive; for example, FLOAT64 is sent as 4.
    packet.EncodeInt32(Convert.ToInt32(did.DatumType));
    packet.EncodeFloat32(did.dia.ItemEpsilon);
    packet.EncodeInt32(did.dia.ItemIndex);
    this.network.SendPacket(packet);
  }
  
  /// <summary>
  /// Registers type in the Client table, then maps the attribute's client data name to the new
  /// define ID, so the same number serves as both client data ID and define ID, and finally adds
  /// the items. Unlike CreateClientData, it sends no CreateClientData packet.
  /// </summary>
  public void RegisterClientDataDefintion( Type type )
  {
    DataStructData dsd = this.dsm.RegisterDataStructure( type, DataStructType.Client );
    this.MapClientDataNameToID(((ClientDataStructAttribute)dsd.dsa).ClientDataName, dsd.eDefineID);
    this.AddAllToClientDataDefinition(dsd, dsd.eDefineID);
  }
  
  /// <summary>
  /// TypeToDataType returns OBJECT only for non-client types, so for Client layouts the recursive
  /// branch is not taken and each member is added directly.
  /// </summary>
  private void AddAllToClientDataDefinition( DataStructData dsd, uint eDefineID )
  {
    foreach (DataItemDataBase did in dsd.members)
    {
      if (did.DatumType == SIMCONNECT_DATATYPE.OBJECT)
        this.AddAllToClientDataDefinition(this.dsm.GetDSDByType(did.FieldType, DataStructType.SubObject), eDefineID);
      else
        this.AddToClientDataDefintion(did, eDefineID);
    }
  }
  
  /// <summary>
  /// Payload 20 = five 4-byte fields: define ID, offset, size, epsilon and item index.
  /// </summary>
  private void AddToClientDataDefintion( DataItemDataBase did, uint eDefineID )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.AddToClientDataDefinition, 20, this.packetID.Next);
    packet.EncodeUInt32(eDefineID);
    packet.EncodeInt32(-1); // offset
    // For fixed-size items the size field holds a positive byte count. Otherwise it holds the
    // negative CLIENT_* type code, for example -3 for CLIENT_INT32 or -6 for CLIENT_FLOAT64.
    if (did.DatumType == SIMCONNECT_DATATYPE.CLIENT_FIXED_SIZE)
      packet.EncodeInt32(did.dia.ItemSize);
    else
      packet.EncodeInt32(Convert.ToInt32(did.DatumType));
    packet.EncodeFloat32(did.dia.ItemEpsilon);
    packet.EncodeInt32(did.dia.ItemIndex);
    this.network.SendPacket(packet);
  }
  #endregion

  #region Event Handling
  /// <summary>
  /// The payload is 12 bytes of type, time and request ID, plus the string written with a 4-byte
  /// length prefix and a terminator. For "Hi" that is 12 + 4 + 2 + 1 = 19, which matches 16 + 2 +
  /// 1. strText must not be null, because GetByteCount throws on null.
  /// </summary>
  public int Text( SIMCONNECT_TEXT_TYPE eType, float fTimeSeconds, Enum eRequestID, string strText )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.Text, 16 + Encoding.UTF8.GetByteCount(strText) + 1, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eType));
    packet.EncodeFloat32(fTimeSeconds);
    packet.EncodeUInt32(Convert.ToUInt32(eRequestID));
    packet.EncodeString(strText);
    return this.network.SendPacket(packet);
  }

  /// <summary>
  /// Accepts 3 to 12 entries and appends a zero byte after each one; the length-prefixed string
  /// encoding then adds one more terminator. For { "A", "B", "C" } the text is A\0B\0C\0, 6 bytes,
  /// and 7 bytes are sent with the final terminator.
  /// </summary>
  public int Text( SIMCONNECT_TEXT_TYPE eType, float fTimeSeconds, Enum eRequestID, string[] strArray )
  {
    if ((strArray.Length < 3) || (strArray.Length > 12))
      throw new SimConnectException("Text: strArray invalid length");

    string temp = String.Empty;
    foreach ( string str in strArray )
      temp += str + "\0";

    return this.Text( eType, fTimeSeconds, eRequestID, temp );
  }

  public int MapClientEventToSimEvent( Enum eEventID )
  {
    return this.MapClientEventToSimEvent(eEventID, String.Empty);
  }

  /// <summary>
  /// Payload 260 = event ID 4 + name 256. EncodeString cuts names longer than 255 bytes so that the
  /// terminator still fits.
  /// </summary>
  public int MapClientEventToSimEvent( Enum eEventID, string EventName )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.MapClientEventToSimEvent, 260, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eEventID));
    packet.EncodeString(EventName, 256);
    return this.network.SendPacket(packet);
  }

  /// <summary>
  /// The priority overloads put the priority value in the group slot and set GROUPID_IS_PRIORITY;
  /// the group overloads send DEFAULT flags unless flags are passed.
  /// </summary>
  public int TransmitClientEventToUser( Enum eEventID, SIMCONNECT_GROUP_PRIORITY ePriority )
  {
    return this.TransmitClientEvent(SimConnect.USER_SIMOBJECT, eEventID, 0, ePriority, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
  }

  public int TransmitClientEventToUser( Enum eEventID, uint dwData, SIMCONNECT_GROUP_PRIORITY ePriority )
  {
    return this.TransmitClientEvent(SimConnect.USER_SIMOBJECT, eEventID, dwData, ePriority, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
  }

  public int TransmitClientEventToUser( Enum eEventID, Enum eGroupID )
  {
    return this.TransmitClientEvent(SimConnect.USER_SIMOBJECT, eEventID, 0, eGroupID, SIMCONNECT_EVENT_FLAG.DEFAULT);
  }

  public int TransmitClientEventToUser( Enum eEventID, uint dwData, Enum eGroupID )
  {
    return this.TransmitClientEvent(SimConnect.USER_SIMOBJECT, eEventID, dwData, eGroupID, SIMCONNECT_EVENT_FLAG.DEFAULT);
  }

  public int TransmitClientEventToUser( Enum eEventID, Enum eGroupID, SIMCONNECT_EVENT_FLAG Flags )
  {
    return this.TransmitClientEvent(SimConnect.USER_SIMOBJECT, eEventID, 0, eGroupID, Flags);
  }

  public int TransmitClientEventToUser( Enum eEventID, uint dwData, Enum eGroupID, SIMCONNECT_EVENT_FLAG Flags )
  {
    return this.TransmitClientEvent(SimConnect.USER_SIMOBJECT, eEventID, dwData, eGroupID, Flags);
  }

  public int TransmitClientEvent( uint dwObjectID, Enum eEventID, SIMCONNECT_GROUP_PRIORITY ePriority )
  {
    return this.TransmitClientEvent(dwObjectID, eEventID, 0, ePriority, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
  }

  public int TransmitClientEvent( uint dwObjectID, Enum eEventID, uint dwData, SIMCONNECT_GROUP_PRIORITY ePriority )
  {
    return this.TransmitClientEvent(dwObjectID, eEventID, dwData, ePriority, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
  }

  public int TransmitClientEvent( uint dwObjectID, Enum eEventID, Enum eGroupID )
  {
    return this.TransmitClientEvent(dwObjectID, eEventID, 0, eGroupID, SIMCONNECT_EVENT_FLAG.DEFAULT);
  }

  public int TransmitClientEvent( uint dwObjectID, Enum eEventID, uint dwData, Enum eGroupID )
  {
    return this.TransmitClientEvent(dwObjectID, eEventID, dwData, eGroupID, SIMCONNECT_EVENT_FLAG.DEFAULT);
  }

  public int TransmitClientEvent( uint dwObjectID, Enum eEventID, Enum eGroupID, SIMCONNECT_EVENT_FLAG Flags )
  {
    return this.TransmitClientEvent(dwObjectID, eEventID, 0, eGroupID, Flags);
  }

  /// <summary>
  /// Payload 20 = object, event, data, group or priority, and flags, 4 bytes each. Enum arguments
  /// go through Convert.ToUInt32, which throws OverflowException for negative values.
  /// </summary>
  public int TransmitClientEvent( uint dwObjectID, Enum eEventID, uint dwData, Enum eGroupID, SIMCONNECT_EVENT_FLAG Flags )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.TransmitClientEvent, 20, this.packetID.Next);
    packet.EncodeUInt32(dwObjectID);
    packet.EncodeUInt32(Convert.ToUInt32(eEventID));
    packet.EncodeUInt32(dwData);
    packet.EncodeUInt32(Convert.ToUInt32(eGroupID));
    packet.EncodeUInt32(Convert.ToUInt32(Flags));
    return this.network.SendPacket(packet);
  }

  public int SetSystemEventState( Enum eEventID, SIMCONNECT_STATE dwState )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.SetSystemEventState, 8, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eEventID));
    packet.EncodeUInt32(Convert.ToUInt32(dwState));
    return this.network.SendPacket(packet);
  }

  public int AddClientEventToNotificationGroup( Enum eGroupID, Enum eEventID )
  {
    return this.AddClientEventToNotificationGroup(eGroupID, eEventID, false);
  }

  /// <summary>
  /// Payload 12 = group, event and bMaskable. EncodeBool writes the flag as a 4-byte word: one
  /// value byte followed by three zero bytes.
  /// </summary>
  public int AddClientEventToNotificationGroup( Enum eGroupID, Enum eEventID, bool bMaskable )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.AddClientEventToNotificationGroup, 12, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eGroupID));
    packet.EncodeUInt32(Convert.ToUInt32(eEventID));
    packet.EncodeBool(bMaskable);
    return this.network.SendPacket(packet);
  }

  public int RemoveClientEvent( Enum eGroupID, Enum eEventID )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.RemoveClientEvent, 8, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eGroupID));
    packet.EncodeUInt32(Convert.ToUInt32(eEventID));
    return this.network.SendPacket(packet);
  }

  public int SetNotificationGroupPriority( Enum eGroupID, uint uPriority )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.SetNotificationGroupPriority, 8, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eGroupID));
    packet.EncodeUInt32(uPriority);
    return this.network.SendPacket(packet);
  }

  public int ClearNotificationGroup( Enum eGroupID )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.ClearNotificationGroup, 4, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eGroupID));
    return this.network.SendPacket(packet);
  }

  public int RequestNotificationGroup( Enum eGroupID )
  {
    return this.RequestNotificationGroup(eGroupID, 0);
  }
  
  /// <summary>
  /// Payload 12 includes a reserved zero word between the group and the flags.
  /// </summary>
  public int RequestNotificationGroup( Enum eGroupID, uint Flags )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.RequestNotificationGroup, 12, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eGroupID));
    packet.EncodeUInt32(0); // reserved
    packet.EncodeUInt32(Flags);
    return this.network.SendPacket(packet);
  }
  #endregion

  #region Request Data
  /// <summary>
  /// The generic overloads take the object that replies should be decoded into. Omitted arguments
  /// default to period ONCE, DEFAULT flags, and zero origin, interval and limit.
  /// </summary>
  public int RequestDataOnUserSimObject<T>( Enum eRequestID, T dataInstance ) where T : class
  {
    return this.RequestDataOnSimObject<T>(eRequestID, SimConnect.USER_SIMOBJECT, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0, dataInstance);
  }

  public int RequestDataOnUserSimObject<T>( Enum eRequestID, SIMCONNECT_PERIOD Period, T dataInstance ) where T: class
  {
    return this.RequestDataOnSimObject<T>(eRequestID, SimConnect.USER_SIMOBJECT, Period, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0, dataInstance);
  }

  public int RequestDataOnUserSimObject<T>( Enum eRequestID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, T dataInstance ) where T: class
  {
    return this.RequestDataOnSimObject<T>(eRequestID, SimConnect.USER_SIMOBJECT, Period, Flags, 0, 0, 0, dataInstance);
  }

  public int RequestDataOnUserSimObject<T>( Enum eRequestID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, T dataInstance ) where T : class
  {
    return this.RequestDataOnSimObject<T>(eRequestID, SimConnect.USER_SIMOBJECT, Period, Flags, origin, 0, 0, dataInstance);
  }

  public int RequestDataOnUserSimObject<T>( Enum eRequestID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, T dataInstance ) where T : class
  {
    return this.RequestDataOnSimObject<T>(eRequestID, SimConnect.USER_SIMOBJECT, Period, Flags, origin, interval, 0, dataInstance);
  }

  public int RequestDataOnUserSimObject<T>( Enum eRequestID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit, T dataInstance ) where T : class
  {
    return this.RequestDataOnSimObject<T>(eRequestID, SimConnect.USER_SIMOBJECT, Period, Flags, origin, interval, limit, dataInstance);
  }

  public int RequestDataOnSimObject<T>( Enum eRequestID, uint dwObjectID, T dataInstance ) where T : class
  {
    return this.RequestDataOnSimObject<T>(eRequestID, dwObjectID, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0, dataInstance);
  }

  public int RequestDataOnSimObject<T>( Enum eRequestID, uint dwObjectID, SIMCONNECT_PERIOD Period, T dataInstance ) where T: class
  {
    return this.RequestDataOnSimObject<T>(eRequestID, dwObjectID, Period, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0, dataInstance);
  }

  public int RequestDataOnSimObject<T>( Enum eRequestID, uint dwObjectID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, T dataInstance ) where T: class
  {
    return this.RequestDataOnSimObject<T>(eRequestID, dwObjectID, Period, Flags, 0, 0, 0, dataInstance);
  }

  public int RequestDataOnSimObject<T>( Enum eRequestID, uint dwObjectID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, T dataInstance ) where T : class
  {
    return this.RequestDataOnSimObject<T>(eRequestID, dwObjectID, Period, Flags, origin, 0, 0, dataInstance);
  }

  public int RequestDataOnSimObject<T>( Enum eRequestID, uint dwObjectID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, T dataInstance ) where T : class
  {
    return this.RequestDataOnSimObject<T>(eRequestID, dwObjectID, Period, Flags, origin, interval, 0, dataInstance);
  }

  /// <summary>
  /// Stores dataInstance under the request ID, replacing any earlier instance, then defers to the
  /// Type overload using the instance's runtime type. dataInstance must not be null, since GetType
  /// is called on it. The entry is kept even if the later registration step throws.
  /// </summary>
  public int RequestDataOnSimObject<T>( Enum eRequestID, uint dwObjectID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit, T dataInstance ) where T : class
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");

    RequestData rd;
    if (DataRequests.ContainsKey(Convert.ToUInt32(eRequestID)))
    {
      rd = DataRequests[Convert.ToUInt32(eRequestID)];
      // A stored null record is replaced with a fresh one before it is filled.
      if (rd == null)
        rd = new RequestData();
    }
    else
    {
      rd = new RequestData();
      DataRequests.Add(Convert.ToUInt32(eRequestID), rd);
    }
    rd.eRequestID = eRequestID;
    rd.data = dataInstance;
    DataRequests[Convert.ToUInt32(eRequestID)] = rd;
    
    return this.RequestDataOnSimObject(eRequestID, dwObjectID, Period, Flags, origin, interval, limit, dataInstance.GetType());
  }

  /// <summary>
  /// Without a stored instance, each reply creates a new object of dataType.
  /// </summary>
  public int RequestDataOnUserSimObject( Enum eRequestID, SIMCONNECT_PERIOD Period, Type dataType )
  {
    return this.RequestDataOnSimObject(eRequestID, SimConnect.USER_SIMOBJECT, Period, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0, dataType);
  }
  
  public int RequestDataOnUserSimObject( Enum eRequestID, Type dataType )
  {
    return this.RequestDataOnSimObject(eRequestID, SimConnect.USER_SIMOBJECT, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0, dataType);
  }

  public int RequestDataOnUserSimObject( Enum eRequestID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, Type dataType )
  {
    return this.RequestDataOnSimObject(eRequestID, SimConnect.USER_SIMOBJECT, Period, Flags, 0, 0, 0, dataType);
  }

  public int RequestDataOnUserSimObject( Enum eRequestID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, Type dataType )
  {
    return this.RequestDataOnSimObject(eRequestID, SimConnect.USER_SIMOBJECT, Period, Flags, origin, 0, 0, dataType);
  }

  public int RequestDataOnUserSimObject( Enum eRequestID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, Type dataType )
  {
    return this.RequestDataOnSimObject(eRequestID, SimConnect.USER_SIMOBJECT, Period, Flags, origin, interval, 0, dataType);
  }

  public int RequestDataOnUserSimObject( Enum eRequestID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit, Type dataType )
  {
    return this.RequestDataOnSimObject(eRequestID, SimConnect.USER_SIMOBJECT, Period, Flags, origin, interval, limit, dataType);
  }

  public int RequestDataOnSimObject( Enum eRequestID, uint dwObjectID, Type dataType )
  {
    return this.RequestDataOnSimObject(eRequestID, dwObjectID, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0, dataType);
  }

  public int RequestDataOnSimObject( Enum eRequestID, uint dwObjectID, SIMCONNECT_PERIOD Period, Type dataType )
  {
    return this.RequestDataOnSimObject(eRequestID, dwObjectID, Period, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0, dataType);
  }

  public int RequestDataOnSimObject( Enum eRequestID, uint dwObjectID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, Type dataType )
  {
    return this.RequestDataOnSimObject(eRequestID, dwObjectID, Period, Flags, 0, 0, 0, dataType);
  }

  public int RequestDataOnSimObject( Enum eRequestID, uint dwObjectID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, Type dataType )
  {
    return this.RequestDataOnSimObject(eRequestID, dwObjectID, Period, Flags, origin, 0, 0, dataType);
  }

  public int RequestDataOnSimObject( Enum eRequestID, uint dwObjectID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, Type dataType )
  {
    return this.RequestDataOnSimObject(eRequestID, dwObjectID, Period, Flags, origin, interval, 0, dataType);
  }

  /// <summary>
  /// Registers dataType on first use. Its AddToDataDefinition packets enter the same send queue
  /// ahead of this request, and the single send thread keeps that order, so the definition goes out
  /// before the request that uses it. Payload 32 = eight 4-byte words.
  /// </summary>
  public int RequestDataOnSimObject( Enum eRequestID, uint dwObjectID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit, Type dataType )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");

    if (this.dsm.GetDSDByType(dataType, DataStructType.SimObject) == null)
    {
      this.RegisterDataDefinition(dataType);
    }

    DataStructData dsd = this.dsm.GetDSDByType(dataType, DataStructType.SimObject);
    if (dsd == null)
        throw new SimConnectException("RequestDataOnSimObject: Registration of Data Type failed");

    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.RequestDataOnSimObject, 32, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eRequestID));
    packet.EncodeUInt32(dsd.eDefineID);
    packet.EncodeUInt32(dwObjectID);
    packet.EncodeUInt32(Convert.ToUInt32(Period));
    packet.EncodeUInt32(Convert.ToUInt32(Flags));
    packet.EncodeUInt32(origin);
    packet.EncodeUInt32(interval);
    packet.EncodeUInt32(limit);
    return this.network.SendPacket(packet);
  }

  /// <summary>
  /// Same instance bookkeeping as RequestDataOnSimObject&lt;T&gt;. Every reply carrying this
  /// request ID is decoded into the one stored instance, overwriting what the previous reply wrote.
  /// </summary>
  public int RequestDataOnSimObjectType<T>( Enum eRequestID, uint dwRadiusMeters, SIMCONNECT_SIMOBJECT_TYPE type, T dataInstance ) where T : class
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");

    RequestData rd;
    if (DataRequests.ContainsKey(Convert.ToUInt32(eRequestID)))
    {
      rd = DataRequests[Convert.ToUInt32(eRequestID)];
    }
    else
    {
      rd = new RequestData();
      DataRequests.Add(Convert.ToUInt32(eRequestID), rd);
    }
    rd.eRequestID = eRequestID;
    rd.data = dataInstance;
    DataRequests[Convert.ToUInt32(eRequestID)] = rd;
    
    return this.RequestDataOnSimObjectType(eRequestID, dwRadiusMeters, type, dataInstance.GetType());
  }

  /// <summary>
  /// Payload 16 = request ID, define ID, radius in meters and object type.
  /// </summary>
  public int RequestDataOnSimObjectType( Enum eRequestID, uint dwRadiusMeters, SIMCONNECT_SIMOBJECT_TYPE type, Type dataType )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");

    if (this.dsm.GetDSDByType(dataType, DataStructType.SimObject) == null)
    {
      this.RegisterDataDefinition(dataType);
    }
    
    DataStructData dsd = this.dsm.GetDSDByType(dataType, DataStructType.SimObject);
    if (dsd == null)
        throw new SimConnectException("RequestDataOnSimObjectType: Registration of Data Type failed");

    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.RequestDataOnSimObjectType, 16, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eRequestID));
    packet.EncodeUInt32(dsd.eDefineID);
    packet.EncodeUInt32(dwRadiusMeters);
    packet.EncodeUInt32(Convert.ToUInt32(type));
    return this.network.SendPacket(packet);
  }
  #endregion

  #region Set Data
  public int SetDataOnUserSimObject( object pDataSet )
  {
    return this.SetDataOnSimObject(SimConnect.USER_SIMOBJECT, SIMCONNECT_DATA_SET_FLAG.DEFAULT, pDataSet);
  }

  public int SetDataOnUserSimObject( SIMCONNECT_DATA_SET_FLAG Flags, object pDataSet )
  {
    return this.SetDataOnSimObject(SimConnect.USER_SIMOBJECT, Flags, pDataSet);
  }

  public int SetDataOnSimObject( uint dwObjectID, object pDataSet )
  {
    return this.SetDataOnSimObject(dwObjectID, SIMCONNECT_DATA_SET_FLAG.DEFAULT, pDataSet);
  }

  /// <summary>
  /// The Predefined table is checked first, so the built-in position and waypoint types use their
  /// fixed layouts; any other type is registered as a sim-object definition on first use. Payload =
  /// 20-byte header (define ID, object ID, flags, array count, data size) + data; a type with one
  /// double and one int gives 12 + 20 = 32. Array count is 0 here, while the IEnumerable overload
  /// sends the element count.
  /// </summary>
  public int SetDataOnSimObject( uint dwObjectID, SIMCONNECT_DATA_SET_FLAG Flags, object pDataSet )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");

    if (pDataSet == null)
        throw new SimConnectException("SetDataOnSimObject: pDataSet can not be null");
        
    Type dataType = pDataSet.GetType();
    DataStructData dsd;
    if ((dsd = this.dsm.GetDSDByType(dataType, DataStructType.Predefined)) == null)
      if ((dsd = this.dsm.GetDSDByType(dataType, DataStructType.SimObject)) == null)
      {
        this.RegisterDataDefinition(dataType);
        if ((dsd = this.dsm.GetDSDByType(dataType, DataStructType.SimObject)) == null)
          throw new SimConnectException("SetDataOnSimObject: Registration of Data Type failed");
      }
    
    // The size has to come from the same object that is encoded, because a variable-length string
    // member changes it.
    int iSizeData = this.dsm.SizeData(dsd, pDataSet);
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.SetDataOnSimObject, iSizeData + 20, this.packetID.Next);
    packet.EncodeUInt32(dsd.eDefineID);
    packet.EncodeUInt32(dwObjectID);
    packet.EncodeUInt32(Convert.ToUInt32(Flags));
    packet.EncodeInt32(0); // arraycount
    packet.EncodeInt32(iSizeData);
    packet.EncodeData(this.dsm, dsd, pDataSet);
    return this.network.SendPacket(packet);
  }

  public int SetDataOnUserSimObject( System.Collections.IEnumerable DataSet )
  {
    return this.SetDataOnSimObject(SimConnect.USER_SIMOBJECT, SIMCONNECT_DATA_SET_FLAG.DEFAULT, DataSet);
  }

  public int SetDataOnUserSimObject( SIMCONNECT_DATA_SET_FLAG Flags, System.Collections.IEnumerable DataSet )
  {
    return this.SetDataOnSimObject(SimConnect.USER_SIMOBJECT, Flags, DataSet);
  }

  public int SetDataOnSimObject( uint dwObjectID, System.Collections.IEnumerable DataSet )
  {
    return this.SetDataOnSimObject(dwObjectID, SIMCONNECT_DATA_SET_FLAG.DEFAULT, DataSet);
  }

  /// <summary>
  /// Layout and size come from the first element, and every later element must encode to the same
  /// size, so variable strings of differing lengths are rejected. DataSet is enumerated twice, once
  /// to size and once to encode, so it must yield the same elements both times. Example: three
  /// 12-byte elements give 20 + 3 × 12 = 56 bytes of payload.
  /// </summary>
  public int SetDataOnSimObject( uint dwObjectID, SIMCONNECT_DATA_SET_FLAG Flags, System.Collections.IEnumerable DataSet )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");

    System.Collections.IEnumerator en = DataSet.GetEnumerator();
    if (!en.MoveNext() || en.Current == null)
      throw new SimConnectException("IEnumerable list is empty");
    
    Type dataType = en.Current.GetType();
    DataStructData dsd;
    if ((dsd = this.dsm.GetDSDByType(dataType, DataStructType.Predefined)) == null)
      if ((dsd = this.dsm.GetDSDByType(dataType, DataStructType.SimObject)) == null)
      {
        this.RegisterDataDefinition(dataType);
        if ((dsd = this.dsm.GetDSDByType(dataType, DataStructType.SimObject)) == null)
          throw new SimConnectException("SetDataOnSimObject: Registration of Data Type failed");
      }
    
    int iSizeData = this.dsm.SizeData(dsd, en.Current);
    int iCount = 1;
    while (en.MoveNext())
    {
      iCount++;
      if (iSizeData != this.dsm.SizeData(dsd, en.Current))
        throw new SimConnectException("SetDataOnSimObject: Array entries can not be variable length");
    }
    
    SendPacket packet = new SendPacket( SIMCONNECT_SEND_ID.SetDataOnSimObject, 20 + iSizeData * iCount, this.packetID.Next);
    packet.EncodeUInt32(dsd.eDefineID);
    packet.EncodeUInt32(dwObjectID);
    packet.EncodeUInt32(Convert.ToUInt32(Flags));
    packet.EncodeInt32(iCount); // arraycount
    packet.EncodeInt32(iSizeData);
    foreach (object obj in DataSet)
    {
      packet.EncodeData(this.dsm, dsd, obj);
    }
    return this.network.SendPacket(packet);
  }
  #endregion

  #region Input Events
  /// <summary>
  /// When omitted, the up-event ID is SIMCONNECT_ENUM.UNUSED, both values are 0, and the mapping is
  /// not maskable.
  /// </summary>
  public int MapInputEventToClientEvent( Enum eGroupID, string szInputDefinition, Enum eDownEventID )
  {
    return this.MapInputEventToClientEvent(eGroupID, szInputDefinition, eDownEventID, 0, SIMCONNECT_ENUM.UNUSED, 0, false);
  }

  public int MapInputEventToClientEvent( Enum eGroupID, string szInputDefinition, Enum eDownEventID, uint DownValue )
  {
    return this.MapInputEventToClientEvent(eGroupID, szInputDefinition, eDownEventID, DownValue, SIMCONNECT_ENUM.UNUSED, 0, false);
  }

  public int MapInputEventToClientEvent( Enum eGroupID, string szInputDefinition, Enum eDownEventID, uint DownValue, Enum eUpEventID )
  {
    return this.MapInputEventToClientEvent(eGroupID, szInputDefinition, eDownEventID, DownValue, eUpEventID, 0, false);
  }

  public int MapInputEventToClientEvent( Enum eGroupID, string szInputDefinition, Enum eDownEventID, uint DownValue, Enum eUpEventID, uint UpValue )
  {
    return this.MapInputEventToClientEvent(eGroupID, szInputDefinition, eDownEventID, DownValue, eUpEventID, UpValue, false);
  }

  /// <summary>
  /// Payload 280 = group 4 + input definition 256 + down event 4 + down value 4 + up event 4 + up
  /// value 4 + maskable 4.
  /// </summary>
  public int MapInputEventToClientEvent( Enum eGroupID, string szInputDefinition, Enum eDownEventID, uint DownValue, Enum eUpEventID, uint UpValue, bool bMaskable )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.MapInputEventToClientEvent, 280, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eGroupID));
    packet.EncodeString(szInputDefinition, 256);
    packet.EncodeUInt32(Convert.ToUInt32(eDownEventID));
    packet.EncodeUInt32(DownValue);
    packet.EncodeUInt32(Convert.ToUInt32(eUpEventID));
    packet.EncodeUInt32(UpValue);
    packet.EncodeBool(bMaskable);
    return this.network.SendPacket(packet);
  }

  public int SetInputGroupPriority( Enum eGroupID, uint uPriority )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.SetInputGroupPriority, 8, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eGroupID));
    packet.EncodeUInt32(uPriority);
    return this.network.SendPacket(packet);
  }

  public int RemoveInputEvent( Enum eGroupID, string szInputDefinition )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.RemoveInputEvent, 260, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eGroupID));
    packet.EncodeString(szInputDefinition, 256);
    return this.network.SendPacket(packet);
  }

  public int ClearInputGroup( Enum eGroupID )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.ClearInputGroup, 4, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eGroupID));
    return this.network.SendPacket(packet);
  }

  public int SetInputGroupState( Enum eGroupID, uint dwState )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.SetInputGroupState, 8, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eGroupID));
    packet.EncodeUInt32(dwState);
    return this.network.SendPacket(packet);
  }

  /// <summary>
  /// Omitted key choices are sent as empty strings, which still fill their 30-byte fields.
  /// </summary>
  public int RequestReservedKey( Enum eEventID )
  {
    return this.RequestReservedKey(eEventID, String.Empty, String.Empty, String.Empty);
  }

  public int RequestReservedKey( Enum eEventID, string szKeyChoice1 )
  {
    return this.RequestReservedKey(eEventID, szKeyChoice1, String.Empty, String.Empty);
  }

  public int RequestReservedKey( Enum eEventID, string szKeyChoice1, string szKeyChoice2 )
  {
    return this.RequestReservedKey(eEventID, szKeyChoice1, szKeyChoice2, String.Empty);
  }

  /// <summary>
  /// Payload 94 = event ID 4 + three 30-byte choice fields; each choice is cut to 29 bytes plus a
  /// terminator.
  /// </summary>
  public int RequestReservedKey( Enum eEventID, string szKeyChoice1, string szKeyChoice2, string szKeyChoice3 )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.RequestReservedKey, 94, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eEventID));
    packet.EncodeString(szKeyChoice1, 30);
    packet.EncodeString(szKeyChoice2, 30);
    packet.EncodeString(szKeyChoice3, 30);
    return this.network.SendPacket(packet);
  }
  #endregion

  #region System Events
  /// <summary>
  /// Payload 260 = event ID 4 + 256-byte system event name.
  /// </summary>
  public int SubscribeToSystemEvent( Enum eEventID, string SystemEventName )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.SubscribeToSystemEvent, 260, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eEventID));
    packet.EncodeString(SystemEventName, 256);
    return this.network.SendPacket(packet);
  }

  public int UnsubscribeFromSystemEvent( Enum eEventID )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.UnsubscribeFromSystemEvent, 4, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eEventID));
    return this.network.SendPacket(packet);
  }
  #endregion

  #region Weather
  /// <summary>
  /// Payload 16 = request ID plus three 4-byte floats.
  /// </summary>
  public int WeatherRequestInterpolatedObservation( Enum eRequestID, float lat, float lon, float alt )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.WeatherRequestInterpolatedObservation, 16, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eRequestID));
    packet.EncodeFloat32(lat);
    packet.EncodeFloat32(lon);
    packet.EncodeFloat32(alt);
    return this.network.SendPacket(packet);
  }

  /// <summary>
  /// Payload 9 = request ID 4 + a 5-byte ICAO field, which holds at most 4 bytes of text and a
  /// terminator.
  /// </summary>
  public int WeatherRequestObservationAtStation( Enum eRequestID, string szICAO )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.WeatherRequestObservationAtStation, 9, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eRequestID));
    packet.EncodeString(szICAO, 5);
    return this.network.SendPacket(packet);
  }

  /// <summary>
  /// Payload 12 = request ID plus two floats.
  /// </summary>
  public int WeatherRequestObservationAtNearestStation( Enum eRequestID, float lat, float lon )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.WeatherRequestObservationAtNearestStation, 12, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eRequestID));
    packet.EncodeFloat32(lat);
    packet.EncodeFloat32(lon);
    return this.network.SendPacket(packet);
  }

  /// <summary>
  /// Payload 277 = request ID 4 + ICAO 5 + name 256 + three 4-byte floats.
  /// </summary>
  public int WeatherCreateStation( Enum eRequestID, string szICAO, string szName, float lat, float lon, float alt )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.WeatherCreateStation, 277, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eRequestID));
    packet.EncodeString(szICAO, 5);
    packet.EncodeString(szName, 256);
    packet.EncodeFloat32(lat);
    packet.EncodeFloat32(lon);
    packet.EncodeFloat32(alt);
    return this.network.SendPacket(packet);
  }

  public int WeatherRemoveStation( Enum eRequestID, string szICAO )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");

    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.WeatherRemoveStation, 9, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eRequestID));
    packet.EncodeString(szICAO, 5);
    return this.network.SendPacket(packet);
  }

  /// <summary>
  /// The METAR field is sized to the text (UTF-8 byte count plus a terminator), so nothing is cut;
  /// the payload adds 4 bytes for Seconds. A null METAR throws in GetByteCount.
  /// </summary>
  public int WeatherSetObservation( uint Seconds, string szMETAR )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    int metarSize = Encoding.UTF8.GetByteCount(szMETAR) + 1;
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.WeatherSetObservation, 4 + metarSize, this.packetID.Next);
    packet.EncodeUInt32(Seconds);
    packet.EncodeString(szMETAR, metarSize);
    return this.network.SendPacket(packet);
  }

  public int WeatherSetModeServer( uint dwPort, uint dwSeconds )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.WeatherSetModeServer, 8, this.packetID.Next);
    packet.EncodeUInt32(dwPort);
    packet.EncodeUInt32(dwSeconds);
    return this.network.SendPacket(packet);
  }

  /// <summary>
  /// The payload is just the 256-byte theme name field.
  /// </summary>
  public int WeatherSetModeTheme( string szThemeName )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.WeatherSetModeTheme, 256, this.packetID.Next);
    packet.EncodeString(szThemeName, 256);
    return this.network.SendPacket(packet);
  }

  /// <summary>
  /// No payload; the packet is only the 16-byte header.
  /// </summary>
  public int WeatherSetModeGlobal()
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    return this.network.SendPacket(new SendPacket(SIMCONNECT_SEND_ID.WeatherSetModeGlobal, 0, this.packetID.Next));
  }

  public int WeatherSetModeCustom()
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    return this.network.SendPacket(new SendPacket(SIMCONNECT_SEND_ID.WeatherSetModeCustom, 0, this.packetID.Next));
  }

  public int WeatherSetDynamicUpdateRate( uint dwRate )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.WeatherSetDynamicUpdateRate, 4, this.packetID.Next);
    packet.EncodeUInt32(dwRate);
    return this.network.SendPacket(packet);
  }

  /// <summary>
  /// dwFlags defaults to 0.
  /// </summary>
  public int WeatherRequestCloudState( Enum eRequestID, float minLat, float minLon, float minAlt, float maxLat, float maxLon, float maxAlt )
  {
    return this.WeatherRequestCloudState(eRequestID, minLat, minLon, minAlt, maxLat, maxLon, maxAlt, 0);
  }

  /// <summary>
  /// Payload 32 = request ID + six floats for the two corners + flags.
  /// </summary>
  public int WeatherRequestCloudState( Enum eRequestID, float minLat, float minLon, float minAlt, float maxLat, float maxLon, float maxAlt, uint dwFlags )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.WeatherRequestCloudState, 32, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eRequestID));
    packet.EncodeFloat32(minLat);
    packet.EncodeFloat32(minLon);
    packet.EncodeFloat32(minAlt);
    packet.EncodeFloat32(maxLat);
    packet.EncodeFloat32(maxLon);
    packet.EncodeFloat32(maxAlt);
    packet.EncodeUInt32(dwFlags);
    return this.network.SendPacket(packet);
  }

  /// <summary>
  /// Each shorter overload fills the trailing parameters with the same fixed values and forwards,
  /// so only the leading arguments have to be given.
  /// </summary>
  public int WeatherCreateThermal( Enum eRequestID, float lat, float lon, float alt, float radius, float height )
  {
    return this.WeatherCreateThermal(eRequestID, lat, lon, alt, radius, height, 3.0f, 0.05f, 3.0f, 0.2f, 0.4f, 0.1f, 0.4f, 0.1f);
  }

  public int WeatherCreateThermal( Enum eRequestID, float lat, float lon, float alt, float radius, float height, float coreRate )
  {
    return this.WeatherCreateThermal(eRequestID, lat, lon, alt, radius, height, coreRate, 0.05f, 3.0f, 0.2f, 0.4f, 0.1f, 0.4f, 0.1f);
  }

  public int WeatherCreateThermal( Enum eRequestID, float lat, float lon, float alt, float radius, float height, float coreRate, float coreTurbulence )
  {
    return this.WeatherCreateThermal(eRequestID, lat, lon, alt, radius, height, coreRate, coreTurbulence, 3.0f, 0.2f, 0.4f, 0.1f, 0.4f, 0.1f);
  }

  public int WeatherCreateThermal( Enum eRequestID, float lat, float lon, float alt, float radius, float height, float coreRate, float coreTurbulence, float sinkRate )
  {
    return this.WeatherCreateThermal(eRequestID, lat, lon, alt, radius, height, coreRate, coreTurbulence, sinkRate, 0.2f, 0.4f, 0.1f, 0.4f, 0.1f);
  }

  public int WeatherCreateThermal( Enum eRequestID, float lat, float lon, float alt, float radius, float height, float coreRate, float coreTurbulence, float sinkRate, float sinkTurbulence )
  {
    return this.WeatherCreateThermal(eRequestID, lat, lon, alt, radius, height, coreRate, coreTurbulence, sinkRate, sinkTurbulence, 0.4f, 0.1f, 0.4f, 0.1f);
  }

  public int WeatherCreateThermal( Enum eRequestID, float lat, float lon, float alt, float radius, float height, float coreRate, float coreTurbulence, float sinkRate, float sinkTurbulence, float coreSize )
  {
    return this.WeatherCreateThermal(eRequestID, lat, lon, alt, radius, height, coreRate, coreTurbulence, sinkRate, sinkTurbulence, coreSize, 0.1f, 0.4f, 0.1f);
  }

  public int WeatherCreateThermal( Enum eRequestID, float lat, float lon, float alt, float radius, float height, float coreRate, float coreTurbulence, float sinkRate, float sinkTurbulence, float coreSize, float coreTransitionSize )
  {
    return this.WeatherCreateThermal(eRequestID, lat, lon, alt, radius, height, coreRate, coreTurbulence, sinkRate, sinkTurbulence, coreSize, coreTransitionSize, 0.4f, 0.1f);
  }

  public int WeatherCreateThermal( Enum eRequestID, float lat, float lon, float alt, float radius, float height, float coreRate, float coreTurbulence, float sinkRate, float sinkTurbulence, float coreSize, float coreTransitionSize, float sinkLayerSize )
  {
    return this.WeatherCreateThermal(eRequestID, lat, lon, alt, radius, height, coreRate, coreTurbulence, sinkRate, sinkTurbulence, coreSize, coreTransitionSize, sinkLayerSize, 0.1f);
  }
  
  /// <summary>
  /// Payload 56 = request ID plus thirteen 4-byte floats, in parameter order.
  /// </summary>
  public int WeatherCreateThermal( Enum eRequestID, float lat, float lon, float alt, float radius, float height, float coreRate, float coreTurbulence, float sinkRate, float sinkTurbulence, float coreSize, float coreTransitionSize, float sinkLayerSize, float sinkTransitionSize )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.WeatherCreateThermal, 56, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eRequestID));
    packet.EncodeFloat32(lat);
    packet.EncodeFloat32(lon);
    packet.EncodeFloat32(alt);
    packet.EncodeFloat32(radius);
    packet.EncodeFloat32(height);
    packet.EncodeFloat32(coreRate);
    packet.EncodeFloat32(coreTurbulence);
    packet.EncodeFloat32(sinkRate);
    packet.EncodeFloat32(sinkTurbulence);
    packet.EncodeFloat32(coreSize);
    packet.EncodeFloat32(coreTransitionSize);
    packet.EncodeFloat32(sinkLayerSize);
    packet.EncodeFloat32(sinkTransitionSize);
    return this.network.SendPacket(packet);
  }

  public int WeatherRemoveThermal( Enum eObjectID )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.WeatherRemoveThermal, 4, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eObjectID));
    return this.network.SendPacket(packet);
  }
  #endregion

  #region AI Management
  /// <summary>
  /// Payload 277 = container title 256 + tail number 12 + airport ID 5 + request ID 4.
  /// </summary>
  public int AICreateParkedATCAircraft( string szContainerTitle, string szTailNumber, string szAirportID, Enum eRequestID )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.AICreateParkedATCAircraft, 277, this.packetID.Next);
    packet.EncodeString(szContainerTitle, 256);
    packet.EncodeString(szTailNumber, 12);
    packet.EncodeString(szAirportID, 5);
    packet.EncodeUInt32(Convert.ToUInt32(eRequestID));
    return this.network.SendPacket(packet);
  }

  /// <summary>
  /// Payload 548 = title 256 + tail number 12 + flight number 4 + plan path 260 + position double 8
  /// + touch-and-go 4 + request ID 4.
  /// </summary>
  public int AICreateEnrouteATCAircraft( string szContainerTitle, string szTailNumber, int iFlightNumber, string szFlightPlanPath, double dFlightPlanPosition, bool bTouchAndGo, Enum eRequestID)
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.AICreateEnrouteATCAircraft, 548, this.packetID.Next);
    packet.EncodeString(szContainerTitle, 256);
    packet.EncodeString(szTailNumber, 12);
    packet.EncodeInt32(iFlightNumber);
    packet.EncodeString(szFlightPlanPath, SimConnect.LocalConstants.MaxPath);
    packet.EncodeFloat64(dFlightPlanPosition);
    packet.EncodeBool(bTouchAndGo);
    packet.EncodeUInt32(Convert.ToUInt32(eRequestID));
    return this.network.SendPacket(packet);
  }

  /// <summary>
  /// Needs the Predefined INITPOSITION layout that the OPEN handler registers; before that, dsd is
  /// null and SizeData throws. The payload is 256 + 12 + 4 = 272 bytes plus the encoded position.
  /// </summary>
  public int AICreateNonATCAircraft( string szContainerTitle, string szTailNumber, SIMCONNECT_DATA_INITPOSITION InitPos, Enum eRequestID )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    DataStructData dsd = this.dsm.GetDSDByType(typeof(SIMCONNECT_DATA_INITPOSITION), DataStructType.Predefined);
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.AICreateNonATCAircraft, 272 + this.dsm.SizeData(dsd, InitPos), this.packetID.Next);
    packet.EncodeString(szContainerTitle, 256);
    packet.EncodeString(szTailNumber, 12);
    packet.EncodeData(this.dsm, dsd, InitPos);
    packet.EncodeUInt32(Convert.ToUInt32(eRequestID));
    return this.network.SendPacket(packet);
  }

  /// <summary>
  /// Same as AICreateNonATCAircraft without the tail number: 256 + 4 = 260 bytes plus the encoded
  /// position.
  /// </summary>
  public int AICreateSimulatedObject( string szContainerTitle, SIMCONNECT_DATA_INITPOSITION InitPos, Enum eRequestID )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    DataStructData dsd = this.dsm.GetDSDByType(typeof(SIMCONNECT_DATA_INITPOSITION), DataStructType.Predefined);
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.AICreateSimulatedObject, 260 + this.dsm.SizeData(dsd, InitPos), this.packetID.Next);
    packet.EncodeString(szContainerTitle, 256);
    packet.EncodeData(this.dsm, dsd, InitPos);
    packet.EncodeUInt32(Convert.ToUInt32(eRequestID));
    return this.network.SendPacket(packet);
  }
  
  public int AIReleaseControl( uint dwObjectID, Enum eRequestID )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.AIReleaseControl, 8, this.packetID.Next);
    packet.EncodeUInt32(dwObjectID);
    packet.EncodeUInt32(Convert.ToUInt32(eRequestID));
    return this.network.SendPacket(packet);
  }
  
  public int AIRemoveObject( uint dwObjectID, Enum eRequestID )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.AIRemoveObject, 8, this.packetID.Next);
    packet.EncodeUInt32(dwObjectID);
    packet.EncodeUInt32(Convert.ToUInt32(eRequestID));
    return this.network.SendPacket(packet);
  }
  
  /// <summary>
  /// Payload 268 = object ID 4 + 260-byte path + request ID 4.
  /// </summary>
  public int AISetAircraftFlightPlan( uint dwObjectID, string szFlightPlanPath, Enum eRequestID )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.AISetAircraftFlightPlan, 268, this.packetID.Next);
    packet.EncodeUInt32(dwObjectID);
    packet.EncodeString(szFlightPlanPath, SimConnect.LocalConstants.MaxPath);
    packet.EncodeUInt32(Convert.ToUInt32(eRequestID));
    return this.network.SendPacket(packet);
  }
  #endregion

  #region Mission
  /// <summary>
  /// The payload is the 16-byte GUID in Guid.ToByteArray order.
  /// </summary>
  public int ExecuteMissionAction( Guid guidInstanceId )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");

    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.ExecuteMissionAction,
                 16, this.packetID.Next);
    packet.EncodeGuid(guidInstanceId);
    return this.network.SendPacket(packet);
  }
  
  public int CompleteCustomMissionAction( Guid guidInstanceId )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");

    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.CompleteCustomMissionAction,
                 16, this.packetID.Next);
    packet.EncodeGuid(guidInstanceId);
    return this.network.SendPacket(packet);
  }
  #endregion
  
  #region AI Environmental Control
  /// <summary>
  /// Payload 24 = six 4-byte floats: three offsets, then pitch, bank and heading.
  /// </summary>
  public int CameraSetRelative6DOF( float fDeltaX, float fDeltaY, float fDeltaZ, float fPitchDeg, float fBankDeg, float fHeadingDeg )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.CameraSetRelative6DOF, 24, this.packetID.Next);
    packet.EncodeFloat32(fDeltaX);
    packet.EncodeFloat32(fDeltaY);
    packet.EncodeFloat32(fDeltaZ);
    packet.EncodeFloat32(fPitchDeg);
    packet.EncodeFloat32(fBankDeg);
    packet.EncodeFloat32(fHeadingDeg);
    return this.network.SendPacket(packet);
  }
  #endregion
  
  #region Menus
  /// <summary>
  /// Payload 264 = item text 256 + menu event ID 4 + dwData 4.
  /// </summary>
  public int MenuAddItem( string szMenuItem, Enum eMenuEventID, uint dwData )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.MenuAddItem, 264, this.packetID.Next);
    packet.EncodeString(szMenuItem, 256);
    packet.EncodeUInt32(Convert.ToUInt32(eMenuEventID));
    packet.EncodeUInt32(dwData);
    return this.network.SendPacket(packet);
  }
  
  public int MenuDeleteItem( Enum eMenuEventID )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.MenuDeleteItem, 4, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eMenuEventID));
    return this.network.SendPacket(packet);
  }
  
  /// <summary>
  /// Payload 268 = parent event ID 4 + item text 256 + sub-item event ID 4 + dwData 4.
  /// </summary>
  public int MenuAddSubItem( Enum eMenuEventID, string szMenuItem, Enum eSubMenuEventID, uint dwData )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.MenuAddSubItem, 268, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eMenuEventID));
    packet.EncodeString(szMenuItem, 256);
    packet.EncodeUInt32(Convert.ToUInt32(eSubMenuEventID));
    packet.EncodeUInt32(dwData);
    return this.network.SendPacket(packet);
  }
  
  public int MenuDeleteSubItem( Enum eMenuEventID, Enum eSubMenuEventID )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.MenuDeleteSubItem, 8, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eMenuEventID));
    packet.EncodeUInt32(Convert.ToUInt32(eSubMenuEventID));
    return this.network.SendPacket(packet);
  }
  #endregion

  #region Miscellaneous
  /// <summary>
  /// Payload 260 = request ID 4 + 256-byte state name.
  /// </summary>
  public int RequestSystemState( Enum eRequestID, string szState )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.RequestSystemState, 260, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eRequestID));
    packet.EncodeString(szState, 256);
    return this.network.SendPacket(packet);
  }
  
  /// <summary>
  /// Payload 524 = state name 256 + integer 4 + float 4 + 260-byte string.
  /// </summary>
  public int SetSystemState( string szState, uint dwInteger, float fFloat, string szString )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.SetSystemState, 524, this.packetID.Next);
    packet.EncodeString(szState, 256);
    packet.EncodeUInt32(dwInteger);
    packet.EncodeFloat32(fFloat);
    packet.EncodeString(szString, 260);
    return this.network.SendPacket(packet);
  }
  #endregion

  #region ClientData
  /// <summary>
  /// Sends the name-to-ID mapping with the define ID as the client data ID, so one number
  /// identifies both the area and its definition. Payload 260; the returned packet ID is discarded.
  /// </summary>
  private void MapClientDataNameToID( string szClientDataName, uint eClientDataID )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.MapClientDataNameToID, 260, this.packetID.Next);
    packet.EncodeString(szClientDataName, 256);
    packet.EncodeUInt32(eClientDataID);
    this.network.SendPacket(packet);
  }
  
  /// <summary>
  /// Registers the type, maps its attribute name to the new define ID, creates the area sized to
  /// the type, and only then adds the item definitions, all as one queued sequence. The size is
  /// computed with a null object because client layouts hold only fixed-size items, so SizeData
  /// never reads a member value. Returns the ID of the create packet. Throws if the type is already
  /// in the Client table.
  /// </summary>
  public int CreateClientData( Type dataType )
  {
    if (this.dsm.GetDSDByType( dataType, DataStructType.Client ) != null)
      throw new SimConnectException("CreateClientData: dataType already registered");

    DataStructData dsd = this.dsm.RegisterDataStructure( dataType, DataStructType.Client );
    
    if (dsd == null)
        throw new SimConnectException("CreateClientData: Registration of Data Type failed");

    ClientDataStructAttribute cdsa = dsd.dsa as ClientDataStructAttribute;
    this.MapClientDataNameToID(cdsa.ClientDataName, dsd.eDefineID);
    // The area is created read-only when the type's ClientDataStruct attribute says so.
    int hr = this.CreateClientData(dsd.eDefineID, (uint)this.dsm.SizeData(dsd, null),
      (cdsa.IsReadOnly ? SIMCONNECT_CREATE_CLIENT_DATA_FLAG.READ_ONLY : SIMCONNECT_CREATE_CLIENT_DATA_FLAG.DEFAULT));
    this.AddAllToClientDataDefinition(dsd, dsd.eDefineID);
    return hr;
  }
  
  /// <summary>
  /// Uses the caller's define ID and name instead of the attribute's. If the type is already
  /// registered, the existing entry is reused as it is, whatever define ID it holds. A new
  /// registration throws if eDefineID is already taken in the Client table. The read-only flag
  /// still comes from the attribute.
  /// </summary>
  public int CreateClientData( Type dataType, uint eDefineID, string clientDataName)
  {
    DataStructData dsd = this.dsm.GetDSDByType( dataType, DataStructType.Client );
    
    if (dsd == null)
      dsd = this.dsm.RegisterDataStructure( dataType, DataStructType.Client, eDefineID );
    
    if (dsd == null)
        throw new SimConnectException("CreateClientData: Registration of Data Type failed");

    ClientDataStructAttribute cdsa = dsd.dsa as ClientDataStructAttribute;
    this.MapClientDataNameToID(clientDataName, eDefineID);
    int hr = this.CreateClientData(eDefineID, (uint)this.dsm.SizeData(dsd, null),
      (cdsa.IsReadOnly ? SIMCONNECT_CREATE_CLIENT_DATA_FLAG.READ_ONLY : SIMCONNECT_CREATE_CLIENT_DATA_FLAG.DEFAULT));
    this.AddAllToClientDataDefinition(dsd, eDefineID);
    return hr;
  }
  
  /// <summary>
  /// Payload 12 = client data ID, size in bytes and flags.
  /// </summary>
  private int CreateClientData( uint eClientDataID, uint dwSize, SIMCONNECT_CREATE_CLIENT_DATA_FLAG Flags )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");
    
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.CreateClientData, 12, this.packetID.Next);
    packet.EncodeUInt32(eClientDataID);
    packet.EncodeUInt32(dwSize);
    packet.EncodeUInt32(Convert.ToUInt32(Flags));
    return this.network.SendPacket(packet);
  }

  /// <summary>
  /// Omitted arguments default to period ONCE, DEFAULT flags, and zero origin, interval and limit.
  /// </summary>
  public int RequestClientData<T>( Enum eRequestID, T dataInstance ) where T : class
  {
    return this.RequestClientData<T>(eRequestID,
      SIMCONNECT_CLIENT_DATA_PERIOD.ONCE,
      SIMCONNECT_CLIENT_DATA_REQUEST_FLAG.DEFAULT,
      0, 0, 0, dataInstance);
  }
  
  public int RequestClientData<T>( Enum eRequestID, SIMCONNECT_CLIENT_DATA_PERIOD Period, T dataInstance ) where T : class
  {
    return this.RequestClientData<T>(eRequestID, Period, SIMCONNECT_CLIENT_DATA_REQUEST_FLAG.DEFAULT,
      0, 0, 0, dataInstance);
  }
  
  public int RequestClientData<T>( Enum eRequestID, SIMCONNECT_CLIENT_DATA_PERIOD Period, SIMCONNECT_CLIENT_DATA_REQUEST_FLAG Flags,
                                   T dataInstance ) where T : class
  {
    return this.RequestClientData<T>(eRequestID, Period, Flags, 0, 0, 0, dataInstance);
  }
  
  public int RequestClientData<T>( Enum eRequestID, SIMCONNECT_CLIENT_DATA_PERIOD Period, SIMCONNECT_CLIENT_DATA_REQUEST_FLAG Flags,
                                   uint origin,
                                   T dataInstance ) where T : class
  {
    return this.RequestClientData<T>(eRequestID, Period, Flags, origin, 0, 0, dataInstance);
  }
  
  public int RequestClientData<T>( Enum eRequestID, SIMCONNECT_CLIENT_DATA_PERIOD Period, SIMCONNECT_CLIENT_DATA_REQUEST_FLAG Flags,
                                   uint origin, uint interval,
                                   T dataInstance ) where T : class
  {
    return this.RequestClientData<T>(eRequestID, Period, Flags, origin, interval, 0, dataInstance);
  }
  
  /// <summary>
  /// Same bookkeeping as RequestDataOnSimObject&lt;T&gt;, kept in ClientDataRequests; replies are
  /// decoded into the stored instance.
  /// </summary>
  public int RequestClientData<T>( Enum eRequestID, SIMCONNECT_CLIENT_DATA_PERIOD Period, SIMCONNECT_CLIENT_DATA_REQUEST_FLAG Flags,
                                   uint origin, uint interval, uint limit, 
                                   T dataInstance ) where T : class
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");

    RequestData rd;
    if (ClientDataRequests.ContainsKey(Convert.ToUInt32(eRequestID)))
    {
      rd = ClientDataRequests[Convert.ToUInt32(eRequestID)];
    }
    else
    {
      rd = new RequestData();
      this.ClientDataRequests.Add(Convert.ToUInt32(eRequestID), rd);
    }
    rd.eRequestID = eRequestID;
    rd.data = dataInstance;
    this.ClientDataRequests[Convert.ToUInt32(eRequestID)] = rd;
    
    return this.RequestClientData(eRequestID, Period, Flags, origin, interval, limit, dataInstance.GetType());
  }
  
  /// <summary>
  /// Without a stored instance, each CLIENT_DATA reply creates a new object of dataType.
  /// </summary>
  public int RequestClientData( Enum eRequestID, Type dataType )
  {
    return this.RequestClientData(eRequestID, SIMCONNECT_CLIENT_DATA_PERIOD.ONCE, SIMCONNECT_CLIENT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0, dataType);
  }
  
  public int RequestClientData( Enum eRequestID, SIMCONNECT_CLIENT_DATA_PERIOD Period, Type dataType )
  {
    return this.RequestClientData(eRequestID, Period, SIMCONNECT_CLIENT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0, dataType);
  }
  
  public int RequestClientData( Enum eRequestID, SIMCONNECT_CLIENT_DATA_PERIOD Period, SIMCONNECT_CLIENT_DATA_REQUEST_FLAG Flags, Type dataType )
  {
    return this.RequestClientData(eRequestID, Period, Flags, 0, 0, 0, dataType);
  }
  
  public int RequestClientData( Enum eRequestID, SIMCONNECT_CLIENT_DATA_PERIOD Period, SIMCONNECT_CLIENT_DATA_REQUEST_FLAG Flags,
                                uint origin,
                                Type dataType )
  {
    return this.RequestClientData(eRequestID, Period, Flags, origin, 0, 0, dataType);
  }
  
  public int RequestClientData( Enum eRequestID, SIMCONNECT_CLIENT_DATA_PERIOD Period, SIMCONNECT_CLIENT_DATA_REQUEST_FLAG Flags,
                                uint origin, uint interval,
                                Type dataType )
  {
    return this.RequestClientData(eRequestID, Period, Flags, origin, interval, 0, dataType);
  }
  
  /// <summary>
  /// Registers dataType on first use through RegisterClientDataDefintion, which also maps its name.
  /// The define ID is sent twice, first as the client data ID and then as the define ID, matching
  /// the mapping made at registration. Payload 32 = eight 4-byte words.
  /// </summary>
  public int RequestClientData( Enum eRequestID, SIMCONNECT_CLIENT_DATA_PERIOD Period, SIMCONNECT_CLIENT_DATA_REQUEST_FLAG Flags,
                                uint origin, uint interval, uint limit,
                                Type dataType )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");

    if (this.dsm.GetDSDByType(dataType, DataStructType.Client) == null)
    {
      this.RegisterClientDataDefintion(dataType);
    }

    DataStructData dsd = this.dsm.GetDSDByType(dataType, DataStructType.Client);
    if (dsd == null)
        throw new SimConnectException("RequestClientData: Registration of Data Type failed");

    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.RequestClientData, 32, this.packetID.Next);
    packet.EncodeUInt32(dsd.eDefineID);
    packet.EncodeUInt32(Convert.ToUInt32(eRequestID));
    packet.EncodeUInt32(dsd.eDefineID);
    packet.EncodeUInt32(Convert.ToUInt32(Period));
    packet.EncodeUInt32(Convert.ToUInt32(Flags));
    packet.EncodeUInt32(origin);
    packet.EncodeUInt32(interval);
    packet.EncodeUInt32(limit);
    return this.network.SendPacket(packet);
  }
  
  /// <summary>
  /// Sends caller-chosen client data, request and define IDs; dataType is registered only so that
  /// replies can be decoded. Replies are decoded by looking up their dwDefineID in the Client
  /// table, so a reply whose define ID is not a registered Client ID raises no event.
  /// </summary>
  public int RequestClientData( Enum eClientDataID, Enum eRequestID, Enum eDefineID,
                                SIMCONNECT_CLIENT_DATA_PERIOD Period, SIMCONNECT_CLIENT_DATA_REQUEST_FLAG Flags,
                                uint origin, uint interval, uint limit,
                                Type dataType )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");

    if (this.dsm.GetDSDByType(dataType, DataStructType.Client) == null)
    {
      this.RegisterClientDataDefintion(dataType);
    }

    if (this.dsm.GetDSDByType(dataType, DataStructType.Client) == null)
        throw new SimConnectException("RequestClientData: Registration of Data Type failed");

    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.RequestClientData, 32, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(eClientDataID));
    packet.EncodeUInt32(Convert.ToUInt32(eRequestID));
    packet.EncodeUInt32(Convert.ToUInt32(eDefineID));
    packet.EncodeUInt32(Convert.ToUInt32(Period));
    packet.EncodeUInt32(Convert.ToUInt32(Flags));
    packet.EncodeUInt32(origin);
    packet.EncodeUInt32(interval);
    packet.EncodeUInt32(limit);
    return this.network.SendPacket(packet);
  }
  
  public int SetClientData( object pDataSet )
  {
    return this.SetClientData(SIMCONNECT_CLIENT_DATA_SET_FLAG.DEFAULT, pDataSet);
  }
  
  /// <summary>
  /// Registers the type on first use, then writes the whole structure, with the define ID serving
  /// as both client data ID and definition. Payload = data size + 20; a structure of one int and
  /// one float gives 8 + 20 = 28.
  /// </summary>
  public int SetClientData( SIMCONNECT_CLIENT_DATA_SET_FLAG Flags, object pDataSet )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");

    if (pDataSet == null)
        throw new SimConnectException("SetClientData: pDataSet can not be null");
        
    if (this.dsm.GetDSDByType(pDataSet.GetType(), DataStructType.Client) == null)
    {
      this.RegisterClientDataDefintion(pDataSet.GetType());
    }

    DataStructData dsd = this.dsm.GetDSDByType(pDataSet.GetType(), DataStructType.Client);
    if (dsd == null)
        throw new SimConnectException("SetClientData: Registration of Data Type failed");
    
    int iSizeData = this.dsm.SizeData(dsd, pDataSet);
    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.SetClientData, iSizeData + 20, this.packetID.Next);
    packet.EncodeUInt32(dsd.eDefineID);
    packet.EncodeUInt32(dsd.eDefineID);
    packet.EncodeUInt32(Convert.ToUInt32(Flags));
    packet.EncodeUInt32(0); // arraycount
    packet.EncodeInt32(iSizeData);
    packet.EncodeData(this.dsm, dsd, pDataSet);
    return this.network.SendPacket(packet);
  }
  #endregion

  #region Flights
  /// <summary>
  /// The payload is exactly the 260-byte path field.
  /// </summary>
  public int FlightLoad( string szFileName )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");

    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.FlightLoad,
                 SimConnect.LocalConstants.MaxPath, this.packetID.Next);
    packet.EncodeString(szFileName, SimConnect.LocalConstants.MaxPath);
    return this.network.SendPacket(packet);
  }
  
  /// <summary>
  /// Payload 2572 = path 260 + title 260 + description 2048 + flags 4. The fields are encoded in
  /// that order, not in the order of the size expression.
  /// </summary>
  public int FlightSave( string szFileName, string szTitle, string szDescription, uint Flags )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");

    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.FlightSave,
                 2048+260+260+4,
                 this.packetID.Next);
    packet.EncodeString(szFileName, SimConnect.LocalConstants.MaxPath);
    packet.EncodeString(szTitle, 260);
    packet.EncodeString(szDescription, 2048);
    packet.EncodeUInt32(Flags);
    return this.network.SendPacket(packet);
  }
  #endregion

  #region Flight Plans
  /// <summary>
  /// The payload is exactly the 260-byte path field.
  /// </summary>
  public int FlightPlanLoad( string szFileName )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");

    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.FlightPlanLoad,
                 SimConnect.LocalConstants.MaxPath, this.packetID.Next);
    packet.EncodeString(szFileName, SimConnect.LocalConstants.MaxPath);
    return this.network.SendPacket(packet);
  }
  #endregion

  #region Airport/Navaid Information
  /// <summary>
  /// Payload 8 = list type and request ID.
  /// </summary>
  public int SubscribeToFacilities( SIMCONNECT_FACILITY_LIST_TYPE type, Enum eRequestID )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");

    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.SubscribeToFacilities,
                 8, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(type));
    packet.EncodeUInt32(Convert.ToUInt32(eRequestID));
    return this.network.SendPacket(packet);
  }

  public int UnsubscribeToFacilities( SIMCONNECT_FACILITY_LIST_TYPE type )
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");

    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.UnsubscribeToFacilities,
                 4, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(type));
    return this.network.SendPacket(packet);
  }

  public int RequestFacilitiesList(SIMCONNECT_FACILITY_LIST_TYPE type, Enum eRequestID)
  {
    if (this.network == null)
      throw new SimConnectException("Network connection lost");

    SendPacket packet = new SendPacket(SIMCONNECT_SEND_ID.RequestFacilitiesList,
                 8, this.packetID.Next);
    packet.EncodeUInt32(Convert.ToUInt32(type));
    packet.EncodeUInt32(Convert.ToUInt32(eRequestID));
    return this.network.SendPacket(packet);
  }
  #endregion
  
  #region nested classes

  /// <summary>
  /// Index into DataStructureManager.DataDefinitions. Each kind has its own tables and its own
  /// define ID numbering, so the same number can stand for different types in different kinds.
  /// Count only sizes the array.
  /// </summary>
  private enum DataStructType
  {
    Predefined = 0,
    SubObject,
    SimObject,
    Client,
    
    Count
  };
  
  /// <summary>
  /// Holds one ByType/ByID table pair per DataStructType. Each entry, built once by ParseType,
  /// fixes the member order used for registration, sizing, encoding and decoding, which keeps all
  /// four consistent with each other.
  /// </summary>
  private class DataStructureManager
  {
    private class StructureDefinitions
    {
      public Dictionary<Type, DataStructData> ByType = new Dictionary<Type, DataStructData>();
      public Dictionary<uint, DataStructData> ByID = new Dictionary<uint, DataStructData>();
    }
    
    private StructureDefinitions[] DataDefinitions = new StructureDefinitions[(int)DataStructType.Count];
    
    public DataStructureManager()
    {
      for (int i = 0; i < this.DataDefinitions.Length; i++)
      {
        this.DataDefinitions[i] = new StructureDefinitions();
      }
    }
    
    /// <summary>
    /// Automatic define IDs are the number of types already in that kind's table, so the first
    /// registered type gets 0, the next 1, and so on. ByID.Add throws if that number is already
    /// taken, for example by an explicit ID given earlier.
    /// </summary>
    public DataStructData RegisterDataStructure( Type dataType, DataStructType dsType )
    {
      return this.RegisterDataStructure(dataType, dsType, (uint)this.DataDefinitions[(int)dsType].ByType.Count);
    }
    
    /// <summary>
    /// A second registration of the same type in the same table throws. The type is parsed before
    /// it is added, and parsing may register nested SubObject types first.
    /// </summary>
    public DataStructData RegisterDataStructure( Type dataType, DataStructType dsType, uint eDefineID )
    {
      if (this.DataDefinitions[(int)dsType].ByType.ContainsKey(dataType))
        throw new SimConnectException("Attempt to register a datatype more than once");

      DataStructData dsd = this.ParseType( dataType, dsType, eDefineID );
      
      this.DataDefinitions[(int)dsType].ByType.Add(dataType, dsd);
      this.DataDefinitions[(int)dsType].ByID.Add(dsd.eDefineID, dsd);

      return dsd;
    }
    
    /// <summary>
    /// Returns the encoded byte size of obj under dsd's layout by summing member sizes in order and
    /// recursing into predefined and nested types. Fixed-size items ignore obj; only variable
    /// strings and OBJECT members read values, so obj may be null only for layouts without them.
    /// </summary>
    public int SizeData( DataStructData dsd, object obj )
    {
      int size = 0;
      for (int j = 0; j < dsd.members.Count; j++)
      {
        DataItemDataBase did = dsd.members[j];
        switch (did.DatumType)
        {
          case SIMCONNECT_DATATYPE.CLIENT_FIXED_SIZE:
          case SIMCONNECT_DATATYPE.STRING8:
          case SIMCONNECT_DATATYPE.STRING32:
          case SIMCONNECT_DATATYPE.STRING64:
          case SIMCONNECT_DATATYPE.STRING128:
          case SIMCONNECT_DATATYPE.STRING256:
          case SIMCONNECT_DATATYPE.STRING260:
            // Fixed strings and fixed client items take exactly ItemSize bytes, whatever their
            // content.
            size += did.dia.ItemSize;
            break;
          case SIMCONNECT_DATATYPE.CLIENT_FLOAT64:
          case SIMCONNECT_DATATYPE.FLOAT64:
            size += 8;
            break;
          case SIMCONNECT_DATATYPE.CLIENT_FLOAT32:
          case SIMCONNECT_DATATYPE.FLOAT32:
            size += 4;
            break;
          case SIMCONNECT_DATATYPE.CLIENT_INT64:
          case SIMCONNECT_DATATYPE.INT64:
            size += 8;
            break;
          case SIMCONNECT_DATATYPE.CLIENT_INT32:
          case SIMCONNECT_DATATYPE.INT32:
            size += 4;
            break;
          case SIMCONNECT_DATATYPE.CLIENT_INT16:
            size += 2;
            break;
          case SIMCONNECT_DATATYPE.CLIENT_INT8:
            size += 1;
            break;
          case SIMCONNECT_DATATYPE.STRINGV:
            // Matches EncodeString. With ItemSize -1, the text is padded so that at least one zero
            // byte follows and the total is a multiple of 4: 5 bytes become 8, 8 become 12, and an
            // empty string is 4. With -2, it is a 4-byte length plus the text plus a terminator,
            // so 5 bytes become 10. A null string counts as empty.
            if (did.dia.ItemSize == -1)
            {
              int l = Encoding.UTF8.GetByteCount((string)did.GetVal(obj) ?? String.Empty);
              size += 4 - (l % 4) + l;
            }
            else if (did.dia.ItemSize == -2)
            {
              size += 4 + Encoding.UTF8.GetByteCount((string)did.GetVal(obj) ?? String.Empty) + 1;
            }
            break;
          case SIMCONNECT_DATATYPE.INITPOSITION:
            // Predefined members are sized from their registered layouts with no value, so they
            // always count at full size even when the member is null, which matches the zero fill
            // in EncodeData.
            size += this.SizeData(GetDSDByType(typeof(SIMCONNECT_DATA_INITPOSITION), DataStructType.Predefined), null);
            break;
          case SIMCONNECT_DATATYPE.MARKERSTATE:
            size += this.SizeData(GetDSDByType(typeof(SIMCONNECT_DATA_MARKERSTATE), DataStructType.Predefined), null);
            break;
          case SIMCONNECT_DATATYPE.WAYPOINT:
            size += this.SizeData(GetDSDByType(typeof(SIMCONNECT_DATA_WAYPOINT), DataStructType.Predefined), null);
            break;
          case SIMCONNECT_DATATYPE.LATLONALT:
            size += this.SizeData(GetDSDByType(typeof(SIMCONNECT_DATA_LATLONALT), DataStructType.Predefined), null);
            break;
          case SIMCONNECT_DATATYPE.XYZ:
            size += this.SizeData(GetDSDByType(typeof(SIMCONNECT_DATA_XYZ), DataStructType.Predefined), null);
            break;
          case SIMCONNECT_DATATYPE.OBJECT:
            // Nested objects are sized from their own value, because they may contain variable
            // strings.
            size += this.SizeData(GetDSDByType(did.FieldType, DataStructType.SubObject), did.GetVal(obj));
            break;
        }
      }
      return size;
    }
    
    /// <summary>
    /// Returns null rather than throwing when the type is absent; callers use that to decide
    /// whether to register.
    /// </summary>
    public DataStructData GetDSDByType( Type dataType, DataStructType dsType )
    {
      if (this.DataDefinitions[(int)dsType].ByType.ContainsKey(dataType))
      {
        return this.DataDefinitions[(int)dsType].ByType[dataType];
      }
      return null;
    }

    public DataStructData GetDSDByID(uint Id, DataStructType dsType)
    {
      if (this.DataDefinitions[(int)dsType].ByID.ContainsKey(Id))
      {
        return this.DataDefinitions[(int)dsType].ByID[Id];
      }
      return null;
    }
    
    /// <summary>
    /// Builds a type's member list from attributes. The type needs exactly one DataStruct
    /// attribute, or ClientDataStruct for Client. Among public members, the attribute looked for
    /// depends on the kind: ClientDataItem for Client, InternalDataItem for Predefined, DataItem
    /// otherwise. Either every tagged member has an explicit index or none does, and Client
    /// structures must use indices. Unindexed members take the next position in the order
    /// GetMembers returns them.
    /// </summary>
    private DataStructData ParseType( Type type, DataStructType dsType, uint eDefineID )
    {
      DataStructAttribute[] dsas = (DataStructAttribute[])((dsType == DataStructType.Client) ? type.GetCustomAttributes(typeof(ClientDataStructAttribute), false) : type.GetCustomAttributes(typeof(DataStructAttribute), false));
      if (dsas.Length != 1)
        throw new SimConnectException("Attempt to register a data structure that is not tagged with the DataStruct attribute");
      
      DataStructData ret = new DataStructData();
      ret.eDefineID = eDefineID;
      ret.type = type;
      ret.dsa = dsas[0];
      
      // GetMembers returns public members only, so a tagged non-public field or property is not
      // picked up.
      MemberInfo[] members = type.GetMembers();
      Dictionary<int, MemberInfo> Sorted = new Dictionary<int, MemberInfo>();
      
      bool isIndexed = false;
      bool isFirst = true;
      
      for (int i = 0; i < members.Length; i++)
      {
        DataItemAttributeBase[] item =
              ( dsType == DataStructType.Client )
              ? (DataItemAttributeBase[])members[i].GetCustomAttributes(typeof(ClientDataItemAttribute), false)
              : ( dsType == DataStructType.Predefined )
                ? (DataItemAttributeBase[])members[i].GetCustomAttributes(typeof(InternalDataItemAttribute), false)
                : (DataItemAttributeBase[])members[i].GetCustomAttributes(typeof(DataItemAttribute), false);
        
        if (item.Length == 1)
        {
          int idx = item[0].ItemIndex;
          // The first tagged member decides whether the structure is indexed. A later member that
          // disagrees, or any unindexed member of a Client structure, throws.
          if ((idx != -1) && !isIndexed && isFirst)
            isIndexed = true;
          else if ((idx != -1) && !isIndexed || ((idx == -1) && isIndexed) || ((idx == -1) && (dsType == DataStructType.Client)))
            throw new SimConnectException("Invalid use of the itemIndex in a data structure");
          
          if (idx == -1)
            idx = Sorted.Count;
          
          // A repeated index makes Dictionary.Add throw ArgumentException.
          Sorted.Add(idx, members[i]);
          isFirst = false;
        }
        else if (item.Length != 0)
        {
          throw new SimConnectException("Only 1 DataItemAttribute/ClientDataItemAttribute allowed per field");
        }
      }
      
      ret.members = new List<DataItemDataBase>(Sorted.Count);
      // Positions are read as 0 to Count-1, so indices must run contiguously from 0; indices 0 and
      // 2 with no 1 fail at Sorted[1] with KeyNotFoundException.
      for (int i = 0; i < Sorted.Count; i++)
      {
        DataItemAttributeBase attr = 
              ( dsType == DataStructType.Client )
              ? (DataItemAttributeBase)Sorted[i].GetCustomAttributes(typeof(ClientDataItemAttribute), false)[0]
              : ( dsType == DataStructType.Predefined )
                ? (DataItemAttributeBase)Sorted[i].GetCustomAttributes(typeof(InternalDataItemAttribute), false)[0]
                : (DataItemAttributeBase)Sorted[i].GetCustomAttributes(typeof(DataItemAttribute), false)[0];
        
        DataItemDataBase ddb;
        if (Sorted[i].MemberType == MemberTypes.Property)
        {
          ddb = new DataItemDataProperty(attr, (PropertyInfo)Sorted[i]);
        }
        else if (Sorted[i].MemberType == MemberTypes.Field)
        {
          ddb = new DataItemDataField(attr, (FieldInfo)Sorted[i]);
        }
        else
        {
          throw new SimConnectException("DataItemAttribute only valid on Property and Field members");
        }
        
        ret.members.Add(ddb);
        ddb.DatumType = this.TypeToDataType(ddb, (dsType == DataStructType.Client));
        if (ddb.DatumType == SIMCONNECT_DATATYPE.INVALID)
          throw new SimConnectException("Unknown data type in data structure registration");
        
        // Each nested DataStruct type is registered once in the SubObject table, recursively, so
        // every OBJECT member's layout exists before sizing, encoding or definition registration
        // needs it.
        if ((ddb.DatumType == SIMCONNECT_DATATYPE.OBJECT) && (GetDSDByType(ddb.FieldType, DataStructType.SubObject) == null))
          RegisterDataStructure(ddb.FieldType, DataStructType.SubObject);
      }

      return ret;
    }
    
    /// <summary>
    /// Maps a member's type to a wire type, using the negative CLIENT_* codes for client data.
    /// bool, int, uint and enums travel as 32-bit integers, and long and ulong as 64-bit.
    /// Sim-object strings need ItemSize -1 (variable) or 8, 32, 64, 128, 256 or 260; client strings
    /// accept any ItemSize except -1. Anything unmatched returns INVALID, which ParseType turns
    /// into an exception.
    /// </summary>
    private SIMCONNECT_DATATYPE TypeToDataType( DataItemDataBase didb, bool bIsClient )
    {
      if (didb.FieldType == typeof(float))
      {
        return bIsClient ? SIMCONNECT_DATATYPE.CLIENT_FLOAT32 : SIMCONNECT_DATATYPE.FLOAT32;
      }
      else if (didb.FieldType == typeof(double))
      {
        return bIsClient ? SIMCONNECT_DATATYPE.CLIENT_FLOAT64 : SIMCONNECT_DATATYPE.FLOAT64;
      }
      else if ((didb.FieldType == typeof(int))
            || (didb.FieldType == typeof(uint))
            || (didb.FieldType == typeof(bool))
            || (didb.FieldType == typeof(Enum))
            || (didb.FieldType.BaseType == typeof(Enum)))
      {
        return bIsClient ? SIMCONNECT_DATATYPE.CLIENT_INT32 : SIMCONNECT_DATATYPE.INT32;
      }
      else if ((didb.FieldType == typeof(long)) || (didb.FieldType == typeof(ulong)))
      {
        return bIsClient ? SIMCONNECT_DATATYPE.CLIENT_INT64 : SIMCONNECT_DATATYPE.INT64;
      }
      else if (didb.FieldType == typeof(string))
      {
        if (!bIsClient)
        {
          switch (didb.dia.ItemSize)
          {
            case -1:
              return SIMCONNECT_DATATYPE.STRINGV;
            case 8:
              return SIMCONNECT_DATATYPE.STRING8;
            case 32:
              return SIMCONNECT_DATATYPE.STRING32;
            case 64:
              return SIMCONNECT_DATATYPE.STRING64;
            case 128:
              return SIMCONNECT_DATATYPE.STRING128;
            case 256:
              return SIMCONNECT_DATATYPE.STRING256;
            case 260:
              return SIMCONNECT_DATATYPE.STRING260;
            
            default:
              return SIMCONNECT_DATATYPE.INVALID;
          }
        }
        else if ( didb.dia.ItemSize != -1 )
        {
          return SIMCONNECT_DATATYPE.CLIENT_FIXED_SIZE;
        }
      }
      else if (!bIsClient && (didb.FieldType == typeof(SIMCONNECT_DATA_INITPOSITION)))
      {
        return SIMCONNECT_DATATYPE.INITPOSITION;
      }
      else if (!bIsClient && (didb.FieldType == typeof(SIMCONNECT_DATA_MARKERSTATE)))
      {
        return SIMCONNECT_DATATYPE.MARKERSTATE;
      }
      else if (!bIsClient && (didb.FieldType == typeof(SIMCONNECT_DATA_WAYPOINT)))
      {
        return SIMCONNECT_DATATYPE.WAYPOINT;
      }
      else if (didb.FieldType == typeof(SIMCONNECT_DATA_LATLONALT))
      {
        return SIMCONNECT_DATATYPE.LATLONALT;
      }
      else if (didb.FieldType == typeof(SIMCONNECT_DATA_XYZ))
      {
        return SIMCONNECT_DATATYPE.XYZ;
      }
      else if (!bIsClient)
      {
        // note structs within a structure are passed in didb as FieldType where type is
        // the member type of the structure
        if (didb.FieldType.GetCustomAttributes(typeof(DataStructAttribute), false).Length == 1)
        {
          return SIMCONNECT_DATATYPE.OBJECT;
        }
      }
      else
      {
        if (didb.FieldType == typeof(byte))
        {
          return SIMCONNECT_DATATYPE.CLIENT_INT8;
        }
        else if ((didb.FieldType == typeof(short)) || (didb.FieldType == typeof(ushort)))
        {
          return SIMCONNECT_DATATYPE.CLIENT_INT16;
        }
        else if (didb.FieldType == typeof(Guid))
        {
          // The attribute is given ItemSize 16 here so that SizeData and the client definition
          // count a Guid's 16 bytes.
          didb.dia.ItemSize = 16;
          return SIMCONNECT_DATATYPE.CLIENT_FIXED_SIZE;
        }
        else if ((didb.FieldType == typeof(byte[])) && ( didb.dia.ItemSize > 0 ))
        {
          return SIMCONNECT_DATATYPE.CLIENT_FIXED_SIZE;
        }
      }

      return SIMCONNECT_DATATYPE.INVALID;
    }
  };
    
  /// <summary>
  /// Uniform access to one tagged field or property: its attribute (size, index, epsilon), the wire
  /// type chosen by TypeToDataType, the member's type, and reflection getters and setters.
  /// </summary>
  private abstract class DataItemDataBase
  {
    public DataItemAttributeBase dia;
    public SIMCONNECT_DATATYPE DatumType;
    
    public abstract Type FieldType { get; }
    public abstract object GetVal(object obj);
    public abstract void SetVal(object obj, object val);
    protected DataItemDataBase(DataItemAttributeBase dia)
    {
      this.dia = dia;
    }
  }
  
  /// <summary>
  /// For a value-type member, GetVal returns a boxed copy, so DecodeData stores nested values back
  /// with SetVal after filling them.
  /// </summary>
  private class DataItemDataField : DataItemDataBase
  {
    public FieldInfo fi;
    
    public override Type FieldType { get { return fi.FieldType; } }
    public override object GetVal(object obj) { return fi.GetValue(obj); }
    public override void SetVal(object obj, object val) { fi.SetValue(obj, val); }
    public DataItemDataField(DataItemAttributeBase dia, FieldInfo fi) : base(dia)
    {
      this.fi = fi;
    }
  }
  
  private class DataItemDataProperty : DataItemDataBase
  {
    public PropertyInfo pi;
    
    public override Type FieldType { get { return pi.PropertyType; } }
    public override object GetVal(object obj) { return pi.GetValue(obj, null); }
    public override void SetVal(object obj, object val) { pi.SetValue(obj, val, null); }
    public DataItemDataProperty(DataItemAttributeBase dia, PropertyInfo pi) : base(dia)
    {
      this.pi = pi;
    }
  }

  /// <summary>
  /// One registered layout: the type, its members in wire order, its define ID within its kind, and
  /// the struct attribute, which is a ClientDataStructAttribute for Client entries and read by
  /// CreateClientData.
  /// </summary>
  private class DataStructData
  {
    public Type type;
    public List<DataItemDataBase> members;
    public uint eDefineID;
    public DataStructAttribute dsa;
  }
  
  /// <summary>
  /// A fixed-size buffer filled front to back. Encode calls must fit the payload length given to
  /// the constructor: writing past it throws, and writing less leaves trailing zeros. Values are
  /// written with BitConverter in the machine's byte order.
  /// </summary>
  private class SendPacket
  {
    protected byte[] data;
    protected int dataOffset;
    protected int packetID;
    
    public byte[] PacketData { get { return this.data; } }
    public int PacketID { get { return this.packetID; } }
      
    /// <summary>
    /// Total size = payload + a 16-byte header of total size, interface version, send ID +
    /// 0xF0000000, and packet ID. A Close packet has no payload, so it is 16 bytes with 0xF0000002
    /// as its third word.
    /// </summary>
    public SendPacket( SIMCONNECT_SEND_ID SendID, int PacketLength, int PacketID )
    {
      this.packetID = PacketID;
      
      //header
      this.data = new byte[PacketLength + SimConnect.LocalConstants.SendHeaderSize];
      this.dataOffset = 0;
        
      //packetbuffer header
      this.EncodeInt32(this.data.Length);
      this.EncodeInt32(SimConnect.LocalConstants.InterfaceVersion);
      this.EncodeUInt32((uint)SendID + SimConnect.SIMCONNECT_SEND_ID_START);
      this.EncodeInt32(PacketID);
    }
      
    public void EncodeByte(byte value)
    {
      this.data[this.dataOffset] = value;
      this.dataOffset++;
    }
    
    /// <summary>
    /// Copies value only when it fits in Length; a null or longer array leaves the field as zeros.
    /// The offset always moves by Length, so later fields stay aligned.
    /// </summary>
    public void EncodeBytes(byte[] value, int Length)
    {
      if ((value != null) && (value.Length <= Length))
        value.CopyTo(this.data, this.dataOffset);
      this.dataOffset += Length;
    }
    
    public void EncodeFloat32(float value)
    {
      BitConverter.GetBytes(value).CopyTo(this.data, this.dataOffset);
      this.dataOffset += sizeof(float);
    }
    
    public void EncodeFloat64(double value)
    {
      BitConverter.GetBytes(value).CopyTo(this.data, this.dataOffset);
      this.dataOffset += sizeof(double);
    }
    
    public void EncodeInt16(short value)
    {
      BitConverter.GetBytes(value).CopyTo(this.data, this.dataOffset);
      this.dataOffset += sizeof(short);
    }
    
    public void EncodeInt32(int value)
    {
      BitConverter.GetBytes(value).CopyTo(this.data, this.dataOffset);
      this.dataOffset += sizeof(int);
    }
    
    public void EncodeInt64(long value)
    {
      BitConverter.GetBytes(value).CopyTo(this.data, this.dataOffset);
      this.dataOffset += sizeof(long);
    }
    
    public void EncodeUInt16(UInt16 value)
    {
      BitConverter.GetBytes(value).CopyTo(this.data, this.dataOffset);
      this.dataOffset += sizeof(UInt16);
    }
    
    public void EncodeUInt32(UInt32 value)
    {
      BitConverter.GetBytes(value).CopyTo(this.data, this.dataOffset);
      this.dataOffset += sizeof(UInt32);
    }
    
    public void EncodeUInt64(UInt64 value)
    {
      BitConverter.GetBytes(value).CopyTo(this.data, this.dataOffset);
      this.dataOffset += sizeof(UInt64);
    }
    
    /// <summary>
    /// BitConverter gives one byte, but the field is 4 bytes wide; the three bytes after it keep
    /// the zeros of the new buffer.
    /// </summary>
    public void EncodeBool(bool value)
    {
      BitConverter.GetBytes(value).CopyTo(this.data, this.dataOffset);
      this.dataOffset += sizeof(Int32);
    }

    public void EncodeGuid(Guid value)
    {
      value.ToByteArray().CopyTo(this.data, this.dataOffset);
      this.dataOffset += 16;
    }
    
    /// <summary>
    /// Writes a zero-terminated UTF-8 string into a field of length bytes. -1 sizes the field to
    /// the text, rounded up so that at least one zero follows (5 bytes → 8, 8 → 12); -2 first
    /// writes a 4-byte field length equal to the text plus one. Text that does not fit is cut to
    /// length - 1 bytes, so "ABCDEFGHI" in an 8-byte field is sent as ABCDEFG and a zero. null is
    /// sent as an empty field.
    /// </summary>
    public void EncodeString(string value, int length)
    {
      int actualLength = 0;
      if (value != null)
        actualLength = Encoding.UTF8.GetByteCount(value);

      if (length == -1)
        length = actualLength + (4 - (actualLength % 4));
      else if (length == -2)
      {
        length = actualLength + 1;
        this.EncodeInt32(length);
      }
      
      if (value != null)
      {
        if (actualLength >= length)
        {
          actualLength = length - 1;
        }
        
        Array.Copy(Encoding.UTF8.GetBytes(value), 0, this.data, this.dataOffset, actualLength);
      }
      
      // The terminator is written explicitly; the offset then skips the whole field, leaving the
      // rest of it zero.
      this.data[this.dataOffset + actualLength] = 0;
      this.dataOffset += length;
    }
    
    public void EncodeString(string value)
    {
      this.EncodeString(value, -2);
    }
    
    /// <summary>
    /// Writes obj's members in layout order, under the same rules DecodeData reads them by. A null
    /// predefined or nested member is skipped over, leaving zeros of its full size, which keeps the
    /// sizes from SizeData correct.
    /// </summary>
    public void EncodeData( DataStructureManager dsm, DataStructData dsd, object obj )
    {
      foreach (DataItemDataBase did in dsd.members)
      {
        switch (did.DatumType)
        {
          // Guid, string and byte[] are the only client fixed-size kinds TypeToDataType produces;
          // each takes exactly ItemSize bytes, 16 for a Guid.
          case SIMCONNECT_DATATYPE.CLIENT_FIXED_SIZE:
            if (did.FieldType == typeof(Guid))
              this.EncodeGuid((Guid)did.GetVal(obj));
            else if (did.FieldType == typeof(string))
              this.EncodeString((string)did.GetVal(obj), did.dia.ItemSize);
            else if (did.FieldType == typeof(byte[]))
              this.EncodeBytes((byte[])did.GetVal(obj), did.dia.ItemSize);
            break;
          case SIMCONNECT_DATATYPE.CLIENT_FLOAT64:
          case SIMCONNECT_DATATYPE.FLOAT64:
            this.EncodeFloat64((double)did.GetVal(obj));
            break;
          case SIMCONNECT_DATATYPE.CLIENT_FLOAT32:
          case SIMCONNECT_DATATYPE.FLOAT32:
            this.EncodeFloat32((float)did.GetVal(obj));
            break;
          case SIMCONNECT_DATATYPE.CLIENT_INT64:
          case SIMCONNECT_DATATYPE.INT64:
            // A 64-bit member that is not long must be ulong, the only other type mapped to INT64.
            if (did.FieldType == typeof(long))
              this.EncodeInt64((long)did.GetVal(obj));
            else
              this.EncodeUInt64((ulong)did.GetVal(obj));
            break;
          case SIMCONNECT_DATATYPE.CLIENT_INT32:
          case SIMCONNECT_DATATYPE.INT32:
            // bool becomes 1 or 0. Any type other than bool, int or uint that reaches this case is
            // an enum, and it goes through Convert.ToUInt32.
            if (did.FieldType == typeof(bool))
              this.EncodeInt32(((bool)did.GetVal(obj)) ? 1 : 0);
            else if (did.FieldType == typeof(int))
              this.EncodeInt32((int)did.GetVal(obj));
            else if (did.FieldType == typeof(uint))
              this.EncodeUInt32((uint)did.GetVal(obj));
            else
              this.EncodeUInt32(Convert.ToUInt32(did.GetVal(obj)));
            break;
          case SIMCONNECT_DATATYPE.CLIENT_INT16:
            if (did.FieldType == typeof(short))
              this.EncodeInt16((short)did.GetVal(obj));
            else
              this.EncodeUInt16((ushort)did.GetVal(obj));
            break;
          case SIMCONNECT_DATATYPE.CLIENT_INT8:
            this.EncodeByte((byte)did.GetVal(obj));
            break;
          case SIMCONNECT_DATATYPE.STRING8:
          case SIMCONNECT_DATATYPE.STRING32:
          case SIMCONNECT_DATATYPE.STRING64:
          case SIMCONNECT_DATATYPE.STRING128:
          case SIMCONNECT_DATATYPE.STRING256:
          case SIMCONNECT_DATATYPE.STRING260:
          case SIMCONNECT_DATATYPE.STRINGV:
            this.EncodeString((string)did.GetVal(obj), did.dia.ItemSize);
            break;
          case SIMCONNECT_DATATYPE.INITPOSITION:
            if (did.GetVal(obj) != null)
              this.EncodeData(dsm, dsm.GetDSDByType( typeof(SIMCONNECT_DATA_INITPOSITION), DataStructType.Predefined), did.GetVal(obj));
            else //fill with 0
              this.dataOffset += dsm.SizeData(dsm.GetDSDByType( typeof(SIMCONNECT_DATA_INITPOSITION), DataStructType.Predefined), null);
            break;
          case SIMCONNECT_DATATYPE.MARKERSTATE:
            if (did.GetVal(obj) != null)
              this.EncodeData(dsm, dsm.GetDSDByType( typeof(SIMCONNECT_DATA_MARKERSTATE), DataStructType.Predefined), did.GetVal(obj));
            else //fill with 0
              this.dataOffset += dsm.SizeData(dsm.GetDSDByType( typeof(SIMCONNECT_DATA_MARKERSTATE), DataStructType.Predefined), null);
            break;
          case SIMCONNECT_DATATYPE.WAYPOINT:
            if (did.GetVal(obj) != null)
              this.EncodeData(dsm, dsm.GetDSDByType( typeof(SIMCONNECT_DATA_WAYPOINT), DataStructType.Predefined), did.GetVal(obj));
            else //fill with 0
              this.dataOffset += dsm.SizeData(dsm.GetDSDByType( typeof(SIMCONNECT_DATA_WAYPOINT), DataStructType.Predefined), null);
            break;
          case SIMCONNECT_DATATYPE.LATLONALT:
            if (did.GetVal(obj) != null)
              this.EncodeData(dsm, dsm.GetDSDByType( typeof(SIMCONNECT_DATA_LATLONALT), DataStructType.Predefined), did.GetVal(obj));
            else //fill with 0
              this.dataOffset += dsm.SizeData(dsm.GetDSDByType( typeof(SIMCONNECT_DATA_LATLONALT), DataStructType.Predefined), null);
            break;
          case SIMCONNECT_DATATYPE.XYZ:
            if (did.GetVal(obj) != null)
              this.EncodeData(dsm, dsm.GetDSDByType( typeof(SIMCONNECT_DATA_XYZ), DataStructType.Predefined), did.GetVal(obj));
            else //fill with 0
              this.dataOffset += dsm.SizeData(dsm.GetDSDByType( typeof(SIMCONNECT_DATA_XYZ), DataStructType.Predefined), null);
            break;
          case SIMCONNECT_DATATYPE.OBJECT:
            if (did.GetVal(obj) != null)
              this.EncodeData(dsm, dsm.GetDSDByType( did.FieldType, DataStructType.SubObject ), did.GetVal(obj) );
            else //fill with 0
              this.dataOffset += dsm.SizeData(dsm.GetDSDByType( did.FieldType, DataStructType.SubObject ), null);
            break;
        }
      }
    }
  }
  
  /// <summary>
  /// Sequential reader over one message body without its length prefix. Most decoders check
  /// DataLeft first and, when too few bytes remain, return 0, false, empty or Guid.Empty without
  /// moving.
  /// </summary>
  private class ReceivePacket
  {
    protected byte[] data;
    protected int dataOffset;
    
    public int DataLeft { get { return this.data.Length - this.dataOffset; } }
    
    public ReceivePacket( byte[] data )
    {
      this.data = data;
    }

    public byte DecodeByte()
    {
      if (this.DataLeft == 0)
        return 0;
      
      byte ret = this.data[this.dataOffset];
      this.dataOffset++;
      return ret;
    }

    public byte[] DecodeBytes()
    {
      return this.DecodeBytes(-2);
    }
      
    public byte[] DecodeBytes( int length )
    {
      // -2 reads an Int32 length prefix first. A negative length, or one longer than the rest,
      // returns null after the prefix has been consumed.
      if (length == -2)
        length = this.DecodeInt32();
        
      if ((length < 0) || (this.DataLeft < length))
        return null;
      
      byte[] ret = new byte[length];
      Array.Copy(this.data, this.dataOffset, ret, 0, length);
      this.dataOffset += length;
      return ret;
    }
    
    public float DecodeFloat32()
    {
      if (this.DataLeft < sizeof(float))
        return 0;
      
      float ret = BitConverter.ToSingle(this.data, this.dataOffset);
      this.dataOffset += sizeof(float);
      return ret;
    }
    
    public double DecodeFloat64()
    {
      if (this.DataLeft < sizeof(double))
        return 0;
      
      double ret = BitConverter.ToDouble(this.data, this.dataOffset);
      this.dataOffset += sizeof(double);
      return ret;
    }
    
    public Int16 DecodeInt16()
    {
      if (this.DataLeft < sizeof(Int16))
        return 0;
      
      Int16 ret = BitConverter.ToInt16(this.data, this.dataOffset);
      this.dataOffset += sizeof(Int16);
      return ret;
    }
    
    public Int32 DecodeInt32()
    {
      if (this.DataLeft < sizeof(Int32))
        return 0;
      
      Int32 ret = BitConverter.ToInt32(this.data, this.dataOffset);
      this.dataOffset += sizeof(Int32);
      return ret;
    }
    
    public Int64 DecodeInt64()
    {
      if (this.DataLeft < sizeof(Int64))
        return 0;
      
      Int64 ret = BitConverter.ToInt64(this.data, this.dataOffset);
      this.dataOffset += sizeof(Int64);
      return ret;
    }
    
    public UInt16 DecodeUInt16()
    {
      if (this.DataLeft < sizeof(UInt16))
        return 0;
      
      UInt16 ret = BitConverter.ToUInt16(this.data, this.dataOffset);
      this.dataOffset += sizeof(UInt16);
      return ret;
    }
    
    public UInt32 DecodeUInt32()
    {
      if (this.DataLeft < sizeof(UInt32))
        return 0;
      
      UInt32 ret = BitConverter.ToUInt32(this.data, this.dataOffset);
      this.dataOffset += sizeof(UInt32);
      return ret;
    }
    
    public UInt64 DecodeUInt64()
    {
      if (this.DataLeft < sizeof(UInt64))
        return 0;
      
      UInt64 ret = BitConverter.ToUInt64(this.data, this.dataOffset);
      this.dataOffset += sizeof(UInt64);
      return ret;
    }
    
    public bool DecodeBool()
    {
      if (this.DataLeft < sizeof(Int32))
        return false;
      
      bool ret = BitConverter.ToBoolean(this.data, this.dataOffset);
      this.dataOffset += sizeof(Int32);
      return ret;
    }
    
    public Guid DecodeGuid()
    {
      // Needs all 16 bytes; they reach the Guid constructor in the same order EncodeGuid writes
      // them.
      if (this.DataLeft < 16)
        return Guid.Empty;

      byte[] b = new byte[16];
      for ( int i = 0; i < 16; i++ )
        b[i] = this.DecodeByte();

      return new Guid(b);
    }

    /// <summary>
    /// Reads a zero-terminated UTF-8 string from a field and always advances by the whole field, so
    /// the following fields stay aligned. -1 means a padded variable field whose size is found by
    /// scanning to the terminator and rounding as EncodeString does (5 text bytes → 8); -2 reads a
    /// 4-byte field size first; any other value is the fixed field size. The text ends at the first
    /// zero byte or at the field end.
    /// </summary>
    public string DecodeString( int length )
    {
      if (this.DataLeft == 0)
        return String.Empty;
      
      int actualLength = 0;
      if (length == -1)
      {
        int j = this.dataOffset;
        while ((j < this.data.Length) && (this.data[j] != 0))
          j++;
        actualLength = j - this.dataOffset;
        
        //skip unused bytes
        length = 4 - (actualLength % 4) + actualLength;
        // An empty variable string still takes 4 bytes.
        if ((actualLength == 0) && (length != 0))
        {
          this.dataOffset += length;
          return String.Empty;
        }
      }
      else if (length == -2)
        length = this.DecodeInt32();
      
      // For fixed and -2 fields, the scan stops at the field end even when no terminator is found.
      if (actualLength == 0)
      {
        int j = this.dataOffset;
        while ((j < this.data.Length) && (j - this.dataOffset < length) && (this.data[j] != 0))
          j++;
        actualLength = j - this.dataOffset;
      }
      
      if (actualLength != 0)
      {
        string ret = Encoding.UTF8.GetString(this.data, this.dataOffset, actualLength);
        this.dataOffset += length;
        return ret;
      }
      
      this.dataOffset += length;
      return String.Empty;
    }
    
    public string DecodeString()
    {
      return this.DecodeString(-2);
    }
    
    /// <summary>
    /// Mirror of EncodeData; fills obj's members in layout order. Predefined and nested members are
    /// decoded into the existing value if there is one, otherwise into a new instance, and then
    /// stored back with SetVal; value-type members need that because GetVal returns a copy. Nested
    /// types must allow Activator.CreateInstance, which needs a parameterless constructor.
    /// </summary>
    public void DecodeData( DataStructureManager dsm, DataStructData dsd, object obj )
    {
      foreach (DataItemDataBase did in dsd.members)
      {
        switch (did.DatumType)
        {
          case SIMCONNECT_DATATYPE.CLIENT_FIXED_SIZE:
            if (did.FieldType == typeof(Guid))
              did.SetVal(obj, this.DecodeGuid());
            else if (did.FieldType == typeof(string))
              did.SetVal(obj, this.DecodeString(did.dia.ItemSize));
            else if (did.FieldType == typeof(byte[]))
              did.SetVal(obj, this.DecodeBytes(did.dia.ItemSize));
            break;
          case SIMCONNECT_DATATYPE.CLIENT_FLOAT64:
          case SIMCONNECT_DATATYPE.FLOAT64:
            did.SetVal(obj, this.DecodeFloat64());
            break;
          case SIMCONNECT_DATATYPE.CLIENT_FLOAT32:
          case SIMCONNECT_DATATYPE.FLOAT32:
            did.SetVal(obj, this.DecodeFloat32());
            break;
          case SIMCONNECT_DATATYPE.CLIENT_INT64:
          case SIMCONNECT_DATATYPE.INT64:
            if (did.FieldType == typeof(long))
              did.SetVal(obj, this.DecodeInt64());
            else
              did.SetVal(obj, this.DecodeUInt64());
            break;
          case SIMCONNECT_DATATYPE.CLIENT_INT32:
          case SIMCONNECT_DATATYPE.INT32:
            // bool reads a 4-byte word and tests its first byte. Enums are rebuilt with
            // Enum.ToObject so SetVal receives the member's own type; uint members get the raw
            // word.
            if (did.FieldType == typeof(bool))
              did.SetVal(obj, this.DecodeBool());
            else if (did.FieldType == typeof(int))
              did.SetVal(obj, this.DecodeInt32());
            else if (did.FieldType.IsEnum)
              did.SetVal(obj, Enum.ToObject(did.FieldType, this.DecodeUInt32()));
            else
              did.SetVal(obj, this.DecodeUInt32());
            break;
          case SIMCONNECT_DATATYPE.CLIENT_INT16:
            if (did.FieldType == typeof(short))
              did.SetVal(obj, this.DecodeInt16());
            else
              did.SetVal(obj, this.DecodeUInt16());
            break;
          case SIMCONNECT_DATATYPE.CLIENT_INT8:
            did.SetVal(obj, this.DecodeByte());
            break;
          case SIMCONNECT_DATATYPE.STRING8:
          case SIMCONNECT_DATATYPE.STRING32:
          case SIMCONNECT_DATATYPE.STRING64:
          case SIMCONNECT_DATATYPE.STRING128:
          case SIMCONNECT_DATATYPE.STRING256:
          case SIMCONNECT_DATATYPE.STRING260:
          case SIMCONNECT_DATATYPE.STRINGV:
            did.SetVal(obj, this.DecodeString(did.dia.ItemSize));
            break;
          case SIMCONNECT_DATATYPE.INITPOSITION:
            {
              object datum = did.GetVal(obj);
              if (datum == null)
                datum = new SIMCONNECT_DATA_INITPOSITION();
              this.DecodeData(dsm, dsm.GetDSDByType(datum.GetType(), DataStructType.Predefined), datum);
              did.SetVal(obj, datum);
              break;
            }
          case SIMCONNECT_DATATYPE.MARKERSTATE:
            {
              object datum = did.GetVal(obj);
              if (datum == null)
                datum = new SIMCONNECT_DATA_MARKERSTATE();
              this.DecodeData(dsm, dsm.GetDSDByType(datum.GetType(), DataStructType.Predefined), datum);
              did.SetVal(obj, datum);
              break;
            }
          case SIMCONNECT_DATATYPE.WAYPOINT:
            {
              object datum = did.GetVal(obj);
              if (datum == null)
                datum = new SIMCONNECT_DATA_WAYPOINT();
              this.DecodeData(dsm, dsm.GetDSDByType(datum.GetType(), DataStructType.Predefined), datum);
              did.SetVal(obj, datum);
              break;
            }
          case SIMCONNECT_DATATYPE.LATLONALT:
            {
              object datum = did.GetVal(obj);
              if (datum == null)
                datum = new SIMCONNECT_DATA_LATLONALT();
              this.DecodeData(dsm, dsm.GetDSDByType(datum.GetType(), DataStructType.Predefined), datum);
              did.SetVal(obj, datum);
              break;
            }
          case SIMCONNECT_DATATYPE.XYZ:
            {
              object datum = did.GetVal(obj);
              if (datum == null)
                datum = new SIMCONNECT_DATA_XYZ();
              this.DecodeData(dsm, dsm.GetDSDByType(datum.GetType(), DataStructType.Predefined), datum);
              did.SetVal(obj, datum);
              break;
            }
          case SIMCONNECT_DATATYPE.OBJECT:
            object newObj = did.GetVal(obj);
            if (newObj == null)
              newObj = Activator.CreateInstance(did.FieldType);
            
            this.DecodeData(dsm, dsm.GetDSDByType(did.FieldType, DataStructType.SubObject), newObj);
            did.SetVal(obj, newObj);
            break;
        }
      }
    }
  }

  /// <summary>
  /// ErrorMsg holds the same text as the message passed to the constructor.
  /// </summary>
  public class SimConnectException : System.Exception
  {
    private string errormsg;
    public string ErrorMsg {  get { return this.errormsg; } }

    public SimConnectException( string strError, System.Exception inner ) : base (strError, inner)
    {
      this.errormsg = strError;
    }

    public SimConnectException( string strError ) : base(strError)
    {
        this.errormsg = strError;
    }
  }
  
  /// <summary>
  /// Hands out increasing packet IDs starting at 1, under a lock on itself, so concurrent sends get
  /// distinct IDs. Last is one less than the next value, which makes it 0 before the first call.
  /// </summary>
  private class IDManager
  {
    int value;
    public int Last { get { lock(this) return this.value - 1; } }
    public int Next { get { lock(this) { int ret = this.value; this.value++; return ret; } } }
    
    public IDManager()
    {
      this.Reset();
    }
    
    public void Reset()
    {
      this.value = 1;
    }
  }
  
  /// <summary>
  /// Pairs a request ID with the object its replies are decoded into.
  /// </summary>
  private class RequestData
  {
    public Enum eRequestID;
    public object data;
  }

  /// <summary>
  /// Values sent in the Open handshake and used for packet layout. SendHeaderSize is the four
  /// 4-byte header words, InterfaceVersion is the second header word of every packet, and MaxPath
  /// is the width of file path fields.
  /// </summary>
  private class LocalConstants
  {
    public const byte AppID1 = 0;
    public const byte AppID2 = 88;
    public const byte AppID3 = 83;
    public const byte AppID4 = 70;

    public const int ProductMajor = 10;
    public const int ProductMinor = 0;
    public const int BuildMajor = 61259;
    public const int BuildMinor = 0;

    public const int SendHeaderSize = 16;
    public const int ReceiveHeaderSize = 8;

    public const int InterfaceVersion = 4;

    public const int MaxPath = 260;
  }
  
  /// <summary>
  /// Moves bytes for one connection over either a TCP socket or a named pipe. Reads run as a chain
  /// of asynchronous callbacks that frame messages by their 4-byte length prefix. Sends are queued
  /// and written in order by one background thread. Completed messages go either to a queue drained
  /// by a receive thread, which can marshal to a UI thread, or straight to a thread-pool invocation
  /// when serialization is off.
  /// </summary>
  private class Networking
  {
    public delegate void RecvPacketHandler( Networking sender, ReceivePacket packet );
    public event RecvPacketHandler OnPacketReceived;
    
    public delegate void NetworkConnectedHandler( Networking sender );
    public event NetworkConnectedHandler OnNetworkConnected;
    
    private Socket socket;
    private NamedPipeClientStream pipe;
    /// <summary>
    /// Cleared only by Disconnect and never set again; both worker loops stop once they see it.
    /// </summary>
    private bool ThreadsRun = true;
    private string strHostName;
    private int iPort;
    private object SyncObject;
    private PropertyInfo propertySyncInvokeRequired;
    private MethodInfo methodInvoke;
    private MethodInfo methodCheckAccess;
    /// <summary>
    /// Set once the connection has completed; the finalizer uses it to decide whether to call
    /// Disconnect.
    /// </summary>
    private bool bRunning = false;

    /// <summary>
    /// Progress of the read in flight: the 4-byte prefix buffer, the body buffer, the bytes read so
    /// far into whichever buffer is being filled, and the expected body length.
    /// </summary>
    private class ReceiveState
    {
      public byte[] lengthBytes = new byte[4];
      public byte[] bodyBytes;
      public int readCount;
      public int length;
    }
    private ReceiveState receiveState = new ReceiveState();
    private AsyncCallback receiveLengthCallback;
    private AsyncCallback receiveBodyCallback;
    
    private Queue<ReceivePacket> receivedPackets = new Queue<ReceivePacket>();
    private Thread receiveThread;
    /// <summary>
    /// An AutoResetEvent: one Set can stand for several queued packets, so the receive thread
    /// drains the whole queue each time it wakes.
    /// </summary>
    private AutoResetEvent receiveEvent = new AutoResetEvent(false);
    private Queue<SendPacket> sendPackets = new Queue<SendPacket>();
    private Thread sendThread;
    private AutoResetEvent sendEvent = new AutoResetEvent(false);

    private bool SerializeDataPackets = true;
    
    /// <summary>
    /// The sync object is validated first. The pipe is opened for asynchronous reads; the
    /// connection itself is made in Connect.
    /// </summary>
    public Networking( string strHostName, string strPipeName, bool bSerialize, object syncObject )
    {
      ProcessSyncObject( syncObject );
      SerializeDataPackets = bSerialize;   
      pipe = new NamedPipeClientStream(strHostName, strPipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
      if (pipe == null)
        throw new SimConnectException( "Pipe creation failed" );
    }
    
    /// <summary>
    /// Only creates the socket; host and port are kept for Connect.
    /// </summary>
    public Networking( string strHostName, int iPort, AddressFamily afFamily, bool bSerialize, object syncObject )
    {
      ProcessSyncObject( syncObject );
      SerializeDataPackets = bSerialize;   
      this.strHostName = strHostName;
      this.iPort = iPort;
      this.socket = new Socket(afFamily, SocketType.Stream, ProtocolType.Tcp);
      if (this.socket == null)
        throw new SimConnectException( "Socket creation failed" );
    }
    
    ~Networking()
    {
      if (bRunning)
        this.Disconnect();
      this.socket = null;
      this.pipe = null;
    }

    public bool IsConnected()
    {
      if (this.socket != null)
        return this.socket.Connected;
      if (this.pipe != null)
        return this.pipe.IsConnected;
      return false;
    }

    /// <summary>
    /// Begins an asynchronous read on whichever transport exists. Exceptions are swallowed, and
    /// nothing starts when the transport is closed, which ends the read chain without an error.
    /// </summary>
    private void StartRead( byte[] data, int startIndex, int length, AsyncCallback callback, object state )
    {
      if ((this.socket != null) && (this.socket.Connected))
      {
        try
        {
          this.socket.BeginReceive(data, startIndex, length, SocketFlags.None, callback, state);
        }
        catch
        {
        }
      }
      else if (this.pipe != null)
      {
        if (!this.pipe.IsConnected)
          return;
        try
        {
          this.pipe.BeginRead(data, startIndex, length, callback, state);
        }
        catch
        {
        }
      }
    }
    
    /// <summary>
    /// Returns the number of bytes read, or 0 when the transport is closed or the read failed; the
    /// callbacks treat 0 as end of stream.
    /// </summary>
    private int EndRead( IAsyncResult ar )
    {
      if ((this.socket != null) && (this.socket.Connected))
      {
        try
        {
          return this.socket.EndReceive( ar );
        }
        catch
        {
          return 0;
        }
      }
      else if ((this.pipe != null) && (this.pipe.IsConnected))
      {
        try
        {
          return this.pipe.EndRead( ar );
        }
        catch
        {
        }
      }
      return 0;
    }

    /// <summary>
    /// Writes one complete packet synchronously; when the transport is closed or the write fails,
    /// the packet is dropped silently.
    /// </summary>
    private void Send( byte[] packet )
    {
      if ((this.socket != null) && (this.socket.Connected))
      {
        try
        {
          socket.Send(packet);
        }
        catch
        {
        }
      }
      else if (this.pipe != null)
      {
        if (!this.pipe.IsConnected)
          return;
        try
        {
          this.pipe.Write( packet, 0, packet.Length );
        }
        catch
        {
        }
      }
    }
    
    /// <summary>
    /// Recognizes a WinForms Control or a WPF Dispatcher by loading their types by name, so neither
    /// library is referenced at compile time. For a control it keeps InvokeRequired, for a
    /// dispatcher CheckAccess, and for both an Invoke(Delegate, object[]) method; any other object
    /// throws. A null syncObject means handlers run on the receive thread.
    /// </summary>
    private void ProcessSyncObject( object syncObject )
    {
      if( syncObject == null )
        return;
      
      Type t = syncObject.GetType();
      
      // detect WinForms
      Type ctlType = Type.GetType( "System.Windows.Forms.Control, System.Windows.Forms, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" );
      if( ctlType != null && ( t == ctlType || t.IsSubclassOf( ctlType ) ) )
      {
        this.propertySyncInvokeRequired = t.GetProperty("InvokeRequired");
        this.methodInvoke = t.GetMethod( "Invoke", new Type[] { typeof( Delegate ), typeof( object[] ) } );
        this.SyncObject = syncObject;
        return;
      }
      
      // detect WPF
      Type dispType = Type.GetType( "System.Windows.Threading.Dispatcher, WindowsBase, Version=3.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35" );
      if( dispType != null && ( t == dispType || t.IsSubclassOf( dispType ) ) )
      {
        this.methodCheckAccess = t.GetMethod("CheckAccess");
        this.methodInvoke = t.GetMethod( "Invoke", new Type[] { typeof( Delegate ), typeof( object[] ) } );
        this.SyncObject = syncObject;
        return;
      }
      
      // unknown sync object
      throw new SimConnectException( "Constructor: syncObject is not a valid synchronization object" );
    }

    /// <summary>
    /// Sockets connect asynchronously and continue in Connect_Completed on a callback thread; a
    /// failure there is swallowed and no threads start. Pipes connect synchronously, waiting up to
    /// 5000 ms, and call Connect_Completed directly.
    /// </summary>
    public void Connect()
    {
      if (this.socket != null)
      {
        try
        {
          this.socket.BeginConnect(strHostName, iPort, new AsyncCallback(Connect_Completed), null);
        }
        catch ( Exception ex )
        {
          throw new SimConnectException( "Socket Connection Failed", ex);
        }
      }
      else if (this.pipe != null)
      {
        try
        {
          this.pipe.Connect(5000);
          Connect_Completed( null );
        }
        catch ( Exception ex )
        {
          throw new SimConnectException( "Pipe Connection Failed", ex);
        }
      }
    }

    /// <summary>
    /// Starts the workers in order: the receive thread only when packets are serialized, the send
    /// thread always, then the first 4-byte prefix read. OnNetworkConnected is raised last, so the
    /// handshake it queues has a send thread to write it.
    /// </summary>
    private void Connect_Completed( IAsyncResult ar )
    {
      if (ar != null)
        if (this.socket != null)
        {
          try
          {
            this.socket.EndConnect( ar );
          }
          catch
          {
            return;
          }
        }

      if (this.SerializeDataPackets)
      {
        //start receive thread
        this.receiveThread = new Thread(new ThreadStart(this.ReceiveThreadProc));
        this.receiveThread.IsBackground = true;
        this.receiveThread.Name = "ReceiveThread";
        this.receiveThread.Start();
      }

        //start send thread
      this.sendThread = new Thread(new ThreadStart(this.SendThreadProc));
      this.sendThread.IsBackground = true;
      this.sendThread.Name = "SendThread";
      this.sendThread.Start();
      
        //start async read
      this.receiveLengthCallback = new AsyncCallback(this.ReceiveLengthCallback);
      this.receiveBodyCallback = new AsyncCallback(this.ReceiveBodyCallback);
      this.receiveState.bodyBytes = null;
      this.receiveState.length = 0;
      this.receiveState.readCount = 0;
      this.StartRead(this.receiveState.lengthBytes, 0, 4, this.receiveLengthCallback, this.receiveState);

      this.bRunning = true;
      
      if (this.OnNetworkConnected != null)
        this.OnNetworkConnected( this );
    }
    
    /// <summary>
    /// Stops both loops and wakes them so they see the flag, then sleeps one second before closing,
    /// which lets the send thread write what is still queued.
    /// </summary>
    public void Disconnect()
    {
      this.ThreadsRun = false;
      this.receiveEvent.Set();
      this.sendEvent.Set();
      Thread.Sleep( 1000 );
      if( this.socket != null )
      {
        this.socket.Close();
        this.socket = null;
      }
      if( this.pipe != null )
      {
        this.pipe.Close();
        this.pipe = null;
      }
      this.bRunning = false;
    }
    
    /// <summary>
    /// Queues the packet and wakes the send thread, then returns at once with the packet's ID; the
    /// return value says nothing about delivery.
    /// </summary>
    public int SendPacket( SendPacket packet )
    {
      lock (this.sendPackets)
      {
        this.sendPackets.Enqueue(packet);
      }
      this.sendEvent.Set();
      return packet.PacketID;
    }
    
    /// <summary>
    /// Collects the 4-byte length prefix, reading again for the missing bytes when a read returns
    /// fewer. The prefix counts itself, so a prefix of 24 means a 20-byte body. A read of 0 ends
    /// the chain.
    /// </summary>
    private void ReceiveLengthCallback( IAsyncResult ar )
    {
      ReceiveState rState = (ReceiveState)ar.AsyncState;
      int read = this.EndRead( ar );
      if (read == 0)
        return;
      rState.readCount += read;
      
      if (rState.readCount == 4)
      {
        rState.length = (BitConverter.ToInt32(rState.lengthBytes, 0) - 4);
        rState.readCount = 0;
        if (rState.length < 0)
        {
          // the stream framing is broken; no further packets can be read
          rState.length = 0;
          return;
        }
        rState.bodyBytes = new byte[rState.length];
        this.StartRead(rState.bodyBytes, 0, rState.length, this.receiveBodyCallback, rState);
      }
      else
      {
        this.StartRead(rState.lengthBytes, rState.readCount, 4 - rState.readCount, this.receiveLengthCallback, rState);
      }
    }
    
    /// <summary>
    /// Reads until the body is complete, then hands it on and restarts with the next prefix. Only
    /// one read is outstanding at a time, so receiveState is never used by two callbacks at once.
    /// </summary>
    private void ReceiveBodyCallback( IAsyncResult ar )
    {
      ReceiveState rState = (ReceiveState)ar.AsyncState;
      int read = this.EndRead( ar );
      if (read == 0)
        return;
      rState.readCount += read;
      
      if (rState.readCount == rState.length)
      {
        ReceivePacket newPacket = new ReceivePacket(rState.bodyBytes);
        if (newPacket != null)
        {
          if (this.SerializeDataPackets)
          {
            lock (this.receivedPackets)
              this.receivedPackets.Enqueue( newPacket );
            this.receiveEvent.Set();
          }
          else if (this.OnPacketReceived != null)
          {
            // Without serialization, each packet goes to a thread-pool call, so handlers for
            // consecutive packets can run concurrently and out of order.
            this.OnPacketReceived.BeginInvoke( this, newPacket, null, null );
          }
        }
        
        rState.bodyBytes = null;
        rState.length = 0;
        rState.readCount = 0;
        
        this.StartRead(rState.lengthBytes, 0, 4, this.receiveLengthCallback, rState);
      }
      else
      {
        this.StartRead(rState.bodyBytes, rState.readCount, rState.length - rState.readCount, this.receiveBodyCallback, rState);
      }
    }
    
    /// <summary>
    /// Delivers queued packets one at a time, in arrival order. With a sync object, it asks the
    /// control or dispatcher whether the call must be marshalled and, if so, uses its synchronous
    /// Invoke, so the next packet waits until the UI thread has handled this one.
    /// </summary>
    private void ReceiveThreadProc()
    {
      while (this.ThreadsRun)
      {
        this.receiveEvent.WaitOne();
        while ( this.ThreadsRun && ( this.receivedPackets.Count > 0 ) )
        {
          ReceivePacket packet;
          lock (this.receivedPackets)
            packet = this.receivedPackets.Dequeue();
          if( !this.ThreadsRun )
            break;
          if (packet != null)
          {
            if (this.OnPacketReceived != null)
            {                
              //check if we need to synchronize to a UI thread
              if ((this.SyncObject != null)
                    && (this.methodInvoke != null)
                    && ( ( ( this.propertySyncInvokeRequired != null ) && (bool)this.propertySyncInvokeRequired.GetValue( this.SyncObject, null ) )
                    || ( ( this.methodCheckAccess != null ) && !(bool)this.methodCheckAccess.Invoke( this.SyncObject, null ) ) ) )
              {
                if( !this.ThreadsRun )
                  break;
                this.methodInvoke.Invoke( this.SyncObject, new object[]{ this.OnPacketReceived, new object[]{this, packet} } );
              }
              else
              {
                if( !this.ThreadsRun )
                  break;
                this.OnPacketReceived( this, packet );
              }
            }
          }
        }
      }
    }
    
    /// <summary>
    /// Writes queued packets in enqueue order from a single thread, so packets never interleave on
    /// the wire; each wake drains the whole queue.
    /// </summary>
    private void SendThreadProc()
    {
      while (this.ThreadsRun)
      {
        this.sendEvent.WaitOne();
        while (this.sendPackets.Count > 0)
        {
          SendPacket packet;
          lock (this.sendPackets)
          {
            packet = this.sendPackets.Dequeue();
          }
          if (packet != null)
          {
            this.Send(packet.PacketData);
          }
        }
      }
    }
  }
  #endregion
  
  #region Local constant overrides
  /// <summary>
  /// Wrappers with one tagged member of a predefined type. The OPEN handler passes them to
  /// RegisterDataDefinition so the server gets a definition whose single item has that wire type.
  /// Only their types are used, never an instance.
  /// </summary>
  [DataStruct]
  private abstract class SIMCONNECT_DATA_INITPOSITION_INTERNAL
  {
    [DataItem("Initial Position")]
    public SIMCONNECT_DATA_INITPOSITION data;
  }

  [DataStruct]
  private abstract class SIMCONNECT_DATA_WAYPOINT_INTERNAL
  {
    [DataItem("AI Waypoint List")]
    public SIMCONNECT_DATA_WAYPOINT data;
  }

  [DataStruct]
  private abstract class SIMCONNECT_DATA_MARKERSTATE_INTERNAL
  {
    [DataItem("Marker State")]
    public SIMCONNECT_DATA_MARKERSTATE data;
  }
  #endregion
  
  #region SimConnect Enums
  /// <summary>
  /// Client codes are negative and are sent as the size field of AddToClientDataDefinition; the
  /// others are sent as the type field of AddToDataDefinition. OBJECT never goes on the wire,
  /// because nested objects are flattened into their members first.
  /// </summary>
  private enum SIMCONNECT_DATATYPE
  {
    CLIENT_FIXED_SIZE = -7,
    CLIENT_FLOAT64 = -6,
    CLIENT_FLOAT32 = -5,
    CLIENT_INT64 = -4,
    CLIENT_INT32 = -3,
    CLIENT_INT16 = -2,
    CLIENT_INT8 = -1,
    INVALID = 0,
    INT32, INT64,
    FLOAT32, FLOAT64,
    STRING8, STRING32, STRING64, STRING128, STRING256, STRING260,
    STRINGV,
    INITPOSITION,
    MARKERSTATE, WAYPOINT, LATLONALT, XYZ,
    OBJECT,
    MAX
  };
  
  /// <summary>
  /// All bits set; MapInputEventToClientEvent uses it as the default up-event ID.
  /// </summary>
  private enum SIMCONNECT_ENUM : uint
  {
    UNUSED = 0xffffffff
  }
  
  /// <summary>
  /// Each value is offset by SIMCONNECT_SEND_ID_START in the packet header, so Text (64) goes out
  /// as 0xF0000040.
  /// </summary>
  private enum SIMCONNECT_SEND_ID
  {
    SIMCONNECT_SEND_ID_NULL               = 0,
    Open                                  = 1,
    Close                                 = 2,
    Test                                  = 3,
    MapClientEventToSimEvent              = 4,
    TransmitClientEvent                   = 5,
    SetSystemEventState                   = 6,
    AddClientEventToNotificationGroup     = 7,
    RemoveClientEvent                     = 8,
    SetNotificationGroupPriority          = 9,
    ClearNotificationGroup                = 10,
    RequestNotificationGroup              = 11,
    AddToDataDefinition                   = 12,
    ClearDataDefinition                   = 13,
    RequestDataOnSimObject                = 14,
    RequestDataOnSimObjectType            = 15,
    SetDataOnSimObject                    = 16,
    MapInputEventToClientEvent            = 17,
    SetInputGroupPriority                 = 18,
    RemoveInputEvent                      = 19,
    ClearInputGroup                       = 20,
    SetInputGroupState                    = 21,
    RequestReservedKey                    = 22,
    SubscribeToSystemEvent                = 23,
    UnsubscribeFromSystemEvent            = 24,
    WeatherRequestInterpolatedObservation = 25,
    WeatherRequestObservationAtStation    = 26,
    WeatherRequestObservationAtNearestStation = 27,
    WeatherCreateStation                  = 28,
    WeatherRemoveStation                  = 29,
    WeatherSetObservation                 = 30,
    WeatherSetModeServer                  = 31,
    WeatherSetModeTheme                   = 32,
    WeatherSetModeGlobal                  = 33,
    WeatherSetModeCustom                  = 34,
    WeatherSetDynamicUpdateRate           = 35,
    WeatherRequestCloudState              = 36,
    WeatherCreateThermal                  = 37,
    WeatherRemoveThermal                  = 38,
    AICreateParkedATCAircraft             = 39,
    AICreateEnrouteATCAircraft            = 40,
    AICreateNonATCAircraft                = 41,
    AICreateSimulatedObject               = 42,
    AIReleaseControl                      = 43,
    AIRemoveObject                        = 44,
    AISetAircraftFlightPlan               = 45,
    ExecuteMissionAction                  = 46,
    CompleteCustomMissionAction           = 47,
    CameraSetRelative6DOF                 = 48,
    MenuAddItem                           = 49,
    MenuDeleteItem                        = 50,
    MenuAddSubItem                        = 51,
    MenuDeleteSubItem                     = 52,
    RequestSystemState                    = 53,
    SetSystemState                        = 54,
    MapClientDataNameToID                 = 55,
    CreateClientData                      = 56,
    AddToClientDataDefinition             = 57,
    ClearClientDataDefinition             = 58,
    RequestClientData                     = 59,
    SetClientData                         = 60,
    FlightLoad                            = 61,
    FlightSave                            = 62,
    FlightPlanLoad                        = 63,
    Text                                  = 64,
    SubscribeToFacilities                 = 65,
    UnsubscribeToFacilities               = 66,
    RequestFacilitiesList                 = 67,
    
    SIMCONNECT_SEND_ID_LAST               = 68,
  }
  #endregion
}
}
