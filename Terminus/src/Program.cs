/*
 * Hands the process to UIKit's application loop at launch, naming AppDelegate as the class that
 * receives the app's lifecycle callbacks.
 */
using System;
using Foundation;
using UIKit;

namespace Terminus
{
    public class Program
    {
        // This is the main entry point of the application.
        static void Main(string[] args)
        {
            // if you want to use a different Application Delegate class from "AppDelegate"
            // you can specify it here.
            UIApplication.Main(args, null, typeof(AppDelegate));
        }
    }
}
