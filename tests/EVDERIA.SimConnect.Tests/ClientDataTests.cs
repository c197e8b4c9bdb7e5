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
        reader.RequestClientData(Req.One, SIMCONNECT_CLIENT_DATA_PERIOD.ON_SET, given);
        si.Settle(reader);
        Guid id = Guid.NewGuid();
        owner.SetClientData(new Shared { Name = "stand-in", Count = 42, Value = 2.5, Bytes = new byte[] { 1, 2, 3, 4 }, Id = id });
        Assert.Same(given, data.Next().dwData);
        Assert.Equal(new object[] { "stand-in", 42, 2.5, id }, new object[] { given.Name, given.Count, given.Value, given.Id });
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, given.Bytes);
        owner.CreateClientData(typeof(Shared), 5, "Stand-in.Shared");
        Assert.Equal(32u, exceptions.Next().dwException);
      }
    }
  }
}
