/*
 * Android application class whose CreateMauiApp hands startup to MauiProgram; the handle
 * constructor lets the Android runtime create its Java peer.
 */
using System;
using Android.App;
using Android.Runtime;

namespace RalriVel
{
    [Application]
    public class MainApplication : Microsoft.Maui.MauiApplication
    {
        public MainApplication(IntPtr handle, Android.Runtime.JniHandleOwnership ownership) : base(handle, ownership) 
        {
        }

        protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
    }
}
