namespace BravaLin
{
    partial class UpdaterSplash
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdaterSplash));
            this.panel1 = new System.Windows.Forms.Panel();
            this.panel2 = new System.Windows.Forms.Panel();
            this.t_status = new System.Windows.Forms.Label();
            this.b_close = new System.Windows.Forms.Button();
            this.p_progress = new System.Windows.Forms.ProgressBar();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("panel1.BackgroundImage")));
            this.panel1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.panel1.Location = new System.Drawing.Point(3, 2);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(149, 29);
            this.panel1.TabIndex = 0;
            // 
            // panel2
            // 
            this.panel2.BackColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.panel2.Controls.Add(this.b_close);
            this.panel2.Location = new System.Drawing.Point(-2, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(380, 31);
            this.panel2.TabIndex = 1;
            // 
            // t_status
            // 
            this.t_status.AutoSize = true;
            this.t_status.ForeColor = System.Drawing.SystemColors.ButtonFace;
            this.t_status.Location = new System.Drawing.Point(13, 38);
            this.t_status.Name = "t_status";
            this.t_status.Size = new System.Drawing.Size(117, 13);
            this.t_status.TabIndex = 2;
            this.t_status.Text = "Checking for updates...";
            // 
            // b_close
            // 
            this.b_close.BackColor = System.Drawing.Color.Transparent;
            this.b_close.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("b_close.BackgroundImage")));
            this.b_close.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.b_close.FlatAppearance.BorderColor = System.Drawing.Color.Black;
            this.b_close.FlatAppearance.BorderSize = 0;
            this.b_close.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.b_close.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Black;
            this.b_close.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.b_close.Location = new System.Drawing.Point(349, 6);
            this.b_close.Name = "b_close";
            this.b_close.Size = new System.Drawing.Size(18, 18);
            this.b_close.TabIndex = 0;
            this.b_close.UseVisualStyleBackColor = false;
            this.b_close.Click += new System.EventHandler(this.b_close_Click);
            // 
            // p_progress
            // 
            this.p_progress.Location = new System.Drawing.Point(16, 54);
            this.p_progress.Name = "p_progress";
            this.p_progress.Size = new System.Drawing.Size(343, 10);
            this.p_progress.TabIndex = 3;
            // 
            // UpdaterSplash
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(81)))), ((int)(((byte)(81)))), ((int)(((byte)(81)))));
            this.ClientSize = new System.Drawing.Size(373, 81);
            this.Controls.Add(this.p_progress);
            this.Controls.Add(this.t_status);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.panel2);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "UpdaterSplash";
            this.Text = "UpdaterSplash";
            this.Load += new System.EventHandler(this.on_form_load);
            this.panel2.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Button b_close;
        private System.Windows.Forms.Label t_status;
        private System.Windows.Forms.ProgressBar p_progress;
    }
}
