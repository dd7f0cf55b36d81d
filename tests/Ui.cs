using System.Reflection;
using PulseVPN;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PulseVPN.Tests;

// Runs MainForm as Program does, on one UI thread with a message loop, and lets a test read and
// press its controls and answer its message boxes (under Mono each is a form in Application.OpenForms).
// Every test starts and ends with no settings, config or log beside the program.
public abstract class Ui : IDisposable
{
    protected static readonly string Root = AppContext.BaseDirectory.TrimEnd('\\');
    private static readonly Form Host = StartHost();

    protected Ui() => DeleteFiles();

    public void Dispose()
    {
        Do(() =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                form.Close();
        });
        DeleteFiles();
    }

    private static void DeleteFiles()
    {
        foreach (var name in new[] { "server.url", "pulsevpn.token", "device.id", "config.json", "sing-box.log" })
            File.Delete(Path.Combine(Root, name));
    }

    // Made on the UI thread, so that await goes on there, as in Program (Mono posts to the thread of
    // the first control made).
    private static Form StartHost()
    {
        Form host = null!;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            host = new Form();
            _ = host.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return host;
    }

    protected static T Do<T>(Func<T> action) => (T)Host.Invoke(action);

    protected static void Do(Action action) => Host.Invoke(action);

    // Opens the window with the launch link Program would hand it; a question it asks is left open.
    protected static Func<MainForm?> Open(string? link = null)
    {
        MainForm? form = null;
        Host.BeginInvoke(new Action(() =>
        {
            var opened = new MainForm(link);
            opened.Show();
            form = opened;
        }));
        return () => form;
    }

    protected static MainForm Window(Func<MainForm?> open) => WaitFor(() => Do(open), "the window");

    protected static string Status(MainForm form) =>
        Do(() => form.Controls[1].Text);

    protected static TextBox Box(MainForm form, int index) => Do(() => form.Controls.OfType<TextBox>().ElementAt(index));

    protected static string Text(Control control) => Do(() => control.Text);

    protected static void Type(TextBox box, string text) => Do(() => box.Text = text);

    // Posted, not waited for: the click may open a message box that waits for Answer.
    protected static void Press(Control parent, string button) =>
        Host.BeginInvoke(new Action(() => parent.Controls.OfType<Button>().First(b => b.Text == button).PerformClick()));

    // Waits for a message box, returns its text and presses its button.
    protected static string Answer(string button)
    {
        var box = WaitFor(() => Do(() => Application.OpenForms.Cast<Form>()
            .FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")), "a message box");
        var text = Do(() => (string)box.GetType()
            .GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(box));
        Press(box, button);
        return text;
    }

    protected static T WaitFor<T>(Func<T?> probe, string what, int seconds = 40)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            var value = probe();
            if (value is not null && value is not false)
                return value;
            Thread.Sleep(100);
        }
        throw new TimeoutException("waited in vain for " + what);
    }

    protected static void WaitForStatus(MainForm form, string status) =>
        WaitFor(() => Status(form) == status, $"status {status} (now {Status(form)})");
}
