using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace ClearDesk
{
    // Tests: the opt-in for a TranslucentTB whose files differ from the factory copy. It passes only
    // when the user allowed it and the signature is valid; the shipped component verifies as is.
    internal static class V224Tests
    {
        // Pure rules, on a temporary folder whose TranslucentTB.exe does not match its manifest.
        internal static void Rules(Action<bool, string> check)
        {
            string dir = Path.Combine(Path.GetTempPath(), "cd224-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            var hook = TaskbarComponent.SignatureOk;
            try
            {
                File.WriteAllText(Path.Combine(dir, "TranslucentTB.exe"), "repacked");
                File.WriteAllText(Path.Combine(dir, "verified.sha256"), new string('0', 64) + "  TranslucentTB.exe\r\n");
                string note;
                var strict = TaskbarComponent.Ensure(dir, null, null, false, null, out note);
                check(strict.State == ComponentState.Mismatch && !strict.UnverifiedAllowed,
                    "2.2.4 unverified TranslucentTB: refused while the option is off");
                TaskbarComponent.SignatureOk = (exe, signer) => false;
                var unsigned = TaskbarComponent.Ensure(dir, null, null, true, null, out note);
                check(unsigned.State == ComponentState.Mismatch && !unsigned.UnverifiedAllowed,
                    "2.2.4 unverified TranslucentTB: a file without a valid signature is refused even with the option on");
                TaskbarComponent.SignatureOk = (exe, signer) => true;
                var allowed = TaskbarComponent.Ensure(dir, null, null, true, null, out note);
                check(allowed.Ok && allowed.UnverifiedAllowed && note != null,
                    "2.2.4 unverified TranslucentTB: a signed file is let through with the option on, and says so");
            }
            finally { TaskbarComponent.SignatureOk = hook; try { Directory.Delete(dir, true); } catch { } }
        }

        // Live: the component shipped beside ClearDesk.exe verifies against the compiled-in manifest.
        internal static async Task Run(Action<bool, string> check)
        {
            await Task.Yield();
            var shipped = TaskbarComponent.Verify(Path.Combine(Program.Base, "taskbar"), ComponentPack.Current);
            check(shipped.Ok && !shipped.UnverifiedAllowed, "2.2.4 shipped taskbar component verifies without the opt-in (" + shipped.Text + ")");
        }
    }
}
