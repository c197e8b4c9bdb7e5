using System;

namespace EVDERIA.SimConnect
{
  #region Enums
  public enum SIMCONNECT_RECV_ID
  {
    NULL = 0,
    EXCEPTION,
    OPEN,
    QUIT,
    EVENT,
    EVENT_OBJECT_ADDREMOVE,
    EVENT_FILENAME,
    EVENT_FRAME,
    SIMOBJECT_DATA,
    SIMOBJECT_DATA_BYTYPE,
    WEATHER_OBSERVATION,
    CLOUD_STATE,
    ASSIGNED_OBJECT_ID,
    RESERVED_KEY,
    CUSTOM_ACTION,
    SYSTEM_STATE,
    CLIENT_DATA,
    EVENT_WEATHER_MODE,
    AIRPORT_LIST,
    VOR_LIST,
    NDB_LIST,
    WAYPOINT_LIST,
    EVENT_MULTIPLAYER_SERVER_STARTED,
    EVENT_MULTIPLAYER_CLIENT_STARTED,
    EVENT_MULTIPLAYER_SESSION_ENDED,
    EVENT_RACE_END,
    EVENT_RACE_LAP
  }

  public enum SIMCONNECT_PERIOD
  {
    NEVER = 0,
    ONCE,
    VISUAL_FRAME,
    SIM_FRAME,
    SECOND
  }

  public enum SIMCONNECT_CLIENT_DATA_PERIOD
  {
    NEVER = 0,
    ONCE,
    VISUAL_FRAME,
    ON_SET,
    SECOND
  }

  public enum SIMCONNECT_DATA_REQUEST_FLAG
  {
    DEFAULT = 0,
    CHANGED = 1,
    TAGGED = 2
  }

  public enum SIMCONNECT_CLIENT_DATA_REQUEST_FLAG
  {
    DEFAULT = 0,
    CHANGED = 1,
    TAGGED = 2
  }

  public enum SIMCONNECT_DATA_SET_FLAG
  {
    DEFAULT = 0,
    TAGGED = 1
  }

  public enum SIMCONNECT_CLIENT_DATA_SET_FLAG
  {
    DEFAULT = 0,
    TAGGED = 1
  }

  public enum SIMCONNECT_CREATE_CLIENT_DATA_FLAG
  {
    DEFAULT = 0,
    READ_ONLY = 1
  }

  /// <summary>
  /// Based on uint because LOWEST, 4000000000, is above int.MaxValue (2147483647) and would not fit
  /// the default int base.
  /// </summary>
  public enum SIMCONNECT_GROUP_PRIORITY : uint
  {
    HIGHEST = 1,
    HIGHEST_MASKABLE = 10000000,
    STANDARD = 1900000000,
    DEFAULT = 2000000000,
    LOWEST = 4000000000
  }

  /// <summary>
  /// Separate bits, 1, 2 and 0x10, so they can be ORed into one value.
  /// </summary>
  public enum SIMCONNECT_EVENT_FLAG
  {
    DEFAULT = 0,
    FAST_REPEAT_TIMER = 1,
    SLOW_REPEAT_TIMER = 2,
    GROUPID_IS_PRIORITY = 0x10
  }

  public enum SIMCONNECT_STATE
  {
    OFF = 0,
    ON
  }

  public enum SIMCONNECT_SIMOBJECT_TYPE
  {
    USER = 0,
    ALL,
    AIRCRAFT,
    HELICOPTER,
    BOAT,
    GROUND
  }

  public enum SIMCONNECT_TEXT_TYPE
  {
    SCROLL_BLACK = 0,
    SCROLL_WHITE,
    SCROLL_RED,
    SCROLL_GREEN,
    SCROLL_BLUE,
    SCROLL_YELLOW,
    SCROLL_MAGENTA,
    SCROLL_CYAN,
    PRINT_BLACK = 0x100,
    PRINT_WHITE,
    PRINT_RED,
    PRINT_GREEN,
    PRINT_BLUE,
    PRINT_YELLOW,
    PRINT_MAGENTA,
    PRINT_CYAN,
    MENU = 0x200
  }

  public enum SIMCONNECT_FACILITY_LIST_TYPE
  {
    AIRPORT = 0,
    WAYPOINT,
    NDB,
    VOR,
    COUNT
  }

  /// <summary>
  /// Single bits, so one VOR can report several at once: 1 | 8 = 9 means a nav signal and DME.
  /// </summary>
  [Flags]
  public enum SIMCONNECT_VOR_FLAGS
  {
    HAS_NAV_SIGNAL = 1,
    HAS_LOCALIZER = 2,
    HAS_GLIDE_SLOPE = 4,
    HAS_DME = 8
  }
  #endregion

