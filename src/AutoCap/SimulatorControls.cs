/*
 * A small window for tuning a TestHardware simulator while it runs. Each numeric box writes its
 * value into the matching simulator property as soon as it changes. Antenna frequency flows only
 * the other way: a 100 ms timer refreshes it while the window is shown. The TX box gates
 * transmitter power, so the simulator sees 0 W whenever TX is unchecked.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace NORMETO.AutoCap {
    public class SimulatorControls : Form {
        /// <summary>
        /// Shared with the caller that built the form, so edits made here change that simulator
        /// directly.
        /// </summary>
        TestHardware m_Simulator;
        private Timer m_Timer;


        /// <summary>
        /// Handlers are wired in InitializeComponent, so each assignment below that changes a box
        /// fires its handler and writes the value back. Because cbTX starts unchecked, a nonzero
        /// CarrierPower copied in here is written back as 0. A simulator value outside a box's
        /// Minimum to Maximum range makes the assignment throw.
        /// </summary>
        public SimulatorControls(TestHardware sim) {
            this.InitializeComponent();
            this.m_Simulator = sim;
            this.numAntennaFrequency.Value =
                this.m_Simulator.AntennaFrequency;
            this.numAntennaBandwidth.Value =
                this.m_Simulator.AntennaBandwidth;
            this.numAntennaBandwidthEdgeSWR.Value =
                this.m_Simulator.AntennaEdgeSWR;
            this.numMotorRate.Value = this.m_Simulator.HzPerCycle;
            this.numTransmitterFrequency.Value =
                this.m_Simulator.CarrierFrequency;
            this.numTransmitterPower.Value =
                this.m_Simulator.CarrierPower;
            this.numAntennaCenter.Value =
                this.m_Simulator.AntennaCenterFrequency;

            // This is a Windows Forms timer, so ticks run on the UI thread and can touch the
            // controls directly.
            this.m_Timer = new Timer {
                Interval = 100
            };
            this.m_Timer.Tick += this.m_Timer_Tick;
        }

        /// <summary>
        /// Copies the simulator's current antenna frequency for display only; that box has no
        /// change handler.
        /// </summary>
        private void m_Timer_Tick(object sender, EventArgs e) {
            this.numAntennaFrequency.Value =
                this.m_Simulator.AntennaFrequency;
        }

        /// <summary>
        /// The timer runs only from when the window is first shown until it closes.
        /// </summary>
        protected override void OnShown(EventArgs e) {
            this.m_Timer.Enabled = true;
            base.OnShown(e);
        }

        protected override void OnClosing(CancelEventArgs e) {
            this.m_Timer.Enabled = false;
            base.OnClosing(e);
        }

        private void numAntennaBandwidth_ValueChanged(object sender,
            EventArgs e)
        {
            this.m_Simulator.AntennaBandwidth =
                this.numAntennaBandwidth.Value;
        }

        private void numAntennaBandwidthEdgeSWR_ValueChanged(object sender,
            EventArgs e)
        {
            this.m_Simulator.AntennaEdgeSWR =
                this.numAntennaBandwidthEdgeSWR.Value;
        }

        private void numMotorRate_ValueChanged(object sender,
            EventArgs e)
        {
            this.m_Simulator.HzPerCycle = this.numMotorRate.Value;
        }

        private void numTransmitterFrequency_ValueChanged(object sender,
            EventArgs e)
        {
            this.m_Simulator.CarrierFrequency =
                this.numTransmitterFrequency.Value;
        }

        /// <summary>
        /// Shared logic with cbTX_CheckedChanged, so both paths apply the same gate: 0 W when TX is
        /// unchecked.
        /// </summary>
        private void TransmitterPowerChanged(object sender,
            EventArgs e)
        {
            this.m_Simulator.CarrierPower = this.cbTX.Checked ?
                this.numTransmitterPower.Value : 0m;
        }

        private void cbTX_CheckedChanged(object sender, EventArgs e) {
            this.m_Simulator.CarrierPower = this.cbTX.Checked ?
                this.numTransmitterPower.Value : 0m;
        }

        private void numAntennaCenterChanged(object sender,
            EventArgs e)
        {
            this.m_Simulator.AntennaCenterFrequency =
                this.numAntennaCenter.Value;
        }






        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">
        /// true if managed resources should be disposed; otherwise, false.
        /// </param>
        protected override void Dispose(bool disposing) {
            if (disposing && (this.components != null)) {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources
                = new System.ComponentModel.ComponentResourceManager(
                    typeof(SimulatorControls));
            this.label1 = new System.Windows.Forms.Label();
            this.numAntennaFrequency =
                new System.Windows.Forms.NumericUpDown();
            this.numAntennaBandwidth =
                new System.Windows.Forms.NumericUpDown();
            this.label2 = new System.Windows.Forms.Label();
            this.numAntennaBandwidthEdgeSWR =
                new System.Windows.Forms.NumericUpDown();
            this.label3 = new System.Windows.Forms.Label();
            this.numTransmitterFrequency =
                new System.Windows.Forms.NumericUpDown();
            this.label4 = new System.Windows.Forms.Label();
            this.numMotorRate =
                new System.Windows.Forms.NumericUpDown();
            this.label5 = new System.Windows.Forms.Label();
            this.numTransmitterPower =
                new System.Windows.Forms.NumericUpDown();
            this.label6 = new System.Windows.Forms.Label();
            this.cbTX = new System.Windows.Forms.CheckBox();
            this.numAntennaCenter =
                new System.Windows.Forms.NumericUpDown();
            this.label7 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)
                (this.numAntennaFrequency)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)
                (this.numAntennaBandwidth)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)
                (this.numAntennaBandwidthEdgeSWR)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)
                (this.numTransmitterFrequency)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)
                (this.numMotorRate)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)
                (this.numTransmitterPower)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)
                (this.numAntennaCenter)).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 33);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(122, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Antenna Frequency (Hz)";
            // 
            // numAntennaFrequency
            // 
            this.numAntennaFrequency.Location = new System.Drawing.Point(224, 31);
            this.numAntennaFrequency.Maximum = new decimal(new int[] {
            100000000,
            0,
            0,
            0});
            this.numAntennaFrequency.Name = "numAntennaFrequency";
            this.numAntennaFrequency.Size = new System.Drawing.Size(120, 20);
            this.numAntennaFrequency.TabIndex = 1;
            this.numAntennaFrequency.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // numAntennaBandwidth
            // 
            this.numAntennaBandwidth.Location = new System.Drawing.Point(224, 57);
            this.numAntennaBandwidth.Maximum = new decimal(new int[] {
            1000000,
            0,
            0,
            0});
            this.numAntennaBandwidth.Name = "numAntennaBandwidth";
            this.numAntennaBandwidth.Size = new System.Drawing.Size(120, 20);
            this.numAntennaBandwidth.TabIndex = 3;
            this.numAntennaBandwidth.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.numAntennaBandwidth.ValueChanged += new System.EventHandler(this.numAntennaBandwidth_ValueChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 59);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(122, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Antenna Bandwidth (Hz)";
            // 
            // numAntennaBandwidthEdgeSWR
            // 
            this.numAntennaBandwidthEdgeSWR.Location = new System.Drawing.Point(224, 83);
            this.numAntennaBandwidthEdgeSWR.Maximum = new decimal(new int[] {
            20,
            0,
            0,
            0});
            this.numAntennaBandwidthEdgeSWR.Minimum = new decimal(new int[] {
            2,
            0,
            0,
            0});
            this.numAntennaBandwidthEdgeSWR.Name = "numAntennaBandwidthEdgeSWR";
            this.numAntennaBandwidthEdgeSWR.Size = new System.Drawing.Size(120, 20);
            this.numAntennaBandwidthEdgeSWR.TabIndex = 5;
            this.numAntennaBandwidthEdgeSWR.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.numAntennaBandwidthEdgeSWR.Value = new decimal(new int[] {
            2,
            0,
            0,
            0});
            this.numAntennaBandwidthEdgeSWR.ValueChanged += new System.EventHandler(this.numAntennaBandwidthEdgeSWR_ValueChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 85);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(157, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "Antenna Bandwidth Edge SWR";
            // 
            // numTransmitterFrequency
            // 
            this.numTransmitterFrequency.Increment = new decimal(new int[] {
            100,
            0,
            0,
            0});
            this.numTransmitterFrequency.Location = new System.Drawing.Point(224, 135);
            this.numTransmitterFrequency.Maximum = new decimal(new int[] {
            100000000,
            0,
            0,
            0});
            this.numTransmitterFrequency.Name = "numTransmitterFrequency";
            this.numTransmitterFrequency.Size = new System.Drawing.Size(120, 20);
            this.numTransmitterFrequency.TabIndex = 7;
            this.numTransmitterFrequency.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.numTransmitterFrequency.ValueChanged += new System.EventHandler(this.numTransmitterFrequency_ValueChanged);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(12, 137);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(134, 13);
            this.label4.TabIndex = 6;
            this.label4.Text = "Transmitter Frequency (Hz)";
            // 
            // numMotorRate
            // 
            this.numMotorRate.Location = new System.Drawing.Point(224, 109);
            this.numMotorRate.Maximum = new decimal(new int[] {
            10000,
            0,
            0,
            0});
            this.numMotorRate.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numMotorRate.Name = "numMotorRate";
            this.numMotorRate.Size = new System.Drawing.Size(120, 20);
            this.numMotorRate.TabIndex = 9;
            this.numMotorRate.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.numMotorRate.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numMotorRate.ValueChanged += new System.EventHandler(this.numMotorRate_ValueChanged);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(12, 111);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(112, 13);
            this.label5.TabIndex = 8;
            this.label5.Text = "Motor Rate (Hz/cycle)";
            // 
            // numTransmitterPower
            // 
            this.numTransmitterPower.Location = new System.Drawing.Point(224, 161);
            this.numTransmitterPower.Maximum = new decimal(new int[] {
            1500,
            0,
            0,
            0});
            this.numTransmitterPower.Name = "numTransmitterPower";
            this.numTransmitterPower.Size = new System.Drawing.Size(120, 20);
            this.numTransmitterPower.TabIndex = 11;
            this.numTransmitterPower.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.numTransmitterPower.ValueChanged += new System.EventHandler(this.TransmitterPowerChanged);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(12, 163);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(112, 13);
            this.label6.TabIndex = 10;
            this.label6.Text = "Transmitter Power (W)";
            // 
            // cbTX
            // 
            this.cbTX.AutoSize = true;
            this.cbTX.Location = new System.Drawing.Point(178, 163);
            this.cbTX.Name = "cbTX";
            this.cbTX.Size = new System.Drawing.Size(40, 17);
            this.cbTX.TabIndex = 12;
            this.cbTX.Text = "TX";
            this.cbTX.UseVisualStyleBackColor = true;
            this.cbTX.CheckedChanged += new System.EventHandler(this.cbTX_CheckedChanged);
            // 
            // numAntennaCenter
            // 
            this.numAntennaCenter.Location = new System.Drawing.Point(224, 5);
            this.numAntennaCenter.Maximum = new decimal(new int[] {
            100000000,
            0,
            0,
            0});
            this.numAntennaCenter.Name = "numericUpDown1";
            this.numAntennaCenter.Size = new System.Drawing.Size(120, 20);
            this.numAntennaCenter.TabIndex = 14;
            this.numAntennaCenter.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.numAntennaCenter.ValueChanged += new System.EventHandler(this.numAntennaCenterChanged);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(12, 7);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(103, 13);
            this.label7.TabIndex = 13;
            this.label7.Text = "Antenna Center (Hz)";
            // 
            // SimulatorControls
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(356, 187);
            this.ControlBox = false;
            this.Controls.Add(this.numAntennaCenter);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.cbTX);
            this.Controls.Add(this.numTransmitterPower);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.numMotorRate);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.numTransmitterFrequency);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.numAntennaBandwidthEdgeSWR);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.numAntennaBandwidth);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.numAntennaFrequency);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SimulatorControls";
            this.Text = "Simulator Controls";
            ((System.ComponentModel.ISupportInitialize)
                (this.numAntennaFrequency)).EndInit();
            ((System.ComponentModel.ISupportInitialize)
                (this.numAntennaBandwidth)).EndInit();
            ((System.ComponentModel.ISupportInitialize)
                (this.numAntennaBandwidthEdgeSWR)).EndInit();
            ((System.ComponentModel.ISupportInitialize)
                (this.numTransmitterFrequency)).EndInit();
            ((System.ComponentModel.ISupportInitialize)
                (this.numMotorRate)).EndInit();
            ((System.ComponentModel.ISupportInitialize)
                (this.numTransmitterPower)).EndInit();
            ((System.ComponentModel.ISupportInitialize)
                (this.numAntennaCenter)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.NumericUpDown numAntennaFrequency;
        private System.Windows.Forms.NumericUpDown numAntennaBandwidth;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.NumericUpDown
            numAntennaBandwidthEdgeSWR;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.NumericUpDown numTransmitterFrequency;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.NumericUpDown numMotorRate;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.NumericUpDown numTransmitterPower;
        private System.Windows.Forms.Label label6;
        /// <summary>
        /// Its checked state decides whether the power box value or 0 is sent to the simulator.
        /// </summary>
        private System.Windows.Forms.CheckBox cbTX;
        private System.Windows.Forms.NumericUpDown numAntennaCenter;
        private System.Windows.Forms.Label label7;
    }
}
