/*
 * Entry point: a named mutex allows one running copy per machine, then WinForms starts the main
 * form.
 */
using MelvaVan.Win.Services;

namespace MelvaVan.Win
{
    internal static class Program
    {
        /// <summary>
        /// The Global prefix shares the mutex across all user sessions.
        /// </summary>
        private const string MutexName = "Global\\MelvaVan.Win.SingleInstance";

        [STAThread]
        static void Main()
        {

            // The using declaration keeps the mutex until Main returns after the form closes.
            using var mutex = new Mutex(true, MutexName, out bool createdNew);
            if (!createdNew)
            {
                MessageBox.Show("MelvaVan is already running.", "MelvaVan",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm());
        }
    }
}
