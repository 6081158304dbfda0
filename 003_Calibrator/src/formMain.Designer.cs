namespace Calibrator
{
    partial class formMain
    {
        /// <summary>
        /// 必要なデザイナ変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースを破棄する場合は true</param>
        protected override void Dispose( bool disposing )
        {
            if( disposing && ( components != null ) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Windows フォーム デザイナで生成されたコード

        /// <summary>
        /// デザイナ サポートに必要なメソッドです。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timeTimeOut = new System.Windows.Forms.Timer( this.components );
            this.pnlBase = new System.Windows.Forms.Panel();
            this.btnFinish = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.pnlBase.SuspendLayout();
            this.SuspendLayout();
            // 
            // timeTimeOut
            // 
            this.timeTimeOut.Interval = 10000;
            this.timeTimeOut.Tick += new System.EventHandler( this.timeTimeOut_Tick );
            // 
            // pnlBase
            // 
            this.pnlBase.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
                        | System.Windows.Forms.AnchorStyles.Left )
                        | System.Windows.Forms.AnchorStyles.Right ) ) );
            this.pnlBase.BackColor = System.Drawing.Color.White;
            this.pnlBase.Controls.Add( this.btnFinish );
            this.pnlBase.Controls.Add( this.btnCancel );
            this.pnlBase.Location = new System.Drawing.Point( 0, 0 );
            this.pnlBase.Name = "pnlBase";
            this.pnlBase.Size = new System.Drawing.Size( 300, 300 );
            this.pnlBase.TabIndex = 17;
            this.pnlBase.MouseLeave += new System.EventHandler( this.pnlBase_MouseLeave );
            this.pnlBase.MouseMove += new System.Windows.Forms.MouseEventHandler( this.pnlBase_MouseMove );
            this.pnlBase.MouseDown += new System.Windows.Forms.MouseEventHandler( this.pnlBase_MouseDown );
            this.pnlBase.MouseUp += new System.Windows.Forms.MouseEventHandler( this.pnlBase_MouseUp );
            this.pnlBase.MouseEnter += new System.EventHandler( this.pnlBase_MouseEnter );
            // 
            // btnFinish
            // 
            this.btnFinish.Enabled = false;
            this.btnFinish.Font = new System.Drawing.Font( "MS UI Gothic", 15F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ( (byte)( 128 ) ) );
            this.btnFinish.Location = new System.Drawing.Point( -300, -300 );
            this.btnFinish.Name = "btnFinish";
            this.btnFinish.Size = new System.Drawing.Size( 150, 150 );
            this.btnFinish.TabIndex = 7;
            this.btnFinish.Text = "OK";
            this.btnFinish.UseVisualStyleBackColor = true;
            this.btnFinish.Visible = false;
            this.btnFinish.Click += new System.EventHandler( this.btnFinish_Click );
            this.btnFinish.KeyDown += new System.Windows.Forms.KeyEventHandler( this.btnFinish_KeyDown );
            // 
            // btnCancel
            // 
            this.btnCancel.Enabled = false;
            this.btnCancel.Font = new System.Drawing.Font( "MS UI Gothic", 15F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ( (byte)( 128 ) ) );
            this.btnCancel.Location = new System.Drawing.Point( -300, -300 );
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size( 150, 150 );
            this.btnCancel.TabIndex = 8;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Visible = false;
            this.btnCancel.Click += new System.EventHandler( this.btnCancel_Click );
            // 
            // formMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 12F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size( 300, 300 );
            this.Controls.Add( this.pnlBase );
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "formMain";
            this.Text = "Calibrator";
            this.TopMost = true;
            this.Load += new System.EventHandler( this.formMain_Load );
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler( this.formMain_FormClosed );
            this.KeyDown += new System.Windows.Forms.KeyEventHandler( this.formMain_KeyDown );
            this.pnlBase.ResumeLayout( false );
            this.ResumeLayout( false );
        }

        #endregion

        private System.Windows.Forms.Timer timeTimeOut;
        private System.Windows.Forms.Panel pnlBase;
        private System.Windows.Forms.Button btnFinish;
        private System.Windows.Forms.Button btnCancel;
    }
}
