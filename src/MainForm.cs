/*
 * Runs a Windows Forms window that creates a Terminal once the window has loaded and gives it
 * setters it can call from other threads. The load button is a toggle: in the wait state it asks
 * for a file, wraps it in a ByteFile and sets the status to start, and in any other state it sets
 * the status back to wait. Every setter uses BeginInvoke, so the change is queued to the UI thread
 * and the caller does not wait for it. Closing the window stops the terminal's main timer.
 */
using System;
using System.Windows.Forms;

namespace com_terminal
{
    public partial class MainForm : Form
    {
        internal Terminal terminal;

        public MainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// терминал запускает таймер сразу, поэтому создается когда у окна уже есть handle
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainForm_Load(object sender, EventArgs e)
        {
            terminal = new Terminal(this);
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Stops the timer so its ticks do not keep posting updates while the window is
            // closing.
            terminal.mainTimer.Stop();
        }

        private void buttonLoad_Click(object sender, EventArgs e)
        {
            // Only the wait state starts a load, so a click during start or a running upload acts
            // as stop.
            if (terminal.loadStatus == Terminal.LoadStatus.wait)
            {
                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    // The whole file is read here, so a failing read throws inside the click
                    // handler and the status stays wait.
                    terminal.sendedFile = new ByteFile(openFileDialog.FileName);
                    // The file is assigned before the status becomes start, so the terminal never
                    // sees start without a file.
                    terminal.loadStatus = Terminal.LoadStatus.start;
                    buttonLoad.Text = "Остановить";
                }
            }
            else
            {
                terminal.loadStatus = Terminal.LoadStatus.wait;
                buttonLoad.Text = "Загрузить";
            }
        }

        // Terminal вызывает методы ниже из потоков таймера и порта
        public void update_device_info(DeviceInfo info)
        {
            // The lambda runs later on the UI thread with the captured info, so it must not be
            // changed after the call.
            BeginInvoke((Action)(() => labelDeviceInfo.Text = info.ToString()));
        }

        public void set_button_load_text(string text)
        {
            BeginInvoke((Action)(() => buttonLoad.Text = text));
        }

        public void set_button_load_visible(bool visible)
        {
            BeginInvoke((Action)(() => buttonLoad.Visible = visible));
        }

        public void update_timer_log(string text)
        {
            BeginInvoke((Action)(() => labelTimer.Text = text));
        }

        public void print_log(string text)
        {
            BeginInvoke((Action)(() => textBoxLog.AppendText(text)));
        }
    }
}
