/*
 * A borderless splash window. It requires two arguments, the installed and target versions, and
 * stops running GalsaVel and javaw processes. When the window loads, it runs the controller's
 * three stages in order: putting the updater back as BravaLin.exe, updating the updater itself,
 * and updating GalsaVel.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace BravaLin
{
    public partial class UpdaterSplash : Form
    {
        public String FromVersion
        {
            get; set;
        }

        public String ToVersion
        {
            get; set;
        }

        public UpdaterSplash(string[] args)
        {
            InitializeComponent();
            CenterToScreen();

            // With fewer than two arguments, indexing throws, and the process shows a message and
            // exits with code 1.
            try
            {
                FromVersion = args[0];
                ToVersion = args[1];
            }
            catch (Exception e)
            {
                MessageBox.Show("Already running newest version of GalsaVel!");
                Environment.Exit(1);
            }

            try
            {
                // First() kills only one matching process. When none runs, the exception it throws
                // is ignored.
                Process.GetProcessesByName("GalsaVel").First().Kill();
            }
            catch (Exception e) { }
            try
            {
                Process.GetProcessesByName("javaw").First().Kill();
            }
            catch (Exception e) { }
        }

        private void b_close_Click(object sender, EventArgs e)
        {
            // Ends the process at once, abandoning any download or install still in progress.
            Environment.Exit(1);
        }

        private void on_form_load(object sender, EventArgs e)
        {
            UpdateController uc = new UpdateController(FromVersion, ToVersion, p_progress, t_status);

            // Short-circuits, so Update runs only when both earlier stages return false. A true
            // result means a restart of the updater is already pending.
            if (!uc.ValidateUpdater() && !uc.UpdateAutoUpdate())
            {
                uc.Update();
                this.BringToFront();
                this.Focus();
            }
        }
    }
}
