// Part of the stand-in phone (stubs/Mono.Android): compiled into the Android head as its entry
// point, since Android itself, not the app, starts a real app.
namespace Android.App
{
    static class Launcher
    {
        static void Main()
        {
            Phone.Run(typeof(Launcher).Assembly, System.Console.In, System.Console.Out);
        }
    }
}
