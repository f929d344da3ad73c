using System;
using System.Windows.Forms;

namespace UDmmLib
{
    /// <summary>
    /// USB debug window: the device information and one line per library call. Closing it by the
    /// user closes the communication.
    /// </summary>
    public class FormDebUSB : Form
    {
        UDmmLibClass myLib;
        TextBox textBoxDevInfo;
        ListBox listBoxFunInfo;

        public FormDebUSB(UDmmLibClass lib, string devInfo)
        {
            myLib = lib;
            Text = "UDmmLib USB";
            Width = 480;
            Height = 400;
            textBoxDevInfo = new TextBox();
            textBoxDevInfo.Multiline = true;
            textBoxDevInfo.ReadOnly = true;
            textBoxDevInfo.Dock = DockStyle.Top;
            textBoxDevInfo.Height = 110;
            textBoxDevInfo.Text = devInfo;
            listBoxFunInfo = new ListBox();
            listBoxFunInfo.Dock = DockStyle.Fill;
            Controls.Add(listBoxFunInfo);
            Controls.Add(textBoxDevInfo);
            FormClosed += FormDebUSB_FormClosed;
        }

        /// <summary>
        /// Appends one line; calls from other threads are passed to the window's thread.
        /// </summary>
        public void AddFunInfo(string sInfo)
        {
            if (IsDisposed)
                return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(AddFunInfo), sInfo);
                return;
            }
            listBoxFunInfo.Items.Add(sInfo);
            listBoxFunInfo.TopIndex = listBoxFunInfo.Items.Count - 1;
        }

        private void FormDebUSB_FormClosed(object sender, FormClosedEventArgs e)
        {
            // when CloseCommunicationFun closes the window, the communication is closed twice,
            // the second time with nothing left open
            myLib.DebUSB_CloseHandle();
        }
    }
}
