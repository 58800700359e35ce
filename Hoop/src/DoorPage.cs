/*
 * Builds the WPF card for connecting to a Hoop and signing in, and a read-only page of locally
 * kept drafts. DoorPage.Build clears its stored control references and builds one card, either the
 * address step or the sign-in step, chosen from the shell type, the model and the Editing flag. It
 * then calls Refresh, which pushes the model's Binding, SigningIn and second-factor state and its
 * messages into whichever of those controls exist; Refresh can be called again later without
 * rebuilding. Bind and SignIn start fire-and-forget tasks against the shared model and then move
 * the shell to another page. DraftsPage lists the drafts stored for the current origin, each with
 * a copy action.
 */
using System;
using System.Threading.Tasks;
using HoopCore;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace Hoop;

/// <summary>
/// Keeps references to the controls of the card last built so that Refresh can update them in
/// place; the controls of the card not built stay null.
/// </summary>
public sealed class DoorPage
{
    private readonly IHoopShell shell;
    /// <summary>
    /// Address text last submitted, kept so that a rebuilt address card shows it again; Change,
    /// Leave and a bind that ends editing clear it.
    /// </summary>
    private string? entered;
    /// <summary>
    /// Records which card Build last made, and so which half of Refresh applies.
    /// </summary>
    private bool addressStep;
    private TextBlock? status;
    private TextBlock? message;
    private PrimaryButton? submit;
    private TextBox? address;
    private TextBox? username;
    private PasswordBox? password;
    private TextBox? factor;
    /// <summary>
    /// Grid holding the code box and its placeholder; its visibility follows the model's
    /// NeedsSecondFactor.
    /// </summary>
    private Grid? factorSlot;

    public DoorPage(IHoopShell shell) => this.shell = shell;
    /// <summary>
    /// Set by Change; while true, Build shows the address card even when a Hoop is already bound.
    /// </summary>
    public bool Editing { get; private set; }
    /// <summary>
    /// True while BindAsync awaits ConnectAsync; it disables the address card and makes Leave keep
    /// Editing and entered.
    /// </summary>
    public bool Binding { get; private set; }
    /// <summary>
    /// The CurrentShape value the present card was built for; Leave empties it.
    /// </summary>
    public string Shape { get; private set; } = string.Empty;
    public string CurrentShape =>
        (Bound && !Editing
            ? (shell.Model.HasAuthenticated ? "stale" : "fresh")
            : "address") + "|" + (Bound ? shell.Model.Origin : string.Empty);
    /// <summary>
    /// Counts as bound when an API object exists or any origin string is set.
    /// </summary>
    private bool Bound => shell.Model.Api != null || shell.Model.Origin.Length > 0;
    public void Change() { entered = null; Editing = true; shell.Show(HoopPage.Door); }
    /// <summary>
    /// Secrets are cleared on every leave, but while a bind is in flight Editing and entered are
    /// kept so the address card can come back as it was.
    /// </summary>
    public void Leave()
    {
        password?.Clear();
        factor?.Clear();
        Shape = string.Empty;
        if (Binding) return;
        Editing = false;
        entered = null;
    }

    public FrameworkElement Build()
    {
        // Nulling the old references first keeps Refresh and Say from touching controls of a card
        // that is no longer shown.
        status = message = null;
        submit = null;
        address = null;
        username = null;
        password = null;
        factor = null;
        factorSlot = null;
        // A MainWindow shell gets only the address card; other shells show sign-in when bound and
        // not editing.
        Border card = shell is MainWindow
            ? BuildAddress()
            : Bound && !Editing ? BuildSignIn() : BuildAddress();
        Shape = CurrentShape;
        Refresh();
        return Centre(card);
    }

