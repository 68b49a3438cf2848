/*
 * Reads a signed release manifest, and when it names a newer version and the user agrees,
 * downloads the zip, checks its size and SHA-256, extracts it with path checks and confirms the
 * assembly version. It then writes and starts a PowerShell script that swaps the install directory
 * once this process exits. CheckAsync drives the sequence, UpdatePackage holds the validation and
 * script building, and UpdateProgress shows the percentage and cancels the shared token when it
 * closes. A static semaphore lets one check run at a time. The per-update working folder is
 * deleted on failure but left in place for the detached script on success.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace QuareVex.Windows;
/// <summary>
/// WaitAsync(0) returns false at once while another check holds the gate, so an overlapping call
/// returns without entering the try and never releases. Redirects are off, so a 3xx fails
/// EnsureSuccessStatusCode instead of leaving the validated URL. The 64 KiB buffer limit caps the
/// buffered manifest string; the package download streams with ResponseHeadersRead instead.
/// </summary>
public static class UpdateManager{private static readonly Uri Manifest=new("https://updates.example/static/downloads/latest-windows.json");private static readonly SemaphoreSlim Gate=new(1,1);public static async Task CheckAsync(MainWindow owner,bool interactive=false){if(!await Gate.WaitAsync(0))return;string? working=null;try
{using var handler=new HttpClientHandler{AllowAutoRedirect=false};using var http=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(20),MaxResponseContentBufferSize=65536};
var release=UpdatePackage.ParseManifest(await http.GetStringAsync(Manifest));var current=Assembly.GetExecutingAssembly().GetName().Version??new Version(0,0);
// Automatic checks stay silent when already current; only interactive ones report it.
if(release.Version<=current){if(interactive)MessageBox.Show(owner,"Установлена последняя версия QuareVex.","Обновления");return;}
if(MessageBox.Show(owner,$"Доступна версия {release.Version}.\n\n{release.Changes}\n\nСкачать и установить? Приложение перезапустится после отключения VPN.","Обновление QuareVex",MessageBoxButton.YesNo,MessageBoxImage.Information)!=MessageBoxResult.Yes)return;
// working is assigned only after consent, so the catch below stays quiet for non-interactive
// failures that happen before this point. The 32-hex-digit "N" name is later required by
// InstallerScript.
working=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"QuareVex","updates",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(working);var archive=Path.Combine(working,"package.zip");
using var cancellation=new CancellationTokenSource(TimeSpan.FromMinutes(10));
// Disposal runs in reverse order, so the window closes (cancelling the token) before the source is
// disposed.
using var progress=new UpdateProgress(owner,cancellation);progress.Show();
using var response=await http.GetAsync(release.Url,HttpCompletionOption.ResponseHeadersRead,cancellation.Token);response.EnsureSuccessStatusCode();
// Only exactly 200 passes, and a declared length must equal the signed size; a missing
// Content-Length leaves the streaming cap and VerifyAsync to enforce it.
if(response.StatusCode!=System.Net.HttpStatusCode.OK||response.Content.Headers.ContentLength is {} length&&length!=release.Size)throw new InvalidOperationException("Сервер вернул неверный размер обновления.");
await using(var source=await response.Content.ReadAsStreamAsync(cancellation.Token))
{
// CreateNew fails rather than overwriting if the file somehow exists.
await using var file=new FileStream(archive,FileMode.CreateNew,FileAccess.Write,FileShare.None);
var buffer=new byte[81920];long received=0;int read;
while((read=await source.ReadAsync(buffer,cancellation.Token))!=0)
{
// For a signed size of 1000 bytes, the download aborts as soon as the running total reaches 1001.
received+=read;if(received>release.Size)throw new InvalidOperationException("Превышен размер обновления.");
// Size is at least 1, so the percentage never divides by zero; 40,960 of 81,920 bytes reports 50.
await file.WriteAsync(buffer.AsMemory(0,read),cancellation.Token);progress.Report((int)(received*100/release.Size));
}
}
// The await using block has already closed the file, so the whole written archive is hashed.
await UpdatePackage.VerifyAsync(archive,release);
var destination=Path.Combine(working,"app");
// The token only stops Extract from starting; once running, extraction is not cancellable.
await Task.Run(()=>UpdatePackage.Extract(archive,destination),cancellation.Token);
UpdatePackage.VerifyExtractedVersion(destination,release.Version);
// Closing the progress window cancels the token, so this check must run before progress.Close.
cancellation.Token.ThrowIfCancellationRequested();
progress.Close();
await owner.PrepareForUpdateAsync();
// Clearing working stops the finally block from deleting the folder the script still reads from.
UpdatePackage.LaunchInstaller(destination,working);Application.Current.Shutdown();working=null;
}
catch(OperationCanceledException){if(interactive)MessageBox.Show(owner,"Обновление отменено или истекло время загрузки.","QuareVex");}
catch(Exception ex){if(interactive||working!=null)MessageBox.Show(owner,"Не удалось установить обновление: "+ex.Message,"QuareVex",MessageBoxButton.OK,MessageBoxImage.Warning);}
finally{
// Successful update keeps working alive only for the detached installer.
if(working!=null)
{
try
{
// Deletion errors are swallowed so cleanup never hides the original outcome or skips the release.
Directory.Delete(working,true);
}
catch{}
}
Gate.Release();
}}}
sealed class UpdateProgress:Window,IDisposable{private readonly System.Windows.Controls.ProgressBar _bar=new(){Minimum=0,Maximum=100,Height=20,Margin=new Thickness(20)};
/// <summary>
/// Every close, by the user or by code, cancels the shared download token.
/// </summary>
internal UpdateProgress(Window owner,CancellationTokenSource cancellation){Owner=owner;Title="Загрузка обновления QuareVex";Width=420;Height=160;ResizeMode=ResizeMode.NoResize;WindowStartupLocation=WindowStartupLocation.CenterOwner;Content=_bar;Closing+=(_,_)=>cancellation.Cancel();}
internal void Report(int value){_bar.Value=value;Title=$"Обновление QuareVex · {value}%";}
public void Dispose()=>Close();}

static class UpdatePackage{
/// <summary>
/// 512 MiB, that is 536,870,912 bytes.
/// </summary>
internal const long MaxSize=512L*1024*1024;
// Public RSA key only.
internal const string PublicKey="MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAtmRGZn6Cf+oCrsFoYtIXhhMlkgRcz+Dfm1ECd3QZjMvYtiLqlh7NBnVyYpGemy6erTM2yAhK6/zq1MsRGFK3kTJ7clU5UODm9M/eY53Eb+Lw+aUBRfM4wyeC7xb1NUwE9IGTZuSsPpo5VHRCfCEomp79d2pXzKTUa3uT5MMkirOAuFQMcJz0iN6tN9UAYEiFThCghidwSrRMJi1IfYjSrGjIQVeEE9wxbGmnBEqAiRlOOhsJYRfL4AUqIHN8j5oRqtnnrZawYhPz3lcZy9jIL3J0cFvcC3lCf8KIYa5jWgiSamWBbidee8st761g1M9xcmTw3JzZbWYqVKXEW295irj+leojrlyIXWlSmxr4sSdsBlO9OVmAHCt195n0jmRjRVhyPf6F2Mot04qea7rizj+8k1we2zBRUm5hbm+Ptfx2rl2rRR3R1Ue7LgumfMJMigAasn9WdTNsrEYgWF1G4VCL2o7ZUc4KaJ6GQZ0fsw9vd2UJzwlYtSBcc/qENNDrNVrOVT70GBEclcW6Rryw4Zo/uf4Gh630mcStyUWSDX5C+QQj+7nUYEjz+zNZ9di9spsVKj83PXHsGssin2hICcdXWBxDIrKWGLfLFH+oHMVp7YZCg3eCdjKNxECz2B8RR6SukYsN9+Zce6PQWoH4BCtP0R8YzzxNtRc6EkDFIYkCAwEAAQ==";
/// <summary>
/// Accepts only HTTPS on the fixed host and default port, with no credentials, query or fragment,
/// and a path with the expected prefix and "-x64.zip" suffix; an explicit port such as 8443 fails
/// IsDefaultPort.
/// </summary>
internal static Uri ValidateUrl(string value)
{
if(!Uri.TryCreate(value,UriKind.Absolute,out var uri)
||uri.Scheme!="https"
||!uri.Host.Equals("updates.example",StringComparison.OrdinalIgnoreCase)
||!uri.IsDefaultPort
||uri.UserInfo.Length!=0
||uri.Query.Length!=0
||uri.Fragment.Length!=0
||!uri.AbsolutePath.StartsWith("/static/downloads/QuareVex-Windows-",StringComparison.Ordinal)
||!uri.AbsolutePath.EndsWith("-x64.zip",StringComparison.Ordinal))
throw new InvalidOperationException("Недопустимый адрес обновления QuareVex.");
return uri;
}
internal static Release ParseManifest(string text,string publicKey=PublicKey)
{
// Measured in UTF-8 bytes, matching the 64 KiB limit on the HTTP client.
if(Encoding.UTF8.GetByteCount(text)>65536)throw new InvalidOperationException("Манифест слишком большой.");
using var document=System.Text.Json.JsonDocument.Parse(text);
var root=document.RootElement;
var names=new HashSet<string>(StringComparer.Ordinal);
// Duplicate names are rejected so each field read below has exactly one value.
foreach(var property in root.EnumerateObject())if(!names.Add(property.Name))throw new InvalidOperationException("Повтор поля манифеста.");
// A missing field throws from GetProperty, and a non-string value throws from GetString;
// CheckAsync reports either as a failed update.
var version=root.GetProperty("version_name").GetString()!;
var url=root.GetProperty("download_url").GetString()!;
var hash=root.GetProperty("sha256").GetString()!;
var size=root.GetProperty("size").GetInt64();
var changes=root.GetProperty("changes").GetString()!;
var parsedUrl=ValidateUrl(url);
// Hashes must be 64 lowercase hex digits, matching VerifyAsync's lowered output. Version, url and
// hash may not contain line breaks because Canonical joins fields with newlines, and a break would
// shift field boundaries; changes comes last, so it may contain them.
if(root.GetProperty("platform").GetString()!="windows-x64"||!Version.TryParse(version,out var parsedVersion)||hash.Length!=64||hash.Any(c=>c is not((>= '0' and <= '9')or(>= 'a' and <= 'f')))||size<=0||size>MaxSize||changes.Length>10000||(new[]{version,url,hash}).Any(s=>s.Contains('\n')||s.Contains('\r')))
throw new InvalidOperationException("Некорректный манифест Windows.");
// The signature covers the raw url string, not the parsed Uri.
var canonical=Canonical(version,url,hash,size,changes);
using var rsa=RSA.Create();rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey),out _);
// Verifies an RSA PKCS#1 v1.5 SHA-256 signature over the canonical bytes; a missing signature
// field throws.
if(!rsa.VerifyData(canonical,Convert.FromBase64String(root.GetProperty("signature").GetString()!),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))
throw new InvalidOperationException("Подпись обновления не прошла проверку.");
return new Release(parsedVersion,parsedUrl,hash,size,changes);
}
/// <summary>
/// Version 1.2.3 with size 1048576 yields
/// "windows-x64\n1.2.3\n&lt;url&gt;\n&lt;hash&gt;\n1048576\n&lt;changes&gt;". The invariant culture
/// keeps digits free of locale separators.
/// </summary>
internal static byte[] Canonical(string version,string url,string hash,long size,string changes)
=>Encoding.UTF8.GetBytes($"windows-x64\n{version}\n{url}\n{hash}\n{size.ToString(System.Globalization.CultureInfo.InvariantCulture)}\n{changes}");
internal static async Task VerifyAsync(string path,Release release)
{
await using var file=File.OpenRead(path);
// The length is checked first, so a wrong-sized file is rejected before hashing.
if(file.Length!=release.Size||Convert.ToHexString(await SHA256.HashDataAsync(file)).ToLowerInvariant()!=release.Sha256)
throw new InvalidOperationException("Размер или SHA-256 обновления не совпал. Установка отменена.");
}
/// <summary>
/// Every entry is validated before anything is written.
/// </summary>
internal static void Extract(string archive,string destination)
{
using var zip=ZipFile.OpenRead(archive);
// The trailing separator makes a sibling such as "app2" fail the prefix test against "app".
var parent=Path.GetFullPath(destination)+Path.DirectorySeparatorChar;
var destinations=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
long total=0;
if(zip.Entries.Count>5000)throw new InvalidOperationException("Слишком много файлов обновления.");
foreach(var entry in zip.Entries)
{
var normalized=entry.FullName.Replace('/','\\');
var target=Path.GetFullPath(Path.Combine(destination,normalized));
// Rejects colons, "." and ".." segments, and names ending in a space or dot, which Windows trims
// so two names could reach one file. Also rejects Unix symlink modes (0xA000) and targets that
// differ only in case.
if(!target.StartsWith(parent,StringComparison.OrdinalIgnoreCase)||normalized.Contains(':')||normalized.Split('\\').Any(p=>p is "."or ".."||p.EndsWith(' ')||p.EndsWith('.'))||(entry.ExternalAttributes>>16&0xF000)==0xA000||!destinations.Add(target))throw new InvalidOperationException("Небезопасный путь в обновлении.");
// checked turns an overflowing total into an OverflowException; declared uncompressed sizes may
// total at most 2 GiB.
total=checked(total+entry.Length);if(total>2L*1024*1024*1024)throw new InvalidOperationException("Слишком большой архив обновления.");
}
// Both files must sit at the archive root with exact-case names.
if(!zip.Entries.Any(e=>e.FullName=="QuareVex.exe")||!zip.Entries.Any(e=>e.FullName=="QuareVex.dll"))
throw new InvalidOperationException("В обновлении отсутствует приложение.");
if(Directory.Exists(destination))throw new InvalidOperationException("Каталог обновления уже существует.");
ZipFile.ExtractToDirectory(archive,destination);
}
internal static void VerifyExtractedVersion(string directory,Version expected)
{
Version Normalized(Version value)=>new(value.Major,value.Minor,Math.Max(0,value.Build),Math.Max(0,value.Revision));
var actual=AssemblyName.GetAssemblyName(Path.Combine(directory,"QuareVex.dll")).Version;
if(actual is null||Normalized(actual)!=Normalized(expected))
throw new InvalidOperationException("Версия приложения не совпала с подписанным манифестом.");
}
// Mutable deployments retain the old tree until this helper starts the new executable.
internal static string InstallerScript(string destination,string target,string working,int parentId,long parentStartTicks,string? shortcutPath=null,bool showErrors=true)
{
// Doubles single quotes for PowerShell: a'b becomes 'a''b'.
static string Literal(string text)=>"'"+text.Replace("'","''")+"'";
// AppContext.BaseDirectory ends with a separator; trimming it lets ".incoming-" and ".previous-"
// form sibling directory names.
target=Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
if(Directory.GetParent(target)is not{}||!File.Exists(Path.Combine(target,"QuareVex.exe")))throw new InvalidOperationException("Не удалось определить каталог установленного приложения.");
var token=Path.GetFileName(working);
// The token must be a 32-digit hex GUID, which keeps the sibling names and launch argument
// predictable.
if(!Guid.TryParseExact(token,"N",out _))throw new InvalidOperationException("Некорректный каталог обновления.");
var shortcut=shortcutPath==null?"(Join-Path ([Environment]::GetFolderPath('Programs')) 'QuareVex.lnk')":Literal(shortcutPath);
// The script aborts if any sibling exists, copies the staged tree beside the target, and waits up
// to 60 s only for a process whose ID and start ticks both match. It swaps directories, starts the
// new exe, and polls every 200 ms for up to 30 s for the ready file, stopping early if the child
// exits, then refreshes the shortcut. On failure it restores the backup and restarts the old exe
// if the swap happened, and always logs the error. On success the backup stays.
return $$"""
$ErrorActionPreference = 'Stop'
$target = {{Literal(target)}}
$incoming = {{Literal(target+".incoming-"+token)}}
$backup = {{Literal(target+".previous-"+token)}}
$failed = {{Literal(target+".failed-"+token)}}
$ready = {{Literal(Path.Combine(working,"ready"))}}
$swapped = $false
$child = $null
try {
    if ((Test-Path -LiteralPath $incoming) -or (Test-Path -LiteralPath $backup) -or (Test-Path -LiteralPath $failed)) { throw 'Update destination already exists' }
    # Stage on the same volume, then exchange whole directories. No recursive deletion.
    Copy-Item -LiteralPath {{Literal(destination)}} -Destination $incoming -Recurse -ErrorAction Stop
    $parent = Get-Process -Id {{parentId}} -ErrorAction SilentlyContinue
    if ($parent -and $parent.StartTime.ToUniversalTime().Ticks -eq {{parentStartTicks}}) {
        if (-not $parent.WaitForExit(60000)) { throw 'QuareVex did not exit' }
    }
    Move-Item -LiteralPath $target -Destination $backup -ErrorAction Stop
    $swapped = $true
    Move-Item -LiteralPath $incoming -Destination $target -ErrorAction Stop
    $exe = Join-Path $target 'QuareVex.exe'
    $child = Start-Process -FilePath $exe -WorkingDirectory $target -ArgumentList '--update-ready',{{Literal(token)}} -PassThru
    $deadline = [DateTime]::UtcNow.AddSeconds(30)
    while (-not (Test-Path -LiteralPath $ready) -and [DateTime]::UtcNow -lt $deadline -and -not $child.HasExited) { Start-Sleep -Milliseconds 200 }
    if (-not (Test-Path -LiteralPath $ready)) { throw 'New version did not become ready' }
    $shell = New-Object -ComObject WScript.Shell
    $shortcut = $shell.CreateShortcut({{shortcut}})
    $shortcut.TargetPath = $exe
    $shortcut.WorkingDirectory = $target
    $shortcut.IconLocation = $exe
    $shortcut.Save()
} catch {
    $failure = $_.Exception.Message
    # Only a child started by this helper is eligible for termination.
    if ($child -and -not $child.HasExited) { $child.Kill(); $child.WaitForExit(5000) | Out-Null }
    if ($swapped -and (Test-Path -LiteralPath $backup)) {
        if (Test-Path -LiteralPath $target) { Move-Item -LiteralPath $target -Destination $failed -ErrorAction Stop }
        Move-Item -LiteralPath $backup -Destination $target -ErrorAction Stop
        Start-Process -FilePath (Join-Path $target 'QuareVex.exe') -WorkingDirectory $target
    }
    $failure | Set-Content -LiteralPath {{Literal(Path.Combine(working,"install-error.txt"))}} -Encoding UTF8
    {{(showErrors?"Add-Type -AssemblyName PresentationFramework\n    [Windows.MessageBox]::Show('Обновление не завершено. Предыдущая версия сохранена. Если окно не открылось, запустите QuareVex прежним способом.', 'QuareVex') | Out-Null":"Write-Output $failure")}}
    exit 1
}
""";
}
internal static void LaunchInstaller(string destination,string working)
{
using var current=Process.GetCurrentProcess();
var script=Path.Combine(working,"install.ps1");
// The BOM makes Windows PowerShell read the script as UTF-8 instead of the ANSI code page, keeping
// the Cyrillic message intact.
File.WriteAllText(script,
InstallerScript(destination,AppContext.BaseDirectory,working,current.Id,current.StartTime.ToUniversalTime().Ticks,showErrors:true),
new UTF8Encoding(true));
// A full System32 path avoids PATH lookup; UseShellExecute must be false for ArgumentList.
var start=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell","v1.0","powershell.exe")){UseShellExecute=false,CreateNoWindow=true};
// ArgumentList quotes each value separately, so spaces in the script path stay intact.
foreach(var argument in new[]{"-NoProfile","-NonInteractive","-ExecutionPolicy","Bypass","-File",script})start.ArgumentList.Add(argument);
// Disposing the Process object releases only the handle; the script keeps running after shutdown.
using var process=Process.Start(start)??throw new InvalidOperationException("Не удалось запустить установку.");
}

/// <summary>
/// Url is already validated, Sha256 is lowercase hex, and Size is between 1 byte and MaxSize.
/// </summary>
internal sealed record Release(Version Version,Uri Url,string Sha256,long Size,string Changes);
}
