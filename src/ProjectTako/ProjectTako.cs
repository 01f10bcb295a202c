/*
 * A Windows Forms window that lets the user pick one running process from a drop-down list,
 * showing each entry by its main window title and copying the chosen one's title into the form's
 * caption. The Settings object is loaded in the constructor to restore the window position, the
 * auto-select flag and the opacity. Each control change writes back into that same object, which
 * is saved once, when the form closes. The list is refilled from Processes each time the drop-down
 * opens. At start-up, if auto-select is on, the first process for which ProcessIsLoggedIn returns
 * true is selected.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ProjectTako
{
    public class ProjectTako : Form
    {
        private Processes processes = new Processes();
        private Settings settings = new Settings();
        private ComboBox comboBox1;
        private CheckBox checkBox1;
        private TrackBar trackBar1;

        public ProjectTako()
        {
            InitializeComponent();

            settings.Load();
            this.Location = settings.StartLocation;
            this.checkBox1.Checked = settings.AutoSelect;
            // The bar accepts only 10–100, so a stored level outside that range makes this
            // assignment throw. Any value other than the designer's 100 fires ValueChanged, which
            // sets the opacity; at 100 the default opacity of 1.0 already matches.
            this.trackBar1.Value = settings.TransparencyLevel;

            ListPols();
            if (settings.AutoSelect)
                this.comboBox1.SelectedItem = this.comboBox1.Items.Cast<Process>().FirstOrDefault(processes.ProcessIsLoggedIn);
        }

        private void ListPols()
        {
            this.comboBox1.Items.Clear();
            this.comboBox1.Items.AddRange(processes.GetPols());
        }

        private void comboBox1_DropDown(object sender, EventArgs e)
        {
            ListPols();
        }

        private void comboBox1_Format(object sender, ListControlConvertEventArgs e)
        {
            e.Value = processes.MainWindowTitle((Process)e.ListItem);
        }

        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.comboBox1.SelectedItem != null)
                this.Text = processes.MainWindowTitle((Process)this.comboBox1.SelectedItem);
        }

        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            settings.AutoSelect = this.checkBox1.Checked;
        }

        private void trackBar1_ValueChanged(object sender, EventArgs e)
        {
            settings.TransparencyLevel = this.trackBar1.Value;
            // Dividing by 100.0 keeps the result fractional: a level of 70 gives 0.7, where
            // integer division would give 0.
            this.Opacity = settings.TransparencyLevel / 100.0;
        }

        private void ProjectTako_FormClosing(object sender, FormClosingEventArgs e)
        {
            settings.StartLocation = this.Location;
            settings.Save();
        }

        private void InitializeComponent()
        {
            this.comboBox1 = new ComboBox();
            this.checkBox1 = new CheckBox();
            this.trackBar1 = new TrackBar();
            ((ISupportInitialize)(this.trackBar1)).BeginInit();
            this.SuspendLayout();
            // 
            // comboBox1
            // 
            this.comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Location = new Point(12, 12);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new Size(198, 21);
            this.comboBox1.TabIndex = 0;
            this.comboBox1.DropDown += new EventHandler(this.comboBox1_DropDown);
            this.comboBox1.Format += new ListControlConvertEventHandler(this.comboBox1_Format);
            this.comboBox1.SelectedIndexChanged += new EventHandler(this.comboBox1_SelectedIndexChanged);
            // 
            // checkBox1
            // 
            this.checkBox1.Location = new Point(12, 39);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new Size(198, 17);
            this.checkBox1.TabIndex = 1;
            this.checkBox1.Text = "Auto-select a logged-in client";
            this.checkBox1.CheckedChanged += new EventHandler(this.checkBox1_CheckedChanged);
            // 
            // trackBar1
            // 
            this.trackBar1.Location = new Point(12, 62);
            this.trackBar1.Maximum = 100;
            this.trackBar1.Minimum = 10;
            this.trackBar1.Name = "trackBar1";
            this.trackBar1.Size = new Size(198, 45);
            this.trackBar1.TabIndex = 2;
            this.trackBar1.TickFrequency = 10;
            this.trackBar1.Value = 100;
            this.trackBar1.ValueChanged += new EventHandler(this.trackBar1_ValueChanged);
            // 
            // ProjectTako
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(222, 110);
            this.Controls.Add(this.comboBox1);
            this.Controls.Add(this.checkBox1);
            this.Controls.Add(this.trackBar1);
            this.MaximizeBox = false;
            this.Name = "ProjectTako";
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "Project Tako";
            this.FormClosing += new FormClosingEventHandler(this.ProjectTako_FormClosing);
            ((ISupportInitialize)(this.trackBar1)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
