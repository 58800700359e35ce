using System.Windows;

namespace Hoop;

/// <summary>
/// The WPF application. Program runs it from its own Main, so there is no application
/// definition: the constructor publishes the Hoop.* resources the kit refers to.
/// </summary>
public sealed class App : Application
{
    public App() => HoopAppearance.Apply();
}
