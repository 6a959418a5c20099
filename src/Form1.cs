/*
 * Windows Forms front end for CogBootloader. Search lists the attached devices, Load HEX picks a
 * file, and Flash runs the whole update synchronously inside the click handler. The combo box
 * index is passed straight through as the device index, and the bootloader's log and progress
 * callbacks write into the info box and the progress bar.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace EvbeBex
{
    public class Form1 : Form
    {
        CogBootloader cbl;

        private IContainer components;
        private Button buttonSearch;
        private ComboBox comboBoxDevices;
        private Button buttonLoadHex;
        private Button buttonFlash;
        private TextBox textBoxHexFile;
        private TextBox textBoxInfo;
        private ProgressBar progressBarDL;
        private Label label1;
        private Label label2;
        private Label label3;
        private Label label4;
        private PictureBox pictureBox1;

        public Form1()
        {
            InitializeComponent();
            // Created after InitializeComponent because its message callback writes into
            // textBoxInfo.
            cbl = new CogBootloader(FormWriteMessage);
        }
        
        /// <summary>
        /// Cancelling the dialog keeps the previously chosen path.
        /// </summary>
        private void buttonLoadHex_Click(object sender, EventArgs e)
        {
            var fileOpen = new OpenFileDialog
            {
                Filter = "HEX Files|*.hex",
                Title = "Open Firmware File"
            };
            if(fileOpen.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            textBoxHexFile.Text = fileOpen.FileName;
        }

        private void buttonSearch_Click(object sender, EventArgs e)
        {
            var devs = cbl.SearchForDongles();
            // Items are added in the order SearchForDongles returns them and the box is not
            // sorted, so each item's index matches its position in CogBootloader's device list.
            comboBoxDevices.Items.Clear();
            foreach (var dev in devs)
            {
                comboBoxDevices.Items.Add(dev);
            }
            if(comboBoxDevices.Items.Count > 0)
            {
                comboBoxDevices.SelectedIndex = 0;
            }
        }

        private void buttonFlash_Click(object sender, EventArgs e)
        {
            // Without a selected device or a chosen file the click does nothing and shows no
            // message.
            if (comboBoxDevices.SelectedIndex != -1 && textBoxHexFile.Text != "") {
                MessageBox.Show("Please do NOT power off device!", "Firmware Update Starting", 
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                var success = cbl.FlashHex(comboBoxDevices.SelectedIndex, textBoxHexFile.Text, FormUpdateBar);
                if (!success)
                {
                    MessageBox.Show("Firmware update failed! Please retry or contact support.", "Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                else
                {
                    MessageBox.Show("Firmware update complete!", "Success",
                                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }
            }
        }

        //Callback to write info to screen, designed to be used with CogBootloader
        public void FormWriteMessage(String newMessage)
        {
            // An empty message adds just a line break, which gives a blank line.
            textBoxInfo.AppendText(newMessage);
            textBoxInfo.AppendText(Environment.NewLine);
        }

        public void FormUpdateBar(int prog)
        {
            // Clamps to the bar's range, which is left at the default 0 to 100, so 150 shows as
            // 100.
            if (prog < progressBarDL.Minimum)
            {
                progressBarDL.Value = progressBarDL.Minimum;
            }
            else if (prog > progressBarDL.Maximum)
            {
                progressBarDL.Value = progressBarDL.Maximum;
            }
            else
            {
                progressBarDL.Value = prog;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The equal minimum and maximum sizes fix the window at 480 by 480.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(Form1));
            this.buttonSearch = new Button();
            this.comboBoxDevices = new ComboBox();
            this.buttonLoadHex = new Button();
            this.buttonFlash = new Button();
            this.textBoxHexFile = new TextBox();
            this.textBoxInfo = new TextBox();
            this.progressBarDL = new ProgressBar();
            this.label1 = new Label();
            this.label2 = new Label();
            this.label3 = new Label();
            this.label4 = new Label();
            this.pictureBox1 = new PictureBox();
            ((ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // buttonSearch
            // 
            this.buttonSearch.Location = new Point(345, 102);
            this.buttonSearch.Name = "buttonSearch";
            this.buttonSearch.Size = new Size(107, 23);
            this.buttonSearch.TabIndex = 0;
            this.buttonSearch.Text = "Search";
            this.buttonSearch.UseVisualStyleBackColor = true;
            this.buttonSearch.Click += new EventHandler(this.buttonSearch_Click);
            // 
            // comboBoxDevices
            // 
            this.comboBoxDevices.FormattingEnabled = true;
            this.comboBoxDevices.Location = new Point(86, 102);
            this.comboBoxDevices.Name = "comboBoxDevices";
            this.comboBoxDevices.Size = new Size(253, 21);
            this.comboBoxDevices.TabIndex = 1;
            // 
            // buttonLoadHex
            // 
            this.buttonLoadHex.Location = new Point(345, 131);
            this.buttonLoadHex.Name = "buttonLoadHex";
            this.buttonLoadHex.Size = new Size(107, 23);
            this.buttonLoadHex.TabIndex = 2;
            this.buttonLoadHex.Text = "Load HEX";
            this.buttonLoadHex.UseVisualStyleBackColor = true;
            this.buttonLoadHex.Click += new EventHandler(this.buttonLoadHex_Click);
            // 
            // buttonFlash
            // 
            this.buttonFlash.Location = new Point(345, 157);
            this.buttonFlash.Name = "buttonFlash";
            this.buttonFlash.Size = new Size(107, 23);
            this.buttonFlash.TabIndex = 4;
            this.buttonFlash.Text = "Flash";
            this.buttonFlash.UseVisualStyleBackColor = true;
            this.buttonFlash.Click += new EventHandler(this.buttonFlash_Click);
            // 
            // textBoxHexFile
            // 
            this.textBoxHexFile.Location = new Point(86, 131);
            this.textBoxHexFile.Name = "textBoxHexFile";
            this.textBoxHexFile.ReadOnly = true;
            this.textBoxHexFile.Size = new Size(253, 20);
            this.textBoxHexFile.TabIndex = 5;
            // 
            // textBoxInfo
            // 
            this.textBoxInfo.Location = new Point(12, 191);
            this.textBoxInfo.MaxLength = 327670;
            this.textBoxInfo.Multiline = true;
            this.textBoxInfo.Name = "textBoxInfo";
            this.textBoxInfo.ScrollBars = ScrollBars.Vertical;
            this.textBoxInfo.Size = new Size(440, 238);
            this.textBoxInfo.TabIndex = 6;
            // 
            // progressBarDL
            // 
            this.progressBarDL.Location = new Point(86, 157);
            this.progressBarDL.Name = "progressBarDL";
            this.progressBarDL.Size = new Size(253, 23);
            this.progressBarDL.TabIndex = 7;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 105);
            this.label1.Name = "label1";
            this.label1.Size = new Size(44, 13);
            this.label1.TabIndex = 8;
            this.label1.Text = "Device:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(12, 134);
            this.label2.Name = "label2";
            this.label2.Size = new Size(48, 13);
            this.label2.TabIndex = 9;
            this.label2.Text = "Hex File:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(12, 162);
            this.label3.Name = "label3";
            this.label3.Size = new Size(51, 13);
            this.label3.TabIndex = 10;
            this.label3.Text = "Progress:";
            // 
            // label4
            // 
            this.label4.Font = new Font("Microsoft Sans Serif", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label4.Location = new Point(12, 9);
            this.label4.Name = "label4";
            this.label4.Size = new Size(281, 81);
            this.label4.TabIndex = 11;
            this.label4.Text = "Warning: Follow directions included with firmware file to avoid bricking your device. Software used under license from Obvodor/SOLVIMEX.";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::EvbeBex.Properties.Resources.rtlogo;
            this.pictureBox1.Location = new Point(299, 9);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(153, 78);
            this.pictureBox1.TabIndex = 12;
            this.pictureBox1.TabStop = false;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = SystemColors.Window;
            this.ClientSize = new Size(464, 441);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.progressBarDL);
            this.Controls.Add(this.textBoxInfo);
            this.Controls.Add(this.textBoxHexFile);
            this.Controls.Add(this.buttonFlash);
            this.Controls.Add(this.buttonLoadHex);
            this.Controls.Add(this.comboBoxDevices);
            this.Controls.Add(this.buttonSearch);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximumSize = new Size(480, 480);
            this.MinimumSize = new Size(480, 480);
            this.Name = "Form1";
            this.Text = "IxveNia Firmware Updater";
            ((ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
