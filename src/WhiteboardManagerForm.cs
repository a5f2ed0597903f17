/*
 * Hosts a WhiteboardManager in a form, configuring it from the start arguments and starting it in
 * the constructor. When the manager raises Terminate, the form disposes it and closes itself,
 * which ends Application.Run in Main.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using CALTETIX.Softphone.DataMeeting.Common;
using CALTETIX.Rtc.RtcApSdk;

namespace CALTETIX.Softphone.DataMeeting.Whiteboard
{
    public class WhiteboardManagerForm : InvisibleForm
    {
        private WhiteboardManager whiteboardManager;

        private System.ComponentModel.IContainer components;

        public WhiteboardManagerForm(StartArgument startArgument)
            : base()
        {
            InitializeComponent();

            whiteboardManager = new WhiteboardManager(startArgument);

            whiteboardManager.LogLevel = startArgument.LogLevel;
            whiteboardManager.LocalAddress = startArgument.LocalAddress;
            whiteboardManager.LocalPortMin = startArgument.LocalPortMin;
            whiteboardManager.LocalPortMax = startArgument.LocalPortMax;
            // Subscribed before Start, so a Terminate raised while starting still reaches the
            // handler.
            whiteboardManager.Terminate += whiteboardManager_Terminate;

            whiteboardManager.Start(startArgument.GmIPAddoress, startArgument.GmPort, 
                startArgument.SlapID, startArgument.GroupID);

        }

        void whiteboardManager_Terminate(object sender, EventArgs e)
        {
            whiteboardManager.Dispose();

            // Terminate can arrive on a non-UI thread, so BeginInvoke queues Close on the form's
            // thread without blocking the raiser.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(Close));
            }
            else
            {
                Close();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Text = "WhiteboardManagerForm";
        }
    }
}
