/*
 * Runs a one-pass end-to-end test of the update chain once the WPF dispatcher is idle. Start picks
 * the branch from the marker file. Go checks for an update, records it, installs it if a newer
 * release exists, and writes key=value reports into the data folder. Every branch ends in
 * Program.Quit, so the process exits after one pass.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace ClearDesk
{
    // v2.2.9: ATJAUNOŠANAS PĀRBAUDE. Ja "e2e-ran.txt" vēl NAV, šī ir pirmā palaišana.
    // Tad procedūra to ieraksta un pārbauda visu atjaunināšanas ķēdi. Rezultātu tā
    // raksta "e2e-done.txt", bet pēc sekmīgas instalēšanas raksta "e2e-handover.txt".
    // Ja marķieris jau ir, šī ir palaišana pēc atjaunināšanas. Tad "e2e-done.txt"
    // saņem instalētāja rezultātu.
    internal static class UpdateE2E
    {
        private static string Data { get { return Program.Data; } }
        private static void Done(string text)
        {
            // UTF8Encoding(false) writes no byte-order mark, so the report begins directly with
            // its first key.
            File.WriteAllText(Path.Combine(Data, "e2e-done.txt"), text, new UTF8Encoding(false));
        }
        internal static void Start()
        {
            string marker = Path.Combine(Data, "e2e-ran.txt");
            // ApplicationIdle priority runs the test only after the dispatcher has cleared
            // higher-priority startup work.
            Program.App.Dispatcher.BeginInvoke(new Action(delegate
            {
                if (File.Exists(marker))
                {
                    // otrās palaišanas posms — pēc atjaunināšanas
                    string installResult = File.Exists(UpdateApplier.ResultPath(Data)) ? File.ReadAllText(UpdateApplier.ResultPath(Data)) : "";
                    Done("phase=after\nversion=2.2.9\nresult=" + installResult + "\n");
                    Program.Quit();
                    return;
                }
                // The marker is written before Go runs. Any later launch, including one started by
                // the installer, then takes the after-update branch.
                File.WriteAllText(marker, DateTime.Now.ToString("o"));
                Go();
            }), DispatcherPriority.ApplicationIdle);
        }
        /// <summary>
        /// This method is async void, so Start cannot await it. The catch block is the only place
        /// its failures are reported.
        /// </summary>
        private static async void Go()
        {
            try
            {
                UpdateCheckResult r = await UpdateService.CheckAsync();
                UpdateService.Record(r);
                string head = "version=2.2.9\nnewer=" + r.Newer + "\nlatest=" +
                    (r.Manifest == null ? "" : r.Manifest.Latest) + "\nerror=" + r.Error +
                    "\nlog=" + string.Join(" | ", r.Log) +
                    "\nredirect=" + Program.S.UpdateRedirect + "\n";
                if (!r.Newer) { Done("phase=check-only\n" + head); Program.Quit(); return; }
                // Progress reports are discarded and the install cannot be cancelled.
                string installError = await UpdateService.InstallAsync(r.Manifest, new Action<string, double>((s, p) => { }), CancellationToken.None);
                if (installError != null) { Done("phase=install-failed\n" + head + "install-error=" + installError + "\n"); Program.Quit(); return; }
                // Success writes the handover file, not e2e-done.txt. The run after the update
                // fills in that file.
                File.WriteAllText(Path.Combine(Data, "e2e-handover.txt"), head);
                Program.Quit();
            }
            catch (Exception ex)
            {
                // Exception.ToString adds the type and stack trace to the report.
                Done("phase=exception\n" + ex + "\n");
                Program.Quit();
            }
        }
    }
}