  #region Received data
  /// <summary>
  /// Common head of every received message; dwID says which subclass holds the rest of the message.
  /// </summary>
  public class SIMCONNECT_RECV
  {
    public uint dwVersion;
    public SIMCONNECT_RECV_ID dwID;
  }

  public class SIMCONNECT_RECV_QUIT : SIMCONNECT_RECV
  {
  }

  public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV
  {
    public uint dwException;
    public uint dwSendID;
    public uint dwIndex;
  }

  public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV
  {
    public string szApplicationName;
    public uint dwApplicationVersionMajor;
    public uint dwApplicationVersionMinor;
    public uint dwApplicationBuildMajor;
    public uint dwApplicationBuildMinor;
    public uint dwSimConnectVersionMajor;
    public uint dwSimConnectVersionMinor;
    public uint dwSimConnectBuildMajor;
    public uint dwSimConnectBuildMinor;
    public uint dwReserved1;
    public uint dwReserved2;
  }

  public class SIMCONNECT_RECV_EVENT : SIMCONNECT_RECV
  {
    public uint uGroupID;
    public uint uEventID;
    public uint dwData;
  }

  public class SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE : SIMCONNECT_RECV_EVENT
  {
    public SIMCONNECT_SIMOBJECT_TYPE eObjType;
  }

  public class SIMCONNECT_RECV_EVENT_FILENAME : SIMCONNECT_RECV_EVENT
  {
    public string szFileName;
    public uint dwFlags;
  }

  public class SIMCONNECT_RECV_EVENT_FRAME : SIMCONNECT_RECV_EVENT
  {
    public float fFrameRate;
    public float fSimSpeed;
  }

  public class SIMCONNECT_RECV_EVENT_WEATHER_MODE : SIMCONNECT_RECV_EVENT
  {
  }

  public class SIMCONNECT_RECV_EVENT_MULTIPLAYER_SERVER_STARTED : SIMCONNECT_RECV_EVENT
  {
  }

  public class SIMCONNECT_RECV_EVENT_MULTIPLAYER_CLIENT_STARTED : SIMCONNECT_RECV_EVENT
  {
  }

  public class SIMCONNECT_RECV_EVENT_MULTIPLAYER_SESSION_ENDED : SIMCONNECT_RECV_EVENT
  {
  }

  public class SIMCONNECT_RECV_EVENT_RACE_END : SIMCONNECT_RECV_EVENT
  {
    public uint dwRacerNumber;
    public SIMCONNECT_DATA_RACE_RESULT RacerData;
  }

  public class SIMCONNECT_RECV_EVENT_RACE_LAP : SIMCONNECT_RECV_EVENT
  {
    public uint dwLapIndex;
    public SIMCONNECT_DATA_RACE_RESULT RacerData;
  }

  public class SIMCONNECT_RECV_CUSTOM_ACTION : SIMCONNECT_RECV_EVENT
  {
    public Guid GuidInstanceId;
    public uint dwWaitForCompletion;
    public string szPayLoad;
  }

  /// <summary>
  /// Shared by sim-object, by-type and client data answers. dwentrynumber of dwoutof numbers the
  /// answers to one request: a by-type request over three objects sends 1, 2 and 3 of 3, and single
  /// answers are 1 of 1. A by-type request that matches nothing gives one answer, 0 of 0, with no
  /// data.
  /// </summary>
  public class SIMCONNECT_RECV_DATA_BASE : SIMCONNECT_RECV
  {
    public uint dwRequestID;
    public uint dwObjectID;
    public uint dwDefineID;
    public SIMCONNECT_DATA_REQUEST_FLAG dwFlags;
    public uint dwentrynumber;
    public uint dwoutof;
    public uint dwDefineCount;
    /// <summary>
    /// Holds the DataStruct instance built from the answer; the example program casts it to the
    /// type it asked for.
    /// </summary>
    public object dwData;
  }

  public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV_DATA_BASE
  {
  }

  public class SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE : SIMCONNECT_RECV_DATA_BASE
  {
  }

  public class SIMCONNECT_RECV_CLIENT_DATA : SIMCONNECT_RECV_DATA_BASE
  {
  }

  public class SIMCONNECT_RECV_WEATHER_OBSERVATION : SIMCONNECT_RECV
  {
    public uint dwRequestID;
    public string szMetar;
  }

  public class SIMCONNECT_RECV_CLOUD_STATE : SIMCONNECT_RECV
  {
    public uint dwRequestID;
    public byte[] rgData;
  }

  public class SIMCONNECT_RECV_ASSIGNED_OBJECT_ID : SIMCONNECT_RECV
  {
    public uint dwRequestID;
    public uint dwObjectID;
  }

