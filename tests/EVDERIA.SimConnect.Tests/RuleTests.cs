/*
 * Checks client-side rules that hold without any server: calls before Open, a bad port, the string
 * count of a text menu and an unusable sync object, each by the exception it throws.
 */
using System;
using Xunit;

namespace EVDERIA.SimConnect.Tests
{
  /// <summary>
  /// Request and event IDs used across the tests; values start at 1 so they match the uint IDs the
  /// tests compare against.
  /// </summary>
  public enum Req
  {
    One = 1,
    Two,
    Three
  }

  public class RuleTests
  {
    [Fact]
    public void CallBeforeOpenThrows()
    {
      SimConnect sc = new SimConnect();
      SimConnect.SimConnectException ex = Assert.Throws<SimConnect.SimConnectException>(() => sc.MapClientEventToSimEvent(Req.One, "PAUSE_ON"));
      Assert.Equal("Network connection lost", ex.Message);
    }

    [Fact]
    public void OpenWithoutRegisteredPortThrows()
    {
      SimConnect.SimConnectException ex = Assert.Throws<SimConnect.SimConnectException>(() => new SimConnect().Open("test", "", 0));
      Assert.Equal("Open: iPort value is invalid", ex.Message);
    }

    [Fact]
    public void TextMenuNeedsThreeToTwelveStrings()
    {
      SimConnect sc = new SimConnect();
      // Two strings are too few and thirteen too many; both fail before any connection is needed.
      Assert.Throws<SimConnect.SimConnectException>(() => sc.Text(SIMCONNECT_TEXT_TYPE.MENU, 0, Req.One, new string[] { "Title", "Prompt" }));
      Assert.Throws<SimConnect.SimConnectException>(() => sc.Text(SIMCONNECT_TEXT_TYPE.MENU, 0, Req.One, new string[13]));
    }

    [Fact]
    public void UnknownSyncObjectIsRefused()
    {
      SimConnect.SimConnectException ex = Assert.Throws<SimConnect.SimConnectException>(() => new SimConnect(new object()).Open("test", "localhost", 1));
      Assert.Equal("Constructor: syncObject is not a valid synchronization object", ex.Message);
    }
  }
}
