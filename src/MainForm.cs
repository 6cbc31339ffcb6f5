using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Ralnevio.TricepsSetupManager
{
    /// <summary>
    /// Offers every job of DbManager. The instance is chosen as SERVER\INSTANCE.
    /// </summary>
    class MainForm : Form
    {
        ComboBox instance = new ComboBox { Width = 250 };
        CheckBox localOnly = new CheckBox { Text = "Local only" };
        TextBox folder = new TextBox { Width = 250, Text = Application.StartupPath };
        TextBox promoCode = new TextBox();
        CheckBox useRalnevioServer = new CheckBox { Text = "Ralnevio demo server", AutoSize = true };
        TextBox dbSuffix = new TextBox { Width = 40 };
        TextBox log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Width = 640, Height = 220 };
        FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill };

        public MainForm()
        {
            Text = "Triceps setup manager";
            Width = 680;
            Height = 420;
            // Find runs on the UI thread because it refills the combo box, unlike the jobs that
            // start their own thread.
            Row(new Label { Text = "Instance" }, instance, localOnly, Button("Find", () => Run(Find)));
            Row(Button("Set TCP port 1433", SetTcpPort));
            Row(new Label { Text = "Triceps.bak folder" }, folder, new Label { Text = "Promo code" }, promoCode);
            Row(Button("Restore database", RestoreDb));
            Row(useRalnevioServer, new Label { Text = "Database suffix" }, dbSuffix, Button("Write storages.xml", () => Run(WriteStoragesXml)));
            Row(log);
            Controls.Add(panel);
        }

        /// <summary>
        /// The part of the chosen entry after its backslash.
        /// </summary>
        string InstanceName
        {
            // "HOST\TRICEPS" gives "TRICEPS". Text without a backslash is returned whole, and
            // empty text gives an empty name.
            get { return instance.Text.Split('\\').Last(); }
        }

        string Find()
        {
            string[] servers = DbManager.SearchSqlInstans(localOnly.Checked).ToArray();
            instance.Items.Clear();
            instance.Items.AddRange(servers);
            // Selecting the first hit gives InstanceName a value without a further click.
            if (servers.Length > 0) instance.SelectedIndex = 0;
            return servers.Length > 0 ? String.Join(Environment.NewLine, servers) : "No TRICEPS instance found";
        }

        // The controls are read here on the UI thread; the job itself runs on a worker thread,
        // because DbManager marshals its message boxes back through window.Invoke.
        void SetTcpPort()
        {
            string name = InstanceName;
            // A new Thread is a foreground thread, so closing the form leaves the process running
            // until the job returns.
            new Thread(() => Run(() => { string result; DbManager.SetTcpPort(this, name, out result); return result; })).Start();
        }

        void RestoreDb()
        {
            // As in SetTcpPort, the controls are read before the thread starts.
            string name = InstanceName, rootPath = folder.Text, code = promoCode.Text;
            new Thread(() => Run(() => { string message; DbManager.RestoreDb(this, rootPath, name, code, out message); return message; })).Start();
        }

        string WriteStoragesXml()
        {
            DbManager.WriteStoragesXml(this, instance.Text, useRalnevioServer.Checked, dbSuffix.Text);
            return "storages.xml: " + Path.Combine(DbManager.MachineSettingsPath, "storages.xml");
        }

        void Row(params Control[] controls)
        {
            panel.Controls.AddRange(controls);
            // The flow break after the last control ends the row. A call with no controls would
            // throw here.
            panel.SetFlowBreak(controls.Last(), true);
        }

        Button Button(string text, Action click)
        {
            Button button = new Button { Text = text, AutoSize = true };
            button.Click += (sender, e) => click();
            return button;
        }

        /// <summary>
        /// Runs a job and writes its outcome, or the exception it threw, to the log.
        /// </summary>
        void Run(Func<string> job)
        {
            string outcome;
            // Every exception is caught, because one left unhandled on a worker thread ends the
            // whole process.
            try { outcome = job(); }
            catch (Exception ex) { outcome = ex.ToString(); }
            Log(outcome);
        }

        void Log(string text)
        {
            // BeginInvoke queues the append on the UI thread without waiting, so a worker never
            // blocks on the form.
            if (InvokeRequired) BeginInvoke((Action)(() => Log(text)));
            else log.AppendText(text + Environment.NewLine);
        }
    }
}
