/*
 * Tests client data areas. A class marked with ClientDataStruct and ClientDataItem is created as
 * an area by one connection. A second connection asks for it with ON_SET, and a set by the first
 * connection then arrives in that second connection. Re-creating an existing name is expected to
 * raise an exception on the owner. An area created with an explicit define ID reports that ID back
 * when its owner reads it.
 */
using System;
using Xunit;

namespace EVDERIA.SimConnect.Tests
{
  [ClientDataStruct("Stand-in.Shared")]
  public class Shared
  {
    [ClientDataItem(0, 16)]
    public string Name;
    [ClientDataItem(1)]
    public int Count;
    [ClientDataItem(2)]
    public double Value;
    [ClientDataItem(3, 4)]
    public byte[] Bytes;
    [ClientDataItem(4)]
    public Guid Id;
  }

  [ClientDataStruct("Stand-in.Chosen")]
  public class Chosen
  {
    [ClientDataItem(0)]
    public int Count;
  }

  public class ClientDataTests
  {
    [Fact]
    public void AnAreaSetByOneClientReachesAnotherOnSet()
    {
      using (StandIn si = new StandIn())
      {
        SimConnect owner = si.Connect();
        SimConnect reader = si.Connect();
        Waiter<SIMCONNECT_RECV_CLIENT_DATA> data = new Waiter<SIMCONNECT_RECV_CLIENT_DATA>();
        Waiter<SIMCONNECT_RECV_EXCEPTION> exceptions = new Waiter<SIMCONNECT_RECV_EXCEPTION>();
        reader.OnRecvClientData += ( s, d ) => data.Add(d);
        owner.OnRecvException += ( s, d ) => exceptions.Add(d);
        owner.CreateClientData(typeof(Shared));
        si.Settle(owner);
        Shared given = new Shared();
        // The reader passes in its own Shared instance, and the later Assert.Same requires the
        // delivered dwData to be that same object, so the values land in given.
        reader.RequestClientData(Req.One, SIMCONNECT_CLIENT_DATA_PERIOD.ON_SET, given);
        si.Settle(reader);
        Guid id = Guid.NewGuid();
        // Only the owner sets the data; the reader receives it solely through its ON_SET request.
        owner.SetClientData(new Shared { Name = "stand-in", Count = 42, Value = 2.5, Bytes = new byte[] { 1, 2, 3, 4 }, Id = id });
        Assert.Same(given, data.Next().dwData);
        Assert.Equal(new object[] { "stand-in", 42, 2.5, id }, new object[] { given.Name, given.Count, given.Value, given.Id });
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, given.Bytes);
        // The name matches the one Shared was already created under through its attribute, so the
        // owner is expected to get exception code 32.
        owner.CreateClientData(typeof(Shared), 5, "Stand-in.Shared");
        Assert.Equal(32u, exceptions.Next().dwException);
        Waiter<SIMCONNECT_RECV_CLIENT_DATA> own = new Waiter<SIMCONNECT_RECV_CLIENT_DATA>();
        // The owner subscribes to its own client data events here because the read below is
        // answered to the owner, not the reader.
        owner.OnRecvClientData += ( s, d ) => own.Add(d);
        // Define ID 40 is given explicitly; the final assert requires the reply to carry 40 as
        // dwDefineID together with the Count of 7 set just before.
        owner.CreateClientData(typeof(Chosen), 40, "Stand-in.Chosen");
        owner.SetClientData(new Chosen { Count = 7 });
        owner.RequestClientData(Req.Two, typeof(Chosen));
        SIMCONNECT_RECV_CLIENT_DATA back = own.Next();
        Assert.Equal(new object[] { 40u, 7 }, new object[] { back.dwDefineID, ((Chosen)back.dwData).Count });
      }
    }
  }
}
