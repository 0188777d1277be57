using System.Diagnostics;

namespace Shared.Client.DeviceClaims.Implementations
{
    /// <summary>
    /// Runs ".sh" device scripts with /bin/sh, so a saved script needs no execute permission.
    /// </summary>
    public class ShellScriptExtensionHandler : ScriptExtensionHandler
    {
        public ShellScriptExtensionHandler() : base(".sh")
        {
        }

        public override ProcessStartInfo CreateProcessInfo(string filePath, string args)
        {
            var startInfo = new ProcessStartInfo("/bin/sh") { ArgumentList = { filePath } };
            foreach (var arg in (args ?? "").Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
            {
                startInfo.ArgumentList.Add(arg);
            }

            return startInfo;
        }
    }
}
