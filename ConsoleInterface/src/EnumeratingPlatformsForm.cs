/*
 * Shows a small fixed dialog with a marquee progress bar while platforms load. It has no close
 * box, so the only way it closes is through its timer. Every 500 ms the timer checks the event
 * passed in by the loader and closes the form once that event is set.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using System.Threading;

namespace ConsoleInterface
{
public class EnumeratingPlatformsForm : System.Windows.Forms.Form
{
	private System.Windows.Forms.Label label1;
	private System.Windows.Forms.ProgressBar progressBar1;
	/// <summary>
	/// Required designer variable.
	/// </summary>
	private System.ComponentModel.Container components = null;

	private ManualResetEvent mAliveEvent;
	private System.Windows.Forms.Timer mAliveTimer;

	public EnumeratingPlatformsForm(ManualResetEvent LifetimeEvent)
	{
		//
		// Required for Windows Form Designer support
		//
		bool bOkay = false;
		try
		{
			InitializeComponent();

			// Prefixes the designer title with the entry assembly's file name, without its
			// extension.
			Text = String.Format("{0}: {1}", System.IO.Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location), Text);

			mAliveEvent = LifetimeEvent;
			bOkay = true;
		}
		finally
		{
			// If construction failed partway, this disposes what InitializeComponent had created
			// before the exception propagates.
			if (bOkay == false)
			{
				base.Dispose(true);
			}
		}
	}

	/// <summary>
	/// Clean up any resources being used.
	/// </summary>
	protected override void Dispose( bool disposing )
	{
		if( disposing )
		{
			if (components != null)
			{
				components.Dispose();
			}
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
		this.components = new System.ComponentModel.Container();
		this.label1 = new System.Windows.Forms.Label();
		this.progressBar1 = new System.Windows.Forms.ProgressBar();
		this.mAliveTimer = new System.Windows.Forms.Timer(this.components);
		this.SuspendLayout();
		// 
		// label1
		// 
		this.label1.AutoSize = true;
		this.label1.Location = new System.Drawing.Point(12, 9);
		this.label1.Name = "label1";
		this.label1.Size = new System.Drawing.Size(270, 13);
		this.label1.TabIndex = 0;
		this.label1.Text = "Enumerating all licensed platforms and available targets.";
		// 
		// progressBar1
		// 
		this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
		this.progressBar1.Location = new System.Drawing.Point(15, 25);
		this.progressBar1.MarqueeAnimationSpeed = 50;
		this.progressBar1.Name = "progressBar1";
		this.progressBar1.Size = new System.Drawing.Size(426, 23);
		this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
		this.progressBar1.TabIndex = 1;
		//
		// mAliveTimer
		// 
		this.mAliveTimer.Enabled = true;
		this.mAliveTimer.Interval = 500;
		this.mAliveTimer.Tick += new System.EventHandler(this.mAliveTimer_Tick);
		// 
		// EnumeratingPlatformsForm
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.AutoSize = true;
		this.ClientSize = new System.Drawing.Size(453, 59);
		this.ControlBox = false;
		this.Controls.Add(this.progressBar1);
		this.Controls.Add(this.label1);
		this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
		this.MaximizeBox = false;
		this.MinimizeBox = false;
		this.Name = "EnumeratingPlatformsForm";
		this.ShowInTaskbar = false;
		this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		this.Text = "Please be patient";
		this.ResumeLayout(false);
		this.PerformLayout();

	}
	#endregion

	private void mAliveTimer_Tick(object sender, EventArgs e)
	{
		// A 1 ms wait amounts to a non-blocking check of whether the loader has finished.
		if (mAliveEvent.WaitOne(1, false))
		{
			Close();
		}
	}
}
}
