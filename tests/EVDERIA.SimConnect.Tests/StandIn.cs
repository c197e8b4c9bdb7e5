using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SimServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EVDERIA.SimConnect.Tests
{
  // The stand-in server started in-process on a free port and a pipe of its own, with the clients opened on it.
  public sealed class StandIn : IDisposable
  {
    public readonly Server Server = new Server();
    public readonly string Pipe;
    private readonly List<SimConnect> clients = new List<SimConnect>();

    public StandIn() : this("SimConnectTest" + Guid.NewGuid().ToString("N"))
    {
    }

    public StandIn( string pipe )
    {
      this.Pipe = pipe;
      this.Server.Start(0, pipe);
    }

    // Opens a client over IPv4 and waits for its OPEN answer.
    public SimConnect Connect()
    {
      return this.Connect(new SimConnect(), sc => sc.Open("test", "127.0.0.1", this.Server.Port));
    }

    public SimConnect Connect( SimConnect sc, Action<SimConnect> open )
    {
      Waiter<SIMCONNECT_RECV_OPEN> opened = new Waiter<SIMCONNECT_RECV_OPEN>();
      sc.OnRecvOpen += ( s, d ) => opened.Add(d);
      open(sc);
      lock (this.clients)
        this.clients.Add(sc);
      Assert.Equal("SimServer stand-in", opened.Next().szApplicationName);
      return sc;
    }

    // The first log line of the stand-in that contains text, waiting for it.
    public string WaitLog( string text )
    {
      for (int i = 0; i < 100; i++)
      {
        string line = this.Server.Lines.Find(l => l.Contains(text));
        if (line != null)
          return line;
        Thread.Sleep(50);
      }
      throw new TimeoutException("no log line with " + text);
    }

    // Waits until the stand-in has taken the last packet sc sent, and what it sent back has arrived.
    public void Settle( SimConnect sc )
    {
      this.WaitLog(" #" + sc.LastSentPacketID + " ");
      Thread.Sleep(300);
    }

    public void Dispose()
    {
      List<Task> closing = new List<Task>();
      foreach (SimConnect sc in this.clients)
        closing.Add(Task.Run(() => sc.Close()));
      Task.WaitAll(closing.ToArray());
      this.Server.Stop();
    }
  }

  // Collects what an event hands over, for a test to wait on.
  public class Waiter<T>
  {
    private readonly BlockingCollection<T> items = new BlockingCollection<T>();

    public void Add( T item )
    {
      this.items.Add(item);
    }

    public T Next()
    {
      T item;
      if (!this.items.TryTake(out item, 5000))
        throw new TimeoutException("nothing arrived");
      return item;
    }

    // True when nothing arrives within the time.
    public bool Quiet( int milliseconds )
    {
      T item;
      return !this.items.TryTake(out item, milliseconds);
    }

    public void Clear()
    {
      T item;
      while (this.items.TryTake(out item))
      {
      }
    }
  }
}
