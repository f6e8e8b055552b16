/*
 * Installs the running executable into a per-user folder under local application data, adds
 * optional Windows integrations, applies verified self-updates and removes the installation.
 * DesktopUpdates polls the server, checks the published metadata and downloads the new executable
 * into updates\<sha256>, checking its length and SHA-256. It then starts that copy with
 * --apply-update, this process id and the hash, and exits. The copy runs ApplyUpdate, which checks
 * its own location and hash again, waits for the old process to end, calls Install to copy itself
 * over Target and starts Target. The busy flag keeps checks and downloads from overlapping.
 */
using System.Diagnostics;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
namespace IPAM.Desktop;
static class DesktopInstaller
{
    internal static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IPAM", "Desktop");
    internal static string Target => Path.Combine(Root, "IPAM.Desktop.exe");
    internal static string Version => typeof(DesktopInstaller).Assembly.GetName().Version?.ToString(3) ?? "1.1.0";
    static string Shortcut => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "IPAM Desktop.lnk");
    /// <summary>
    /// Returns the SHA-256 of the file's contents as 64 lowercase hex characters, the same form the
    /// update code checks with its regex and compares with plain string equality.
    /// </summary>
    internal static string Hash(string path){using var file=File.OpenRead(path);return Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();}
    internal static void Install()
    {
        DesktopCertificate.EnsureTrusted(false);
        // The copy goes to a uniquely named staging file in the same folder and is then moved over
        // Target, so Target is only replaced once a full copy exists. The staging file is removed
        // if either step fails. Nothing is copied when already running from Target.
        try{Directory.CreateDirectory(Root);if(!string.Equals(Application.ExecutablePath,Target,StringComparison.OrdinalIgnoreCase)){var staged=Path.Combine(Root,"install-"+Guid.NewGuid().ToString("N")+".exe");try{File.Copy(Application.ExecutablePath,staged);File.Move(staged,Target,true);}finally{try{if(File.Exists(staged))File.Delete(staged);}catch{}}}}
        catch(Exception ex){throw new IOException("Cannot install the application at "+Target+". Close the existing app from its tray icon and check this folder's permissions. "+ex.Message,ex);}
        // Failures in the steps below are collected here rather than thrown, so the install still
        // succeeds without them.
        var warnings=new List<string>();
        // Creates the shortcut through the WScript.Shell COM object using dynamic calls, and
        // throws if that ProgID is not registered.
        Optional("Desktop shortcut",()=>{dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")??throw new InvalidOperationException("Windows shortcuts are unavailable."))!;dynamic link=shell.CreateShortcut(Shortcut);link.TargetPath=Target;link.WorkingDirectory=Root;link.IconLocation=Target;link.Save();},warnings);
        // The UninstallString starts Target with --uninstall, which Program.Main passes to
        // Uninstall.
        Optional("Installed Apps registration",()=>{using var key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\IPAM.Desktop")!;key.SetValue("DisplayName","Zaltazo Mellevia Desktop");key.SetValue("DisplayVersion",Version);key.SetValue("Publisher","Zaltazo Mellevia");key.SetValue("DisplayIcon",Target);key.SetValue("InstallLocation",Root);key.SetValue("UninstallString","\""+Target+"\" --uninstall");},warnings);
        // Only an existing Run value is rewritten to point at Target, so installing or updating
        // never turns on start-with-Windows by itself.
        Optional("Start with Windows registration",()=>{using var run=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run",true);if(run?.GetValue("IPAM.Desktop")!=null)run.SetValue("IPAM.Desktop","\""+Target+"\"");},warnings);
        if(warnings.Count>0)MessageBox.Show("The app was installed and can run. Windows blocked these optional integrations:\n\n"+string.Join("\n",warnings)+"\n\nUse Application → Repair installation to retry.","Zaltazo Mellevia",MessageBoxButtons.OK,MessageBoxIcon.Warning);
    }
    /// <summary>
    /// Runs one step and records "step: message" in warnings instead of letting the exception
    /// propagate.
    /// </summary>
    static void Optional(string step,Action action,List<string> warnings)
    {
        try{action();}catch(Exception ex){warnings.Add(step+": "+ex.Message);}
    }
    /// <summary>
    /// Runs inside the downloaded copy, which Download starts with the old process id and the
    /// expected hash.
    /// </summary>
    internal static void ApplyUpdate(int oldPid,string expectedHash)
    {
        var source=Path.GetFullPath(Application.ExecutablePath);var stageRoot=Path.GetFullPath(Path.Combine(Root,"updates"))+Path.DirectorySeparatorChar;
        if(!source.StartsWith(stageRoot,StringComparison.OrdinalIgnoreCase)||!Regex.IsMatch(expectedHash,"^[a-f0-9]{64}$")||Hash(source)!=expectedHash)throw new InvalidOperationException("Update location or checksum is invalid.");
        // GetProcessById throws ArgumentException when no process has that id, which means the old
        // app has already exited, so the update goes ahead. Otherwise HasExited is polled for up
        // to 60 seconds.
        try{using var old=Process.GetProcessById(oldPid);if(!SpinWait.SpinUntil(()=>old.HasExited,60000))throw new InvalidOperationException("The previous application did not close. Update cancelled.");}catch(ArgumentException){}
        Install();Process.Start(new ProcessStartInfo(Target){UseShellExecute=true});
    }
    internal static void Uninstall()
    {
        // Any answer other than Yes returns before anything is removed.
        if(MessageBox.Show("Remove IPAM Desktop and its locally saved credentials? Revoke this computer in IPAM if needed.","Zaltazo Mellevia",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
        // Passing false makes a missing value or key a no-op instead of an exception.
        using(var run=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run",true))run?.DeleteValue("IPAM.Desktop",false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\IPAM.Desktop",false);
        if(File.Exists(Shortcut))File.Delete(Shortcut);
        // Doubling single quotes keeps the path valid inside a PowerShell single-quoted literal.
        // The 3-second sleep gives this process time to exit so its executable in Root can be
        // deleted.
        var path=Root.Replace("'","''");var command="Start-Sleep -Seconds 3; Remove-Item -LiteralPath '"+path+"' -Recurse -Force";
        // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, so the
        // command needs no command-line quoting.
        Process.Start(new ProcessStartInfo("powershell.exe"){UseShellExecute=false,CreateNoWindow=true,ArgumentList={"-NoProfile","-NonInteractive","-EncodedCommand",Convert.ToBase64String(Encoding.Unicode.GetBytes(command))}});
    }
}
sealed class DesktopUpdates:IDisposable
{
    /// <summary>
    /// The positional names are the JSON property names the server must send: version, sha256, size
    /// and download_url.
    /// </summary>
    sealed record Release(string version, string sha256, long size, string download_url);
    readonly Uri server;readonly Form window;readonly ToolStripButton button;readonly NotifyIcon tray;readonly Action exit,available;readonly string currentHash;readonly HttpClient http;readonly System.Windows.Forms.Timer timer;
    /// <summary>
    /// release holds a validated release waiting to be downloaded, or null. announced holds the
    /// hash last shown in a balloon, so each release is announced only once.
    /// </summary>
    Release? release;bool busy;string announced="";
    internal DesktopUpdates(Uri server,Form window,ToolStrip toolbar,NotifyIcon tray,Action exit,Action available)
    {
        // currentHash is the hash of the running executable, computed once and compared with each
        // published sha256.
        this.server=server;this.window=window;this.tray=tray;this.exit=exit;this.available=available;currentHash=DesktopInstaller.Hash(Application.ExecutablePath);
        // Redirects are not followed, so a 3xx response fails EnsureSuccessStatusCode. Time limits
        // come from the per-call tokens: 20 seconds for a check and 10 minutes for a download.
        http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=System.Threading.Timeout.InfiniteTimeSpan};
        // 120000 ms is a check every two minutes.
        timer=new System.Windows.Forms.Timer{Interval=120000};
        button=new("App updates",DesktopChrome.Glyph("\uE895",Color.FromArgb(3,105,161))){ToolTipText="Check this server for a published Windows app update",BackColor=Color.FromArgb(224,242,254),ForeColor=Color.FromArgb(3,105,161),Padding=new(10,7,10,7),Alignment=ToolStripItemAlignment.Right};
        toolbar.Items.Add(button);
        // The button checks when nothing is pending and downloads once a release has been found.
        button.Click+=async(_,_)=>{if(release==null)await Check(true);else await Download();};
        // The first check starts right away without being awaited. Automatic checks fail silently,
        // and only manual ones show messages.
        timer.Tick+=async(_,_)=>await Check(false);timer.Start();_=Check(false);
    }
    internal async Task Check(bool manual)
    {
        if(busy)return;
        // Over plain HTTP no request is made at all.
        if(server.Scheme!="https"){if(manual)MessageBox.Show(window,"Windows app updates require an HTTPS server connection.","Zaltazo Mellevia");return;}
        busy=true;
        try
        {
            using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var response=await http.GetAsync(new Uri(server,"/desktop-app/release"),timeout.Token);response.EnsureSuccessStatusCode();
            using var document=System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync(timeout.Token));
            // A missing or null release property means nothing has been published.
            if(!document.RootElement.TryGetProperty("release",out var element)||element.ValueKind==System.Text.Json.JsonValueKind.Null)
            {
                if(manual)MessageBox.Show(window,"No desktop release has been published on this server.","Zaltazo Mellevia");
                return;
            }
            var item=System.Text.Json.JsonSerializer.Deserialize<Release>(element.GetRawText())??throw new InvalidOperationException("Invalid update metadata.");
            // The size must be between 1 byte and 200 MiB (209,715,200 bytes).
            if(!Regex.IsMatch(item.sha256,"^[a-f0-9]{64}$")||item.size<=0||item.size>200*1024*1024)throw new InvalidOperationException("Invalid update checksum or size.");
            // The resolved download URL must stay on HTTPS with the same host and port, and its
            // path must be exactly /desktop-app/update/<sha256>. An absolute URL to another host
            // is therefore rejected.
            var uri=new Uri(server,item.download_url);if(uri.Scheme!="https"||uri.IdnHost!=server.IdnHost||uri.Port!=server.Port||uri.AbsolutePath!="/desktop-app/update/"+item.sha256)throw new InvalidOperationException("The update points outside the configured server.");
            if(item.sha256==currentHash){release=null;button.Text="App up to date";if(manual)MessageBox.Show(window,"The Windows app is up to date.","Zaltazo Mellevia");return;}
            // This check applies only when both versions parse. An unparsable version skips it and
            // the release is offered.
            if(Version.TryParse(item.version,out var remote)&&Version.TryParse(DesktopInstaller.Version,out var local)&&remote<local){if(manual)MessageBox.Show(window,"This server offers an older desktop build. Automatic downgrade was not performed.","Zaltazo Mellevia");return;}
            release=item;button.Text="Update app · "+item.version;button.BackColor=Color.FromArgb(0,120,200);button.ForeColor=Color.White;available();
            if(announced!=item.sha256){announced=item.sha256;tray.ShowBalloonTip(5000,"Zaltazo Mellevia","A Windows app update is available. Use Update app in the toolbar.",ToolTipIcon.Info);}
            if(manual)MessageBox.Show(window,"A new Windows app is available. Click Update app to download and restart.","Zaltazo Mellevia");
        }
        catch(Exception ex){if(manual)MessageBox.Show(window,"Update check failed: "+ex.Message,"Zaltazo Mellevia");}
        finally{busy=false;}
    }
    async Task Download()
    {
        if(busy||release==null||MessageBox.Show(window,"Download the Windows app update and restart? Your saved configuration is kept.","Zaltazo Mellevia",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
        busy=true;button.Enabled=false;var selected=release;string? path=null;
        try
        {
            var directory=Path.Combine(DesktopInstaller.Root,"updates",selected.sha256);Directory.CreateDirectory(directory);path=Path.Combine(directory,"IPAM.Desktop.exe");
            using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(10));
            // ResponseHeadersRead streams the body instead of buffering it whole in memory.
            using var response=await http.GetAsync(new Uri(server,selected.download_url),HttpCompletionOption.ResponseHeadersRead,timeout.Token);response.EnsureSuccessStatusCode();
            // Stops as soon as more bytes than the published size arrive, and rejects a short
            // download afterwards. Progress is a whole-number percent: for example, 40,960,000 of
            // 81,920,000 bytes shows 50%. The inner using closes the file before it is hashed.
            using var input=await response.Content.ReadAsStreamAsync(timeout.Token);using(var output=File.Create(path)){var buffer=new byte[80*1024];long total=0;int read;while((read=await input.ReadAsync(buffer,timeout.Token))>0){total+=read;if(total>selected.size)throw new InvalidOperationException("Update size exceeds the published value.");await output.WriteAsync(buffer.AsMemory(0,read),timeout.Token);button.Text="Downloading "+(total*100/selected.size)+"%";}if(total!=selected.size)throw new InvalidOperationException("Incomplete download.");}
            if(DesktopInstaller.Hash(path)!=selected.sha256)throw new InvalidOperationException("Update checksum mismatch. The update was not installed.");
            // Starts the downloaded copy in update mode and then exits this app through the
            // callback. The copy waits for this process id to end before it overwrites Target.
            Process.Start(new ProcessStartInfo(path){UseShellExecute=false,ArgumentList={"--apply-update",Environment.ProcessId.ToString(),selected.sha256}});exit();
        }
        catch(Exception ex){if(path!=null&&File.Exists(path))File.Delete(path);MessageBox.Show(window,"Update failed: "+ex.Message,"Zaltazo Mellevia");}
        finally{busy=false;if(!button.IsDisposed)button.Enabled=true;}
    }
    /// <summary>
    /// Stops the polling timer and releases the HTTP client. The toolbar button and tray icon are
    /// not disposed here.
    /// </summary>
    public void Dispose(){timer.Stop();timer.Dispose();http.Dispose();}
}
