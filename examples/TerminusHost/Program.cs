// The host example: does a platform's part for the app where there is no screen. It installs the
// platform stand-in with its data under the folder given as the first argument, builds the app
// (MauiProgram.CreateMauiApp), creates its window and starts it (OnStart), then runs until stopped.
using Terminus.Stubs;

MauiPlatform.Install(args.Length > 0 ? args[0] : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Terminus"));
await MauiPlatform.StartAsync(Terminus.MauiProgram.CreateMauiApp);
Console.WriteLine("Terminus is running; stop it with Ctrl+C.");
await Task.Delay(Timeout.Infinite);
