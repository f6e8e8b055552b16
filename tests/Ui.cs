/*
 * Runs every test body on one background STA thread that has a WindowsFormsSynchronizationContext
 * and a message loop. The thread starts on the first use of Ui. Run posts the body there and waits
 * for it. A 100 ms timer on the same thread records and answers each visible message box. Until
 * polls conditions, and Item and Menu find toolbar menu entries by their text. Profile and
 * SaveProfile read and write the window's per-server credential with DPAPI. Parallel tests are
 * turned off because the UI thread, Messages and the credential file are shared.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using IPAM.Desktop;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs test bodies on one Windows Forms thread, as the program does, and answers each message
/// box they open so that none is left waiting.
/// </summary>
static class Ui
{
    internal static readonly Uri Server = new(Environment.GetEnvironmentVariable("IPAM_TEST_SERVER") ?? "https://localhost:8543/");
    /// <summary>
    /// The static initializer starts the UI thread once, when Ui is first used.
    /// </summary>
    static readonly SynchronizationContext context = Start();

    static SynchronizationContext Start()
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            var ui = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(ui);
            ready.SetResult(ui);
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Blocks until the new thread has set up its context, so Run never posts before the loop
        // exists.
        return ready.Task.Result;
    }

    /// <summary>The texts of the message boxes that the running body has opened.</summary>
    internal static List<string> Messages = new();

    /// <summary>Runs body on the UI thread and returns the texts of the message boxes it opened.</summary>
    internal static List<string> Run(Func<Task> body, DialogResult answer = DialogResult.OK)
    {
        // The list is new for each run; UpdatesTests reads Ui.Messages.Count while its body runs.
        var messages = Messages = new List<string>();
        var done = new TaskCompletionSource<bool>();
        context.Post(async _ =>
        {
            using var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) =>
            {
                // Message boxes are found by their form type name, and their text is read from a
                // private field, both through reflection. Setting DialogResult closes the modal
                // box with the given answer.
                foreach (var box in Application.OpenForms.Cast<Form>().Where(form => form.GetType().Name == "MessageBoxForm" && form.Visible).ToList())
                {
                    messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(box));
                    box.DialogResult = answer;
                }
            };
            timer.Start();
            // The timer is disposed when the body ends, so no message box is answered after it.
            try { await body(); done.SetResult(true); }
            catch (Exception error) { done.SetException(error); }
        }, null);
        // Waits up to 90 seconds; GetResult then throws the body's own exception instead of an
        // AggregateException.
        Assert.True(done.Task.Wait(TimeSpan.FromSeconds(90)), "The test did not finish.");
        done.Task.GetAwaiter().GetResult();
        return messages;
    }

    internal static async Task Until(Func<bool> condition, string what)
    {
        // Polls up to 300 × 100 ms, about 30 seconds, then checks once more, so a condition that
        // turns true on the last delay still passes.
        for (var i = 0; i < 300 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition(), what);
    }

    internal static ToolStripItem Item(Form window, string menu, string item) =>
        Menu(window, menu).DropDownItems.Cast<ToolStripItem>().Single(entry => entry.Text == item);

    internal static ToolStripDropDownButton Menu(Form window, string menu) =>
        window.Controls.OfType<ToolStrip>().Single().Items.OfType<ToolStripDropDownButton>().Single(entry => entry.Text == menu);

    /// <summary>
    /// Lower-case hex, 64 characters, as in the release metadata and the folder names.
    /// </summary>
    internal static string Sha256(byte[] data) => string.Concat(SHA256.Create().ComputeHash(data).Select(b => b.ToString("x2")));

    static string CredentialPath => Path.Combine(DesktopInstaller.Root, Sha256(Encoding.UTF8.GetBytes(Server.AbsoluteUri)), "credential.bin");

    internal static DeviceProfile Profile => JsonSerializer.Deserialize<DeviceProfile>(ProtectedData.Unprotect(File.ReadAllBytes(CredentialPath), null, DataProtectionScope.CurrentUser))!;

    internal static void SaveProfile(DeviceProfile profile)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CredentialPath)!);
        File.WriteAllBytes(CredentialPath, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(profile), null, DataProtectionScope.CurrentUser));
    }
}
