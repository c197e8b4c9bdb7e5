/*
 * Checks on which thread SimConnect raises its events: with a Form as sync object both the OPEN
 * and a data answer must arrive on the form's thread, and with the false constructor argument five
 * answers must all arrive though in any order. Each test opens its own SimConnect through the
 * StandIn overload that takes a custom open call, and collects threads or request IDs in a Waiter.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace EVDERIA.SimConnect.Tests
{
  public class SyncTests
  {
    // Opens a SimConnect made with syncObject, reads the user's altitude, and returns the threads the
    // OPEN and the data answer arrived on.
    private static Thread[] ThreadsOfAnswers( StandIn si, object syncObject )
    {
      Waiter<Thread> threads = new Waiter<Thread>();
      SimConnect sc = new SimConnect(syncObject);
      sc.OnRecvOpen += ( s, d ) => threads.Add(Thread.CurrentThread);
      sc.OnRecvSimobjectData += ( s, d ) => threads.Add(Thread.CurrentThread);
      si.Connect(sc, c => c.Open("test", "127.0.0.1", si.Server.Port));
      sc.RequestDataOnUserSimObject(Req.One, typeof(Altitude));
      return new Thread[] { threads.Next(), threads.Next() };
    }

    /// <summary>
    /// WinForms needs an STA thread; making it a background thread keeps a stuck message loop from
    /// holding the test process open.
    /// </summary>
    private static Thread StartThread( ThreadStart start )
    {
      Thread t = new Thread(start);
      t.IsBackground = true;
      t.SetApartmentState(ApartmentState.STA);
      t.Start();
      return t;
    }

    [Fact]
    public void EventsArriveOnTheFormsThread()
    {
      using (StandIn si = new StandIn())
      {
        Form form = new Form();
        ManualResetEvent shown = new ManualResetEvent(false);
        form.Shown += ( s, e ) => shown.Set();
        Thread ui = StartThread(() => Application.Run(form));
        // Waiting for Shown makes sure the form's message loop is running before the form is used
        // as the sync object.
        Assert.True(shown.WaitOne(10000));
        Assert.Equal(new Thread[] { ui, ui }, ThreadsOfAnswers(si, form));
        // Close must run on the UI thread, so it is invoked there, which ends Application.Run.
        form.Invoke(new MethodInvoker(form.Close));
      }
    }

    [Fact]
    public void UnserializedAnswersAllArrive()
    {
      using (StandIn si = new StandIn())
      {
        SimConnect sc = si.Connect(new SimConnect(false), c => c.Open("test", "127.0.0.1", si.Server.Port));
        Waiter<uint> answers = new Waiter<uint>();
        sc.OnRecvSimobjectData += ( s, d ) => answers.Add(d.dwRequestID);
        for (int i = 1; i <= 5; i++)
          sc.RequestDataOnUserSimObject((Req)i, typeof(Altitude));
        List<uint> got = new List<uint>();
        for (int i = 1; i <= 5; i++)
          got.Add(answers.Next());
        // Arrival order is not fixed here, so IDs are sorted before comparing.
        got.Sort();
        Assert.Equal(new uint[] { 1, 2, 3, 4, 5 }, got);
      }
    }
  }
}