  public class SIMCONNECT_RECV_RESERVED_KEY : SIMCONNECT_RECV
  {
    public string szChoiceReserved;
    public string szReservedKey;
  }

  public class SIMCONNECT_RECV_SYSTEM_STATE : SIMCONNECT_RECV
  {
    public uint dwRequestID;
    public uint dwInteger;
    public float fFloat;
    public string szString;
  }

  public class SIMCONNECT_RECV_FACILITIES_LIST : SIMCONNECT_RECV
  {
    public uint dwRequestID;
    public uint dwArraySize;
    public uint dwentrynumber;
    public uint dwoutof;
  }

  public class SIMCONNECT_RECV_AIRPORT_LIST : SIMCONNECT_RECV_FACILITIES_LIST
  {
    public SIMCONNECT_DATA_FACILITY_AIRPORT[] rgData;
  }

  public class SIMCONNECT_RECV_WAYPOINT_LIST : SIMCONNECT_RECV_FACILITIES_LIST
  {
    public SIMCONNECT_DATA_FACILITY_WAYPOINT[] rgData;
  }

  public class SIMCONNECT_RECV_NDB_LIST : SIMCONNECT_RECV_FACILITIES_LIST
  {
    public SIMCONNECT_DATA_FACILITY_NDB[] rgData;
  }

  public class SIMCONNECT_RECV_VOR_LIST : SIMCONNECT_RECV_FACILITIES_LIST
  {
    public SIMCONNECT_DATA_FACILITY_VOR[] rgData;
  }

  public class SIMCONNECT_DATA_FACILITY_AIRPORT
  {
    public string Icao;
    public double Latitude;
    public double Longitude;
    public double Altitude;
  }

  public class SIMCONNECT_DATA_FACILITY_WAYPOINT : SIMCONNECT_DATA_FACILITY_AIRPORT
  {
    public float fMagVar;
  }

  public class SIMCONNECT_DATA_FACILITY_NDB : SIMCONNECT_DATA_FACILITY_WAYPOINT
  {
    public uint fFrequency;
  }

  public class SIMCONNECT_DATA_FACILITY_VOR : SIMCONNECT_DATA_FACILITY_NDB
  {
    public SIMCONNECT_VOR_FLAGS Flags;
    public float fLocalizer;
    public double GlideLat;
    public double GlideLon;
    public double GlideAlt;
    public float fGlideSlopeAngle;
  }

  public class SIMCONNECT_DATA_RACE_RESULT
  {
    public uint dwNumberOfRacers;
    public Guid MissionGUID;
    public string szPlayerName;
    public string szSessionType;
    public string szAircraft;
    public string szPlayerRole;
    public double fTotalTime;
    public double fPenaltyTime;
    public uint dwIsDisqualified;
  }
  #endregion

  #region Predefined structures
  [DataStruct]
  public class SIMCONNECT_DATA_LATLONALT
  {
    [InternalDataItem(0)]
    public double Latitude;
    [InternalDataItem(1)]
    public double Longitude;
    [InternalDataItem(2)]
    public double Altitude;
  }

  [DataStruct]
  public class SIMCONNECT_DATA_XYZ
  {
    [InternalDataItem(0)]
    public double x;
    [InternalDataItem(1)]
    public double y;
    [InternalDataItem(2)]
    public double z;
  }

  [DataStruct]
  public class SIMCONNECT_DATA_INITPOSITION
  {
    [InternalDataItem(0)]
    public double Latitude;
    [InternalDataItem(1)]
    public double Longitude;
    [InternalDataItem(2)]
    public double Altitude;
    [InternalDataItem(3)]
    public double Pitch;
    [InternalDataItem(4)]
    public double Bank;
    [InternalDataItem(5)]
    public double Heading;
    [InternalDataItem(6)]
    public uint OnGround;
    [InternalDataItem(7)]
    public uint Airspeed;
  }

  [DataStruct]
  public class SIMCONNECT_DATA_MARKERSTATE
  {
    [InternalDataItem(0, 64)]
    public string szMarkerName;
    [InternalDataItem(1)]
    public uint dwMarkerState;
  }

  [DataStruct]
  public class SIMCONNECT_DATA_WAYPOINT
  {
    [InternalDataItem(0)]
    public double Latitude;
    [InternalDataItem(1)]
    public double Longitude;
    [InternalDataItem(2)]
    public double Altitude;
    [InternalDataItem(3)]
    public uint Flags;
    [InternalDataItem(4)]
    public double ktsSpeed;
    [InternalDataItem(5)]
    public double percentThrottle;
  }
  #endregion
}