    public void Refresh()
    {
        HoopRemoteModel model = shell.Model;
        // On the address step only Binding matters, and the early return skips the sign-in
        // controls, which are null there.
        if (addressStep)
        {
            if (address != null) address.IsEnabled = !Binding;
            if (submit != null)
            {
                submit.IsEnabled = !Binding;
                submit.SetTitle(Binding ? "正在连接…" : "绑定并继续");
            }
            Say(status, AddressStatus());
            return;
        }

        bool signing = model.SigningIn;
        if (username != null) username.IsEnabled = !signing;
        if (password != null) password.IsEnabled = !signing;
        if (factor != null) factor.IsEnabled = !signing;
        if (factorSlot != null)
        {
            // Capturing the old visibility means focus moves to the code box only when it first
            // appears, not on every Refresh while it is shown.
            bool wasHidden = factorSlot.Visibility != Visibility.Visible;
            factorSlot.Visibility = model.NeedsSecondFactor
                ? Visibility.Visible
                : Visibility.Collapsed;
            if (wasHidden && model.NeedsSecondFactor && factor != null) Focus(factor);
        }
        if (submit != null)
        {
            submit.IsEnabled = !signing;
            submit.SetTitle(signing ? "正在登录…" : "登录");
        }
        Say(status, SignInStatus());
        Say(message, model.SignInMessage);
    }

