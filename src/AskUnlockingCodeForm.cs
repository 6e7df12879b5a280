/*
 * A modal activation dialog. It fills in a read-only installation ID, a product list and any
 * serial number and unlocking code the caller preset. It then enables its Activate and OK buttons
 * only while the inputs are complete. The Activate button and both links open a web page in the
 * browser. That page's query carries the chosen product index, the installation ID and the serial
 * number.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;



namespace LicenseValidator
{
    public class AskUnlockingCodeForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// These are copied into their text boxes at Load, and nothing here writes edits back.
        /// Edited values live only in the public text boxes.
        /// </summary>
        public string serialNumber = "";
        public string unlockingCode = "";
        /// <summary>
        /// Set only by the two TextChanged handlers. True while the matching box is non-empty.
        /// </summary>
        bool hasSN = false;
        bool hasUC = false;
        public string instanceId;
        public string instanceUC;
     

        /// <summary>
        /// Becomes the initial SelectedIndex at Load. 0 is the placeholder entry, and 1 and 2 are
        /// the two products, so only 0 to 2 fit the list.
        /// </summary>
        public int prodId = 0;


        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button ucCancel_button;
        private System.Windows.Forms.Button ucOK_button;
        public System.Windows.Forms.TextBox textBox_InstallationID;
        private System.Windows.Forms.Label installationID_label;
        public System.Windows.Forms.TextBox textBox_UnlockingCode;
        private System.Windows.Forms.Label insertUnlockingCode_label;
        public System.Windows.Forms.TextBox textBox_SerialNumber;
        private System.Windows.Forms.Label insertSerialNumber_label;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button btnActivate;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.LinkLabel linkActivationHelp;
        public System.Windows.Forms.ComboBox lstProducts;
        private System.Windows.Forms.Label label4;

        private Label label5;
        private LinkLabel linkBuyMoreTime;

       

      

        public AskUnlockingCodeForm()
        {
            this.InitializeComponent();
        }

        private void AskUnlockingCodeForm_Load(object sender, EventArgs e)
        {
            // The number is shown as plain decimal text, and the box is ReadOnly.
            uint installationID = VSDSupport.General.GetHDSerialNumber();
            textBox_InstallationID.Text = installationID.ToString();

            lstProducts.Items.Add("<Please select your product>");

            lstProducts.Items.Add("DranoVia / FXGenerator");
            lstProducts.Items.Add("DranoVia / FXGenerator Online");

            // Setting SelectedIndex raises SelectedIndexChanged. That runs both enable checks
            // before the text boxes are filled.
            lstProducts.SelectedIndex = prodId;

            // A non-empty string raises TextChanged, which sets hasSN or hasUC. An empty string
            // leaves Text unchanged, so no event fires and the flag stays false, which still
            // matches.
            textBox_SerialNumber.Text = serialNumber;
            textBox_UnlockingCode.Text = unlockingCode;

            SetActivateEnabled();
            SetOKEnabled();
        }



     

        private void btnActivate_Click(object sender, EventArgs e)
        {
            int selectedProd = lstProducts.SelectedIndex;

            // Index 0 is the placeholder inserted first at Load.
            if (selectedProd == 0)
            {
                MessageBox.Show("You have not selected a product yet.");
            }
            else
            {
                // The list index itself becomes prodId, so the second product sends prodId=2.
                // EscapeDataString percent-encodes values; a serial "AB 12" is sent as "AB%2012".
                System.Diagnostics.Process.Start("iexplore", "http://www.dormeza.com/showdirector/ivActivation.asp?prodId=" + selectedProd + "&version=8.2.5&installationID=" + Uri.EscapeDataString(textBox_InstallationID.Text) + "&serialNo=" + Uri.EscapeDataString(textBox_SerialNumber.Text));
            }
        }

        private void ucOK_button_Click(object sender, EventArgs e)
        {
            int selectedProd = lstProducts.SelectedIndex;

            // SetOKEnabled keeps this button disabled while the placeholder is selected, so this
            // message only shows if the button is clicked some other way.
            if (selectedProd == 0)
            {
                MessageBox.Show("You have not selected a product yet.");
               
             }
              
        }

        private void textBox_SerialNumber_TextChanged(object sender, EventArgs e)
        {
            // Any character counts, so a serial of only spaces still sets hasSN.
            if (textBox_SerialNumber.Text.Length > 0)
              hasSN = true;
            else
              hasSN = false;

            SetActivateEnabled();
            SetOKEnabled();
        }

        private void textBox_UnlockingCode_TextChanged(object sender, EventArgs e)
        {
            if (textBox_UnlockingCode.Text.Length > 0)
                hasUC = true;
            else
                hasUC = false;

           
            SetOKEnabled();
        }

        /// <summary>
        /// Activate needs a real product and a serial number. Every handler that changes these
        /// inputs calls this again.
        /// </summary>
        void SetActivateEnabled() 
        {
            if (lstProducts.SelectedIndex != 0 && hasSN)
                btnActivate.Enabled = true;
            else
                btnActivate.Enabled = false;
        }

        /// <summary>
        /// OK additionally requires an unlocking code.
        /// </summary>
        void SetOKEnabled() 
        {
            if (lstProducts.SelectedIndex != 0 && hasSN && hasUC)
                ucOK_button.Enabled=true;
            else
                ucOK_button.Enabled=false;
        }
        private void lstProducts_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetActivateEnabled();
            SetOKEnabled();
        }

        private void linkActivationHelp_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // No placeholder check here, so prodId=0 can be sent.
            int selectedProd = lstProducts.SelectedIndex;

            System.Diagnostics.Process.Start("iexplore", "http://www.dormeza.com/showdirector/ivActivationHelp.asp?prodId=" + selectedProd + "&version=8.2.5&installationID=" + Uri.EscapeDataString(textBox_InstallationID.Text) + "&serialNo=" + Uri.EscapeDataString(textBox_SerialNumber.Text));
        }

        private void linkBuyMoreTime_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            int selectedProd = lstProducts.SelectedIndex;

            System.Diagnostics.Process.Start("iexplore", "http://www.dormeza.com/showdirector/ivBuyTimeHelp.asp?prodId=" + selectedProd + "&version=8.2.5&installationID=" + Uri.EscapeDataString(textBox_InstallationID.Text) + "&serialNo=" + Uri.EscapeDataString(textBox_SerialNumber.Text));
        }

      
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components holds designer-created non-control resources and may be null.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AskUnlockingCodeForm));
            this.ucCancel_button = new System.Windows.Forms.Button();
            this.ucOK_button = new System.Windows.Forms.Button();
            this.textBox_InstallationID = new System.Windows.Forms.TextBox();
            this.installationID_label = new System.Windows.Forms.Label();
            this.textBox_UnlockingCode = new System.Windows.Forms.TextBox();
            this.insertUnlockingCode_label = new System.Windows.Forms.Label();
            this.textBox_SerialNumber = new System.Windows.Forms.TextBox();
            this.insertSerialNumber_label = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.btnActivate = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.linkActivationHelp = new System.Windows.Forms.LinkLabel();
            this.lstProducts = new System.Windows.Forms.ComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.linkBuyMoreTime = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            // 
            // ucCancel_button
            // 
            this.ucCancel_button.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.ucCancel_button.Location = new System.Drawing.Point(365, 272);
            this.ucCancel_button.Name = "ucCancel_button";
            this.ucCancel_button.Size = new System.Drawing.Size(75, 23);
            this.ucCancel_button.TabIndex = 15;
            this.ucCancel_button.Text = "Cancel";
            this.ucCancel_button.UseVisualStyleBackColor = true;
            // 
            // ucOK_button
            // 
            this.ucOK_button.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.ucOK_button.Location = new System.Drawing.Point(446, 272);
            this.ucOK_button.Name = "ucOK_button";
            this.ucOK_button.Size = new System.Drawing.Size(75, 23);
            this.ucOK_button.TabIndex = 14;
            this.ucOK_button.Text = "Ok";
            this.ucOK_button.UseVisualStyleBackColor = true;
            this.ucOK_button.Click += new System.EventHandler(this.ucOK_button_Click);
            // 
            // textBox_InstallationID
            // 
            this.textBox_InstallationID.Location = new System.Drawing.Point(153, 192);
            this.textBox_InstallationID.Name = "textBox_InstallationID";
            this.textBox_InstallationID.ReadOnly = true;
            this.textBox_InstallationID.Size = new System.Drawing.Size(142, 20);
            this.textBox_InstallationID.TabIndex = 13;
            // 
            // installationID_label
            // 
            this.installationID_label.AutoSize = true;
            this.installationID_label.Location = new System.Drawing.Point(17, 195);
            this.installationID_label.Name = "installationID_label";
            this.installationID_label.Size = new System.Drawing.Size(71, 13);
            this.installationID_label.TabIndex = 12;
            this.installationID_label.Text = "Installation ID";
            // 
            // textBox_UnlockingCode
            // 
            this.textBox_UnlockingCode.Location = new System.Drawing.Point(153, 241);
            this.textBox_UnlockingCode.Name = "textBox_UnlockingCode";
            this.textBox_UnlockingCode.Size = new System.Drawing.Size(257, 20);
            this.textBox_UnlockingCode.TabIndex = 11;
            this.textBox_UnlockingCode.TextChanged += new System.EventHandler(this.textBox_UnlockingCode_TextChanged);
            // 
            // insertUnlockingCode_label
            // 
            this.insertUnlockingCode_label.AutoSize = true;
            this.insertUnlockingCode_label.Location = new System.Drawing.Point(17, 244);
            this.insertUnlockingCode_label.Name = "insertUnlockingCode_label";
            this.insertUnlockingCode_label.Size = new System.Drawing.Size(112, 13);
            this.insertUnlockingCode_label.TabIndex = 10;
            this.insertUnlockingCode_label.Text = "Insert Unlocking Code";
            // 
            // textBox_SerialNumber
            // 
            this.textBox_SerialNumber.Location = new System.Drawing.Point(153, 217);
            this.textBox_SerialNumber.Name = "textBox_SerialNumber";
            this.textBox_SerialNumber.Size = new System.Drawing.Size(257, 20);
            this.textBox_SerialNumber.TabIndex = 9;
            this.textBox_SerialNumber.TextChanged += new System.EventHandler(this.textBox_SerialNumber_TextChanged);
            // 
            // insertSerialNumber_label
            // 
            this.insertSerialNumber_label.AutoSize = true;
            this.insertSerialNumber_label.Location = new System.Drawing.Point(17, 220);
            this.insertSerialNumber_label.Name = "insertSerialNumber_label";
            this.insertSerialNumber_label.Size = new System.Drawing.Size(102, 13);
            this.insertSerialNumber_label.TabIndex = 8;
            this.insertSerialNumber_label.Text = "Insert Serial Number";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(13, 167);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(0, 13);
            this.label2.TabIndex = 16;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(13, 189);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(0, 13);
            this.label1.TabIndex = 17;
            // 
            // btnActivate
            // 
            this.btnActivate.Location = new System.Drawing.Point(416, 215);
            this.btnActivate.Name = "btnActivate";
            this.btnActivate.Size = new System.Drawing.Size(105, 22);
            this.btnActivate.TabIndex = 18;
            this.btnActivate.Text = "Activate";
            this.btnActivate.UseVisualStyleBackColor = true;
            this.btnActivate.Click += new System.EventHandler(this.btnActivate_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(14, 19);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(480, 91);
            this.label3.TabIndex = 19;
            this.label3.Text = resources.GetString("label3.Text");
            // 
            // linkActivationHelp
            // 
            this.linkActivationHelp.AutoSize = true;
            this.linkActivationHelp.Location = new System.Drawing.Point(217, 97);
            this.linkActivationHelp.Name = "linkActivationHelp";
            this.linkActivationHelp.Size = new System.Drawing.Size(79, 13);
            this.linkActivationHelp.TabIndex = 20;
            this.linkActivationHelp.TabStop = true;
            this.linkActivationHelp.Text = "Activation Help";
            this.linkActivationHelp.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkActivationHelp_LinkClicked);
            // 
            // lstProducts
            // 
            this.lstProducts.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.lstProducts.FormattingEnabled = true;
            this.lstProducts.Location = new System.Drawing.Point(153, 167);
            this.lstProducts.Name = "lstProducts";
            this.lstProducts.Size = new System.Drawing.Size(257, 21);
            this.lstProducts.TabIndex = 21;
            this.lstProducts.SelectedIndexChanged += new System.EventHandler(this.lstProducts_SelectedIndexChanged);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(17, 170);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(44, 13);
            this.label4.TabIndex = 22;
            this.label4.Text = "Product";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(19, 123);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(277, 13);
            this.label5.TabIndex = 23;
            this.label5.Text = "If you need to buy more time for your Online version, Click";
            // 
            // linkBuyMoreTime
            // 
            this.linkBuyMoreTime.AutoSize = true;
            this.linkBuyMoreTime.Location = new System.Drawing.Point(292, 123);
            this.linkBuyMoreTime.Name = "linkBuyMoreTime";
            this.linkBuyMoreTime.Size = new System.Drawing.Size(78, 13);
            this.linkBuyMoreTime.TabIndex = 24;
            this.linkBuyMoreTime.TabStop = true;
            this.linkBuyMoreTime.Text = "Buy More Time";
            this.linkBuyMoreTime.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkBuyMoreTime_LinkClicked);
            // 
            // AskUnlockingCodeForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(534, 308);
            this.Controls.Add(this.linkBuyMoreTime);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.lstProducts);
            this.Controls.Add(this.linkActivationHelp);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.btnActivate);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.ucCancel_button);
            this.Controls.Add(this.ucOK_button);
            this.Controls.Add(this.textBox_InstallationID);
            this.Controls.Add(this.installationID_label);
            this.Controls.Add(this.textBox_UnlockingCode);
            this.Controls.Add(this.insertUnlockingCode_label);
            this.Controls.Add(this.textBox_SerialNumber);
            this.Controls.Add(this.insertSerialNumber_label);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AskUnlockingCodeForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "DormeZa Software Activation Form";
            this.Load += new System.EventHandler(this.AskUnlockingCodeForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
