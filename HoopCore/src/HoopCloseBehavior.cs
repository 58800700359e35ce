/*
 * Maps the window-close preference between stored strings, an enum and display labels, and decides
 * what closing does. Resolve returns a saved Minimize or Exit directly. Otherwise it asks the user
 * and saves the choice only when asked to remember.
 */
namespace HoopCore;

public static class HoopCloseBehavior
{
    public const string Key = "hoop.window.close";

    public static HoopCloseAction Parse(string? value) => value switch
    {
        "minimize" => HoopCloseAction.Minimize,
        "exit" => HoopCloseAction.Exit,
        _ => HoopCloseAction.Ask,
    };

    public static string Stored(HoopCloseAction action) => action switch
    {
        HoopCloseAction.Minimize => "minimize",
        HoopCloseAction.Exit => "exit",
        _ => "ask",
    };

    public static string Title(HoopCloseAction action) => action switch
    {
        HoopCloseAction.Minimize => "最小化到系统托盘",
        HoopCloseAction.Exit => "退出程序",
        _ => "每次询问",
    };

    public static HoopCloseAction Resolve(
        string? saved,
        Func<(HoopCloseAction choice, bool remember)> prompt,
        Action<string> save)
    {
        var remembered = Parse(saved);
        if (remembered != HoopCloseAction.Ask) { return remembered; }

        var result = prompt();
        // Any prompt answer other than Minimize or Exit, such as Ask, becomes Cancel and nothing
        // is saved.
        if (result.choice is not (HoopCloseAction.Minimize or HoopCloseAction.Exit)) { return HoopCloseAction.Cancel; }
        if (result.remember) { save(Stored(result.choice)); }
        return result.choice;
    }
}