    private Border BuildAddress()
    {
        addressStep = true;
        HoopRemoteModel model = shell.Model;
        var (card, stack) = Card();
        Row(stack, PageLayout.Text("Hoop", 15, 600, "Hoop.Secondary"), 14);
        Row(stack, PageLayout.Text(Editing ? "更换你的 Hoop" : "连接你的 Hoop", 20, 500, "Hoop.Label"), 6);
        Row(stack, Wrapped("填你的 Hoop 地址，然后在这张卡片里登录。"), 18);
        // Reusing entered restores the last submitted text after a rebuild; the placeholder shows
        // only when it is empty.
        address = Field("name.portal.example", "你的 Hoop 地址", entered ?? string.Empty, out Grid slot);
        address.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Bind(); } };
        Row(stack, slot, 18);
        submit = new PrimaryButton("绑定并继续", Bind);
        Row(stack, submit, 14);
        status = Wrapped(string.Empty);
        Row(stack, status, 12);
        // The way back is offered only when a Hoop is bound, and it resets Editing and entered
        // before opening the shared page.
        if (Bound)
            Row(stack, new LinkButton("返回对话", () => { Editing = false; entered = null; shell.OpenSharedPage("/"); })
            {
                HorizontalAlignment = HorizontalAlignment.Left
            }, 12);
        Row(stack, Footer(new LinkButton("忘记 Hoop 地址？", () => SystemShell.Open("https://portal.example/account/hoops"))), 0);
        Focus(address);
        return card;
    }

    private Border BuildSignIn()
    {
        addressStep = false;
        HoopRemoteModel model = shell.Model;
        var (card, stack) = Card();
        Row(stack, PageLayout.Text("Hoop", 15, 600, "Hoop.Secondary"), 14);
        Row(stack, PageLayout.Text(model.HasAuthenticated ? "重新登录你的 Hoop" : "登录你的 Hoop", 20, 500, "Hoop.Label"), 6);
        Row(stack, Wrapped(model.HasAuthenticated ? "登录已过期，对话和草稿仍在这台电脑上。": "会话留在这台电脑上，不必每次输入。"), 18);

        username = Field("用户名", "用户名", string.Empty, out Grid names);
        username.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; SignIn(); } };
        Row(stack, names, 10);
        password = Secret("密码", out Grid secret);
        password.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; SignIn(); } };
        Row(stack, secret, 18);
        // The slot starts visible because the field is empty, and the Refresh that Build runs
        // collapses it unless a second factor is needed.
        factor = Field("验证码或恢复码", "两步验证码或恢复码", "", out Grid second);
        factor.MaxLength = 128;
        factorSlot = second;
        factor.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; SignIn(); } };
        Row(stack, factorSlot, 12);
        submit = new PrimaryButton("登录", SignIn);
        Row(stack, submit, 14);
        status = Wrapped(string.Empty);
        Row(stack, status, 4);
        message = Wrapped(string.Empty, "Hoop.Warning");
        Row(stack, message, 12);

        string host = Uri.TryCreate(model.Origin, UriKind.Absolute, out Uri? uri)
            ? uri.Host : model.Origin;
        var line = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
        TextBlock current = PageLayout.Text(host, 12, 400, "Hoop.Tertiary");
        current.VerticalAlignment = VerticalAlignment.Center;
        line.Children.Add(current);
        line.Children.Add(new LinkButton("更换 Hoop", Change) { Margin = new Thickness(10, 0, 0, 0) });
        // The reconnect link is offered for the same recovery cases that SignInStatus reports,
        // never for Authentication, which only needs a new sign-in.
        if (model.State == HoopConnectionState.Recovery
            && model.RecoveryKind != HoopConnectionErrorKind.Authentication)
            line.Children.Add(new LinkButton("重新连接", () => _ = model.RefreshAsync()) { Margin = new Thickness(10, 0, 0, 0) });
        Row(stack, line, 12);
        Row(
            stack,
            Footer(new LinkButton("忘记密码？", () => SystemShell.Open(model.Origin + "/reset"))),
            0);
        Focus(username);
        return card;
    }

    /// <summary>
    /// Precedence: the model's state message while binding, then any notice, then the description
    /// of a recovery other than Authentication; an empty result makes Say collapse the line.
    /// </summary>
    private string AddressStatus()
    {
        HoopRemoteModel model = shell.Model;
        if (Binding) return model.StateMessage;
        if (model.Notice.Length > 0) return model.Notice;
        return model.State == HoopConnectionState.Recovery
            && model.RecoveryKind != HoopConnectionErrorKind.Authentication
                ? HoopConnectionException.Describe(model.RecoveryKind) : string.Empty;
    }

    /// <summary>
    /// An active sign-in wins over the connection state; a Connecting state shows its message and
    /// an Authentication recovery shows nothing here.
    /// </summary>
    private string SignInStatus()
    {
        HoopRemoteModel model = shell.Model;
        if (model.SigningIn) return "正在联系你的 Hoop…";
        return model.State == HoopConnectionState.Connecting ? model.StateMessage
            : model.State == HoopConnectionState.Recovery
                && model.RecoveryKind != HoopConnectionErrorKind.Authentication
                    ? HoopConnectionException.Describe(model.RecoveryKind) : string.Empty;
    }

    /// <summary>
    /// The Binding guard stops a second connect when Enter and the button both fire. entered is
    /// saved before validation so invalid text survives a rebuild.
    /// </summary>
    private void Bind()
    {
        if (Binding || address == null) return;
        HoopRemoteModel model = shell.Model;
        entered = address.Text;
        if (!HoopAddress.TryParse(entered, out _))
        {
            Say(status, HoopConnectionException.Describe(HoopConnectionErrorKind.Address));
            if (!shell.Preview) address.Focus();
            return;
        }
        // Binding is set and the notice cleared before Refresh, so the button disables and the
        // status shows StateMessage while the task runs.
        Binding = true;
        model.Notice = string.Empty;
        Refresh();
        _ = BindAsync(entered);
    }

    private async Task BindAsync(string input)
    {
        HoopRemoteModel model = shell.Model;
        await model.ConnectAsync(input);
        Binding = false;
        // An Authentication recovery still means the server answered, so it counts as reachable;
        // only other recovery kinds mean the address did not work.
        bool reachable = model.State != HoopConnectionState.Recovery
            || model.RecoveryKind == HoopConnectionErrorKind.Authentication;
        // Editing stays on only when authentication is still needed and the address did not work,
        // so the next Build shows the address card with the typed text again.
        Editing = model.NeedsAuthentication && !reachable;
        if (!Editing) entered = null;
        // If the user has left the door page meanwhile, no navigation happens.
        if (shell.Page != HoopPage.Door) return;
        // A MainWindow opens the shared workspace whenever the server answered, including an
        // Authentication recovery.
        if (reachable && shell is MainWindow window)
        {
            window.OpenSharedWorkspace();
            return;
        }
        if (model.NeedsAuthentication) shell.Show(HoopPage.Door);
        else shell.OpenSharedPage("/");
    }

    /// <summary>
    /// Ignored before the sign-in card exists or while a sign-in is running; the code box text is
    /// passed whether or not the box is shown.
    /// </summary>
    private void SignIn()
    {
        HoopRemoteModel model = shell.Model;
        if (username == null || password == null || model.SigningIn) return;
        string name = username.Text;
        string secret = password.Password;
        _ = SignInAsync(name, secret, factor?.Text);
    }

    private async Task SignInAsync(string name, string secret, string? code)
    {
        // On failure the fields keep their values; on success the password and code are cleared
        // before leaving the page.
        if (!await shell.Model.SignInAsync(name, secret, code)) return;
        password?.Clear();
        factor?.Clear();
        shell.OpenSharedPage("/");
    }

    private static FrameworkElement Centre(Border card)
    {
        // Only vertical scrolling is allowed, so the fixed-width card stays centred and scrolls
        // when the window is too short.
        ScrollViewer scroller = new()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
            Content = card
        };
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        card.Margin = new Thickness(16, 28, 16, 28);
        return scroller;
    }

    private static (Border Card, StackPanel Stack) Card()
    {
        StackPanel stack = new();
        Border card = new()
        {
            Width = 348,
            CornerRadius = new CornerRadius(24),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(26),
            Child = stack,
            Effect = PageLayout.SoftShadow(24, 4)
        };
        card.SetResourceReference(Border.BackgroundProperty, "Hoop.Glass");
        card.SetResourceReference(Border.BorderBrushProperty, "Hoop.Hairline");
        // A local resource gives fields inside this card their own corner radius.
        card.Resources["Hoop.FieldRadius"] = new CornerRadius(9);
        System.Windows.Automation.AutomationProperties.SetAutomationId(card, "hoop-door-card");
        return (card, stack);
    }

    private static void Row(StackPanel stack, FrameworkElement child, double after)
    {
        // Keeps the child's left, top and right margins and replaces only the bottom with the
        // spacing before the next row.
        child.Margin = new Thickness(child.Margin.Left, child.Margin.Top, child.Margin.Right, after);
        stack.Children.Add(child);
    }

    private StackPanel Footer(LinkButton first)
    {
        StackPanel footer = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
        footer.Children.Add(first);
        // Every footer ends with a link to the local drafts page.
        footer.Children.Add(new LinkButton("本机草稿", () => shell.Show(HoopPage.Drafts)) { Margin = new Thickness(16, 0, 0, 0) });
        return footer;
    }

    private static TextBlock Wrapped(string value, string colour = "Hoop.Secondary")
    {
        var text = PageLayout.Text(value, 13, 400, colour);
        text.TextWrapping = TextWrapping.Wrap;
        return text;
    }

    private static void Say(TextBlock? line, string value)
    {
        if (line == null) return;
        line.Text = value;
        // An empty value collapses the line so it takes no space in the card.
        line.Visibility = value.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private static TextBox Field(string placeholder, string name, string text, out Grid slot)
    {
        TextBox field = new() { Text = text };
        Fit(field);
        System.Windows.Automation.AutomationProperties.SetName(field, name);
        slot = Slot(field, placeholder, field.Text.Length == 0);
        // Slot adds the field first and the hint second, so index 1 is the placeholder.
        TextBlock hint = (TextBlock)slot.Children[1];
        field.TextChanged += (_, _) => hint.Visibility = field.Text.Length == 0
            ? Visibility.Visible : Visibility.Collapsed;
        return field;
    }

    private static PasswordBox Secret(string placeholder, out Grid slot)
    {
        PasswordBox field = new();
        Fit(field);
        System.Windows.Automation.AutomationProperties.SetName(field, placeholder);
        // A new PasswordBox is empty, so its placeholder starts visible.
        slot = Slot(field, placeholder, true);
        TextBlock hint = (TextBlock)slot.Children[1];
        field.PasswordChanged += (_, _) => hint.Visibility = field.Password.Length == 0
            ? Visibility.Visible : Visibility.Collapsed;
        return field;
    }

    private static void Fit(System.Windows.Controls.Control field)
    {
        field.Height = 38;
        field.FontFamily = HoopAppearance.Text;
        field.FontSize = 14;
        field.Padding = new Thickness(9, 0, 9, 0);
        field.VerticalContentAlignment = VerticalAlignment.Center;
        field.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Hoop.Background");
    }

    private static Grid Slot(System.Windows.Controls.Control field, string placeholder, bool visible)
    {
        TextBlock hint = PageLayout.Text(placeholder, 14, 400, "Hoop.Placeholder");
        // The placeholder lies over the field and ignores hit testing so clicks reach the field
        // beneath.
        hint.IsHitTestVisible = false;
        hint.VerticalAlignment = VerticalAlignment.Center;
        hint.Margin = new Thickness(12, 0, 12, 0);
        hint.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        Grid slot = new();
        slot.Children.Add(field);
        slot.Children.Add(hint);
        return slot;
    }

    private void Focus(System.Windows.Controls.Control field)
    {
        // Preview shells never take keyboard focus.
        if (shell.Preview) return;
        // Focus is set after Loaded at Input priority because a control that is not in the visual
        // tree yet cannot take keyboard focus. A control already loaded, such as the code box shown
        // later, has no Loaded to come and is focused at once.
        void Take() => _ = field.Dispatcher.BeginInvoke(
            () => System.Windows.Input.Keyboard.Focus(field),
            System.Windows.Threading.DispatcherPriority.Input);
        if (field.IsLoaded) Take();
        else field.Loaded += (_, _) => Take();
    }
}

