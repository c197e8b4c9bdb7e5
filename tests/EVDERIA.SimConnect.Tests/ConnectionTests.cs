/*
 * Tests how a SimConnect client opens, closes and fails. It connects over IPv4, IPv6, the default
 * pipe and a named pipe, and with port 0 while LocalExists reports true. It checks that nothing is
 * sent once the server has gone. It checks that an exception names the packet that caused it. It
 * checks that after the server quits the client neither keeps running nor stays busy on the
 * processor.
 */
using System;
using System.Diagnostics;
using System.Threading;
using SimServer;
using Xunit;

namespace EVDERIA.SimConnect.Tests
{
  public class ConnectionTests
  {
    [Fact]
    public void ConnectsOverIPv4AndIPv6AndCloses()
    {
      int port;
      using (StandIn si = new StandIn())
      {
        SimConnect v4 = si.Connect();
        // Connect takes a fresh instance and the call that opens it, so the address family and
        // port are chosen here, with the port read from the running server.
        SimConnect v6 = si.Connect(new SimConnect(), sc => sc.Open("test", "::1", si.Server.Port, true));
        Assert.True(v4.IsConnected());
        Assert.True(v6.IsConnected());
        v4.Close();
        Assert.False(v4.IsConnected());
        // The test waits until the server logs that client 1 ended, so the close has been seen
        // before the server is disposed.
        si.WaitLog("client 1 ended");
        // The port is kept so the later attempt targets the address the server has just left.
        port = si.Server.Port;
      }
      // nothing listens there now: the refused connection sends no Open
      SimConnect refused = new SimConnect();
      refused.Open("test", "127.0.0.1", port);
      Thread.Sleep(500);
      Assert.False(refused.IsConnected());
      // LastSentPacketID staying 0 after half a second is how the test sees that no packet went
      // out.
      Assert.Equal(0, refused.LastSentPacketID);
      // Close is still called on the instance that never connected.
      refused.Close();
    }

    [Fact]
    public void ConnectsOverTheDefaultAndANamedPipe()
    {
      using (StandIn si = new StandIn(Server.DefaultPipe))
        Assert.True(si.Connect(new SimConnect(), sc => sc.Open("test")).IsConnected());
      using (StandIn si = new StandIn())
        Assert.True(si.Connect(new SimConnect(), sc => sc.Open("test", "", si.Pipe)).IsConnected());
    }

    [Fact]
    public void FindsTheLocalServerInTheRegistry()
    {
      using (StandIn si = new StandIn())
      {
        Assert.True(SimConnect.LocalExists());
        // Port 0 with an empty address connects here while LocalExists is true; once the StandIn
        // is disposed, LocalExists must turn false.
        Assert.True(si.Connect(new SimConnect(), sc => sc.Open("test", "", 0)).IsConnected());
      }
      Assert.False(SimConnect.LocalExists());
    }

    [Fact]
    public void ReportsTheFailingPacketAndTheServersQuit()
    {
      using (StandIn si = new StandIn())
      {
        SimConnect sc = si.Connect();
        Waiter<SIMCONNECT_RECV_EXCEPTION> exceptions = new Waiter<SIMCONNECT_RECV_EXCEPTION>();
        Waiter<SIMCONNECT_RECV> quit = new Waiter<SIMCONNECT_RECV>();
        sc.OnRecvException += ( s, d ) => exceptions.Add(d);
        sc.OnRecvQuit += ( s, d ) => quit.Add(d);
        sc.RequestDataOnSimObject(Req.One, 999, typeof(Altitude));
        // The send ID is read right after the failing request, and the exception's dwSendID must
        // equal it, so nothing may be sent between the two.
        int sent = sc.LastSentPacketID;
        SIMCONNECT_RECV_EXCEPTION e = exceptions.Next();
        Assert.Equal(3u, e.dwException);
        Assert.Equal((uint)sent, e.dwSendID);
        Assert.Equal(3u, e.dwIndex);
        si.Server.Command("quit");
        Assert.Equal(SIMCONNECT_RECV_ID.QUIT, quit.Next().dwID);
        // the server has gone: reading stops rather than spinning on the ended stream
        Thread.Sleep(200);
        // Processor time is sampled across one second of sleep; using 500 ms or more fails the
        // test, and the message reports the amount used.
        TimeSpan cpu = Process.GetCurrentProcess().TotalProcessorTime;
        Thread.Sleep(1000);
        TimeSpan used = Process.GetCurrentProcess().TotalProcessorTime - cpu;
        Assert.True(used < TimeSpan.FromMilliseconds(500), "busy for " + used);
      }
    }
  }
}
