// Does Android's part in launching the app: the process creates the [Application] class, then
// the launcher activity, and drives its lifecycle. Runs until Enter or Ctrl+C.
using Android.Runtime;
using RalriVel;

var application = new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
application.OnCreate();

var activity = new MainActivity();
activity.PerformCreate(null);
activity.PerformResume();

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
_ = Task.Run(() => { Console.ReadLine(); stop.Cancel(); });
stop.Token.WaitHandle.WaitOne();

activity.PerformPause();