public static class DraftsPage
{
    public static FrameworkElement Build(IHoopShell shell)
    {
        HoopRemoteModel model = shell.Model;
        ScrollViewer scroller = PageLayout.PageStack(920, out StackPanel stack);
        PageLayout.Header(stack, "本机草稿",
            "原件保留在这台电脑；这里只读查看或复制，不会上传或自动重放。");
        if (model.Notice.Length > 0)
            PageLayout.Add(stack, PageLayout.Text(model.Notice, 13, 400, "Hoop.Secondary"), 16);
        // The dictionary keys are not used; each draft is shown by its title and text.
        var drafts = model.Local.Drafts(model.Origin);
        if (drafts.Count == 0)
            PageLayout.Add(stack, PageLayout.Text("这个 Hoop 没有待恢复的本机草稿。", 13, 400, "Hoop.Secondary"), 16);
        foreach ((string _, HoopDraft draft) in drafts)
        {
            StackPanel section = PageLayout.Section(
                HoopRemoteModel.ConversationTitle(draft.Text),
                draft.Delivery == HoopDelivery.Uncertain
                    ? "发送结果待确认；原文保存在本机，只读查看，避免重复执行。"
                    : "草稿保存在本机，只读查看或复制。");
            TextBox text = new() { Text = draft.Text, IsReadOnly = true, AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap, MinHeight = 72,
                MaxWidth = 820, Margin = new Thickness(0, 12, 0, 0) };
            section.Children.Add(text);
            section.Children.Add(new ActionButton("复制草稿", () =>
            {
                // Clipboard.SetText can throw when the clipboard is held elsewhere; both caught
                // failures only report, and the draft stays stored.
                try
                {
                    System.Windows.Clipboard.SetText(draft.Text);
                    shell.Notify("草稿已复制；原始草稿仍保留在本机。");
                }
                catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException
                    or InvalidOperationException)
                {
                    shell.Notify("复制失败；原始草稿仍保留在本机。");
                }
            }) { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) });
            PageLayout.Add(stack, section, 20);
        }
        // Opens the settings folder in the system shell instead of writing any export file.
        ActionButton export = new("导出本机资料", () => SystemShell.Open(HoopSettings.Folder)) { HorizontalAlignment = HorizontalAlignment.Left };
        PageLayout.Add(stack, export, 24);
        return scroller;
    }
}
